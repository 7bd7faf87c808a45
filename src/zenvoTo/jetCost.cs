/*
 * Answers a flight fare search. GetSearchAirFareResponse parses an ampersand-separated key=value
 * query into instance fields. checkRouteListXml then checks the route against the account's
 * RouteList.xml and sets apiTypeStr, which picks one supplier class to call. createUserHitFolder
 * builds a per-search folder (xmlPath, userHit) that the logging step, every supplier and
 * ConcatXmlString read and write, so it must run before them. ConcatXmlString merges the supplier
 * strings, appends airline-list and one-way special fares, and rebuilds MasterAirDetails_TP.xml
 * and MasterAirDetails.xml from the MasterAirDetails_*.xml files in the folder. The caller gets
 * the merged XML wrapped in a flights or MasterDetails root, or a MasterDetails faultError
 * element.
 */
using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.OleDb;
using System.Net;
using System.Xml.Linq;
using System.IO;
using System.Text;
using System.Configuration;
using System.Xml;
using System.Web.UI;
using zenvoTo.meta_ExternalClick;
using zenvoTo.function.metaProvider;

namespace zenvoTo
{
    using zenvoTo.function.metaProvider;
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Activation;

    /// <summary>
    /// Service class behind IjetCost. Allowing ASP.NET compatibility lets it reach
    /// HttpContext.Current, and the class needs that for the session id, Server.MapPath, the
    /// request address and the "airine" session entry.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class jetCost : IjetCost
    {
        /// <summary>
        /// Per-search folder of the form AppSettings path + /xmlfiles/accountNo/userHit. It is set
        /// by createUserHitFolder, and every supplier call and ConcatXmlString read and write files
        /// here.
        /// </summary>
        private string xmlPath;
        private string cabinClass;
        /// <summary>
        /// Taken from the query's AccountNo or from the jetCostAccountNo setting. It becomes a
        /// folder name under xmlfiles, excelRouteList and SiteConfig, which is why
        /// GetSearchAirFareResponse checks it with isPathSegment before any path is built.
        /// </summary>
        private string accountNo;
        /// <summary>
        /// "O" for one-way and "R" when the query contains retDate. ConcatXmlString reads it to
        /// rebuild the return date and to fetch special fares only for "O".
        /// </summary>
        private string journeyType;
        private string DepartCode;
        private string ArrivalCode;
        /// <summary>
        /// Holds depDate as yyyy-MM-dd. The PC branch rewrites it to dd/MM/yyyy after the route
        /// check has already compared it with the route list dates.
        /// </summary>
        private string DepartDate;
        /// <summary>
        /// Passenger counts are kept as the query's strings and parsed with int.Parse at each
        /// supplier call, so a non-numeric count fails there and ends in the Server error fault.
        /// </summary>
        private string AdtCount;
        private string ChdCount;
        private string Infcount;
        /// <summary>
        /// The query's Class value in upper case. ConcatXmlString and the airline-list block map
        /// BIZ, ECO, FST and FLX to J, Y, F and P, and any other value maps to an empty class.
        /// </summary>
        private string CabinCode;
        /// <summary>
        /// Search id built by createUserHitFolder from the session id plus time digits. It names
        /// the search folder and is passed to every supplier and to the click log.
        /// </summary>
        private string userHit;

        private ExceptionHandler exceptionHandler = new ExceptionHandler();
        /// <summary>
        /// String result of the 1P supplier, one of the three strings ConcatXmlString combines.
        /// </summary>
        private string flightBookingRes = "";
        private string offlineFlightBookingRes = "";
        /// <summary>
        /// String result of the 1S (Sabre) branch; ConcatXmlString puts its elements first when it
        /// merges.
        /// </summary>
        private string sabreFlightBookingRes = "";
        /// <summary>
        /// The value GetSearchAirFareResponse returns. It is built by ConcatXmlString, replaced by
        /// MetaFormatter output for the VB, BR, SG, CB and MY suppliers, and then wrapped in a root
        /// element.
        /// </summary>
        private string flightBookingFinalRes = "";
        /// <summary>
        /// Second result string. The 1P branch and MergeTpMasterXml set it to null, so it joins the
        /// merge only if some other code fills it.
        /// </summary>
        string flightBookingRes2 = "";
        /// <summary>
        /// Result of the PC branch. ConcatXmlString uses it only when the other three result
        /// strings are all empty.
        /// </summary>
        string pcFlightBookingRes = "";
        string flightBookingResStr = "";
        /// <summary>
        /// Stays empty for one-way searches, and suppliers then receive the empty string as the
        /// return date.
        /// </summary>
        string ReturnDate = "";
        /// <summary>
        /// Maps each query key to its value. Hashtable.Add throws on a repeated key, so a key given
        /// twice in one query, or a second search on the same instance, ends in the Server error
        /// fault.
        /// </summary>
        private Hashtable hashSearchDetails = new Hashtable();
        /// <summary>
        /// A separate key/value table that userhitinsert fills from the same query for the click
        /// log.
        /// </summary>
        private Hashtable hashExternalDetails = new Hashtable();
        /// <summary>
        /// The 1P branch replaces this with a fresh instance after each search. ConcatXmlString
        /// later calls GetAirlineResponse on whichever instance is current at that point.
        /// </summary>
        TP_MasterXmlFunction tp_MasterXmlFunction = new TP_MasterXmlFunction();
        /// <summary>
        /// Marketing code passed unchanged to every supplier call and to the airline and
        /// special-fare lookups.
        /// </summary>
        private string marketingMedia = "JC";
        /// <summary>
        /// Carries the account number into GetSiteDetails when WriteSiteConfigXml builds
        /// siteConfig.xml.
        /// </summary>
        Markup markup = new Markup();
        /// <summary>
        /// Supplies country codes for the route fallback match and the database lookups for site
        /// details and permitted countries.
        /// </summary>
        MarkupHelper MarkupHelper = new MarkupHelper();

        /// <summary>
        /// Value of the second key/value pair of the raw query, read before any other parsing.
        /// </summary>
        string cityCode = "";
        /// <summary>
        /// Defaults to "1P". checkRouteListXml overwrites it with the GDS value of the first
        /// matching route record, upper-cased, and that value selects the supplier branch.
        /// </summary>
        string apiTypeStr = "1P";
        /// <summary>
        /// Collects the APIName of each row WriteSiteConfigXml writes. It only fills when
        /// siteConfig.xml is first created.
        /// </summary>
        ArrayList apiArrayList = new ArrayList();


        /// <summary>
        /// Entry point that returns the XML result for one query of the form
        /// key=value&amp;key=value. origin, destination, depDate, adults and Class are required;
        /// children, Infants, retDate and AccountNo are optional. A missing required key, an
        /// unparseable date or count, or an invalid AccountNo throws inside the try and returns the
        /// Server error fault.
        /// </summary>
        public string GetSearchAirFareResponse(string searchStr)
        {
            // Runs before the &amp; decoding. For origin=AAA&destination=BBB&depDate=... the
            // second pair is destination=BBB, so cityCode becomes BBB.
            string[] split = searchStr.Split('&');
            string[] cityCodes = split[1].Split('=');
            cityCode = cityCodes[1];

            // ipCheck decides whether the search runs at all; the else branch returns the Access
            // Restricted fault.
            if (ipCheck())
            {
                try
                {
                    // Escaped separators are decoded first. Otherwise, splitting on & would leave
                    // "amp;" at the start of every key after the first.
                    if (searchStr.Contains("&amp;"))
                        searchStr = searchStr.Replace("&amp;", "&");

                    string[] words = searchStr.Split('&');
                    if (words.Length != 0)
                    {
                        for (int i = 0; i < words.Length; i++)
                        {
                            // A pair must contain '=' or value[1] throws IndexOutOfRangeException.
                            // A value that itself contains '=' is cut at that sign, because only
                            // the second piece is kept.
                            string[] value = words[i].Split('=');

                            hashSearchDetails.Add(value[0], value[1]);
                        }

                        // This tests the whole raw string, not the keys. Any occurrence of the
                        // text AccountNo selects the query value, and the Hashtable lookup then
                        // needs that exact key.
                        if (searchStr.Contains("AccountNo"))
                        {
                            accountNo = hashSearchDetails["AccountNo"].ToString();
                        }
                        else { accountNo = ConfigurationManager.AppSettings["jetCostAccountNo"].ToString(); }
                        // Refuses an account number that would not be a single folder name, before
                        // it reaches createUserHitFolder, checkRouteListXml or WriteSiteConfigXml.
                        if (!isPathSegment(accountNo))
                            throw new ArgumentException("Invalid AccountNo.");
                        DepartCode = hashSearchDetails["origin"].ToString();
                        ArrivalCode = hashSearchDetails["destination"].ToString();
                        // DateTime.Parse reads depDate using the server's current culture, so the
                        // accepted input layout depends on it. The result is stored as yyyy-MM-dd.
                        DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("yyyy-MM-dd");
                        AdtCount = hashSearchDetails["adults"].ToString();

                        // children and Infants default to "0". The tests use case-sensitive
                        // substring matching on the raw query, so infants=1 written in lower case
                        // leaves Infcount at "0".
                        if (searchStr.Contains("children"))
                            ChdCount = hashSearchDetails["children"].ToString();
                        else
                            ChdCount = "0";
                        if (searchStr.Contains("Infants"))
                            Infcount = hashSearchDetails["Infants"].ToString();
                        else
                            Infcount = "0";

                        // Class is required. Upper-casing makes eco and ECO equal for the class
                        // mapping later on.
                        CabinCode = hashSearchDetails["Class"].ToString().ToUpper();

                        if (searchStr.Contains("retDate"))
                            ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");

                        // The route check runs before the folder is created and also sets
                        // apiTypeStr. When it returns false, no supplier is called and the Route
                        // not exists fault is returned.
                        if (checkRouteListXml())
                        {

                            //For checking route access in xml files 
                            xmlPath = createUserHitFolder(accountNo);

                            // createUserHitFolder has just set userHit and xmlPath. userhitinsert
                            // logs this search under that userHit and, when fare caching is on,
                            // may copy cached files into the new folder before any supplier runs.
                            userhitinsert(searchStr, userHit);
                            // Creates SiteConfig/accountNo/siteConfig.xml from the database only
                            // when the file does not exist yet.
                            WriteSiteConfigXml();
                            // Reading the airApi setting requires it to be present; if it is
                            // missing, Split throws and the search returns the Server error fault.
                            string[] users = ConfigurationManager.AppSettings["airApi"].Split(',');

                            // One branch runs per apiTypeStr. A value matching none of them calls
                            // no supplier, and the response then comes only from ConcatXmlString's
                            // file merge.
                            if (apiTypeStr == "1P")
                            {
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");

                                    // The 1P result string is kept in flightBookingRes, which
                                    // ConcatXmlString merges.
                                    flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode,
                                        CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType,
                                        xmlPath, userHit, marketingMedia, accountNo);

                                    // flightBookingRes2 is set to null, so ConcatXmlString takes
                                    // its case for flightBookingRes alone and copies that string
                                    // unchanged.
                                    tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                    flightBookingRes2 = null;

                                }
                                else
                                {
                                    journeyType = "O";
                                    flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode,
                                        CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType,
                                        xmlPath, userHit, marketingMedia, accountNo);

                                    tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                    flightBookingRes2 = null;

                                }

                            }
                            else if (apiTypeStr == "PC")
                            {
                                // The PC supplier takes dd/MM/yyyy dates. This overwrites the
                                // DepartDate field, so GetAirlineResponse and the special-fare
                                // call in ConcatXmlString also receive the dd/MM/yyyy form.
                                DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("dd/MM/yyyy");
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("dd/MM/yyyy");

                                    PC_MasterXmlFunction PC = new PC_MasterXmlFunction();
                                    // Only pcFlightBookingRes is set here. ConcatXmlString reaches
                                    // it only when flightBookingRes, flightBookingRes2 and
                                    // sabreFlightBookingRes are all empty.
                                    pcFlightBookingRes = PC.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode,
                                        CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType,
                                        xmlPath, userHit, marketingMedia, accountNo , true);


                                }
                                else
                                {
                                    journeyType = "O";
                                    PC_MasterXmlFunction PC = new PC_MasterXmlFunction();
                                    pcFlightBookingRes = PC.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode,
                                        CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType,
                                        xmlPath, userHit, marketingMedia, accountNo,true);
                                }
                            }
                            else if (apiTypeStr == "1S")
                            {
                                // Starts as one-way and becomes "R" only when retDate is in the
                                // query. The VB, MY, BR, CB and SG branches repeat this pattern.
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }
                                Sabre_MasterXmlFunction sabreApi = new Sabre_MasterXmlFunction();

                                // Unlike the other suppliers, Sabre takes the passenger counts as
                                // strings and gets "SB" as a supplier code. Its result string goes
                                // to sabreFlightBookingRes.
                                sabreFlightBookingRes = sabreApi.getSabreMasterXmlFunction(userHit, "SB", DepartCode, ArrivalCode,
                             DepartDate, ReturnDate, AdtCount, ChdCount, Infcount, CabinCode, journeyType,
                             xmlPath, marketingMedia);




                            }
                            else if (apiTypeStr == "VB")
                            {
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }
                                Vibe_MasterXmlFunction VibeApi = new Vibe_MasterXmlFunction();
                                // The returned string is not kept. VB output reaches the caller
                                // only through files in xmlPath, CommonFilter and the
                                // MetaFormatter call further down.
                                VibeApi.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);

                                // For VB the filter always runs. The MY, BR, CB and SG branches
                                // run it only when the supplier string has no faultError.
                                CommonFilter commonFilter = new CommonFilter();
                                commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                
                            }
                            else if (apiTypeStr == "MY")
                            {
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }
                                Mystifly_MasterXmlFunction MysApi = new Mystifly_MasterXmlFunction();

                                string resMY = MysApi.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                // When the supplier reports faultError, filtering is skipped, and
                                // the response still comes from MetaFormatter over whatever files
                                // exist in xmlPath.
                                if (!resMY.Contains("faultError"))
                                {
                                    CommonFilter commonFilter = new CommonFilter();
                                    commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                }


                            }
                            else if (apiTypeStr == "BR")
                            {
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }
                                GallanoAPI_MasterXmlFunction BR = new GallanoAPI_MasterXmlFunction();
                                string res = BR.GetMaster_BR(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia,accountNo);
                                if (!res.Contains("faultError"))
                                {
                                    CommonFilter commonFilter = new CommonFilter();
                                    commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                }
                            }
                            else if (apiTypeStr == "CB")
                            {
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }
                                CabinetAPI_MasterXmlFunction CB = new CabinetAPI_MasterXmlFunction();
                                string resCB = CB.GetMaster_CB(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                if (!resCB.Contains("faultError"))
                                {
                                    CommonFilter commonFilter = new CommonFilter();
                                    commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                }
                            }
                            else if (apiTypeStr == "SG")
                            {
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }
                                SG_Result SG = new SG_Result();
                                string resCB = SG.GetMaster_SG(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                if (!resCB.Contains("faultError"))
                                {
                                    CommonFilter commonFilter = new CommonFilter();
                                    commonFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                }
                            }


                            // Errors while building the airline list are logged and do not stop
                            // the search.
                            try
                            {
                                string classOfTravel = "";
                                // Maps the cabin code to a single class letter for
                                // FindListOfAirlines. For example, ECO becomes Y, and an unknown
                                // cabin leaves the letter empty.
                                if (CabinCode == "BIZ")
                                {
                                    classOfTravel = "J";
                                }
                                else
                                    if (CabinCode == "ECO")
                                    {
                                        classOfTravel = "Y";
                                    }
                                    else
                                        if (CabinCode == "FST")
                                        {
                                            classOfTravel = "F";
                                        }
                                        else
                                            if (CabinCode == "FLX")
                                                classOfTravel = "P";

                                CheckOffline_OnlineFare checkoff = new CheckOffline_OnlineFare();
                                List<string> listAirline = null;
                                // The airlines are stored as a Hashtable from index (0, 1, 2...)
                                // to airline in Session["airine"]. ConcatXmlString checks that
                                // entry to decide whether to append airline-specific fares.
                                listAirline = checkoff.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, classOfTravel, accountNo);
                                Hashtable hshFli_calendar = new Hashtable();
                                // When the lookup returns null, the session entry keeps whatever
                                // an earlier search in the same session stored there.
                                if (!Object.Equals(listAirline, null))
                                {
                                    for (int dep = 0; dep < listAirline.Count(); dep++)
                                    {
                                        hshFli_calendar.Add(dep, listAirline[dep]);
                                    }
                                    HttpContext.Current.Session["airine"] = hshFli_calendar;
                                }

                            }
                            catch (Exception ex) { exceptionHandler.WriteAPIError(ex.StackTrace); }


                            // Builds flightBookingFinalRes from the result strings and also
                            // rewrites the master XML files in xmlPath.
                            ConcatXmlString();
                            // For these five supplier codes, the formatted output from
                            // MetaFormatter replaces whatever ConcatXmlString produced.
                            if (apiTypeStr == "VB" || apiTypeStr == "BR" || apiTypeStr == "SG" || apiTypeStr == "CB" || apiTypeStr == "MY")
                            {
                                MetaFormatter metaformatter = new MetaFormatter();
                                string metaProvider = "jc";
                                flightBookingFinalRes = metaformatter.GetProviderFormatString(metaProvider, accountNo, userHit, CabinCode, journeyType, apiTypeStr);
                            }

                            // The test is a case-sensitive substring check anywhere in the result.
                            // For example, "<flight>..</flight>" is returned as
                            // "<flights><flight>..</flight></flights>", while text without
                            // "flight" is wrapped in MasterDetails.
                            if (flightBookingFinalRes.Contains("flight"))
                            {
                                flightBookingFinalRes = "<flights>" + flightBookingFinalRes + "</flights>";
                            }
                            else
                            {
                                flightBookingFinalRes = "<MasterDetails>" + flightBookingFinalRes + "</MasterDetails>";
                            }


                        }
                        //If route not exists in route list access then this error comes 
                        else
                        {
                            // The route check refused this origin and destination, or failed to
                            // read the route list.
                            flightBookingFinalRes = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Only the stack trace is logged; the caller gets a generic fault without the
                    // exception text.
                    exceptionHandler.WriteApplicationError(ex.StackTrace);
                    flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                }
            }
            else
            {
                flightBookingFinalRes = "<MasterDetails><faultError>Access Restricted";
                
            }

            return flightBookingFinalRes;
        }

        /// <summary>
        /// Builds the search id and its folder and stores both in the userHit and xmlPath fields,
        /// because later steps read them from there. It requires a live ASP.NET session.
        /// </summary>
        private string createUserHitFolder(string accountNo)
        {
            userHit = "";
            // The date parts are joined without padding. For example, day 45, hour 9, minute 5 and
            // millisecond 37 give "459537", so different times can produce the same digits.
            string numbersOnly = DateTime.Now.DayOfYear.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Millisecond.ToString();
            userHit = System.Web.HttpContext.Current.Session.SessionID.ToString() + numbersOnly.ToString();
            // The path is built from the path setting, so that setting must be present; accountNo
            // has already passed isPathSegment.
            xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
            bool exists = System.IO.Directory.Exists(ConfigurationManager.AppSettings["path"].ToString() + xmlPath);


            if (!exists)
            {
                // Directory.CreateDirectory also creates any missing parent folders, and does
                // nothing if the folder already exists.
                System.IO.Directory.CreateDirectory(xmlPath);
            }
            return xmlPath;
        }

        /// <summary>
        /// True only for a single usable file name. ".." and " . " trim to nothing and fail, and
        /// "a/b" fails because '/' is among Path.GetInvalidFileNameChars on every platform.
        /// </summary>
        private static bool isPathSegment(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.Trim('.', ' ').Length > 0
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Returns true on every call, so the Access Restricted branch in GetSearchAirFareResponse
        /// is not reached.
        /// </summary>
        protected bool ipCheck()
        {
            bool result;
            result = true;
            return result;
        }

        /// <summary>
        /// Route check driven by a spreadsheet. It reads the first sheet of the first file in
        /// excelRouteList/accountNo and looks for an exact or country-level Origin and Destination
        /// match, setting apiTypeStr from the GDS column. A missing folder, an empty folder or a
        /// sheet with no rows allows every route; no match or any exception refuses it.
        /// </summary>
        private bool checkRouteList()
        {
            bool toR = false;
            DataTable routeListExcel = new DataTable();


            try
            {

                #region airline Routes
                string FilePath = "";
                // The folder name is the account number, so each account has its own route list.
                FilePath = "~/excelRouteList/" + accountNo.ToString();

                string HDR = "No";
                DirectoryInfo dirInfo = new DirectoryInfo(HttpContext.Current.Server.MapPath(FilePath));
                if (dirInfo.Exists)
                {

                    System.IO.FileInfo[] files = dirInfo.GetFiles();
                    // Only files[0] is read. With several files, the order GetFiles returns
                    // decides which list applies.
                    if (files.Length != 0)
                    {
                        // HDR=No tells the ACE OLEDB provider not to treat the first row as column
                        // names. IMEX=0 is the provider's export mode.
                        string excelConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + HttpContext.Current.Server.MapPath(FilePath + "/" + files[0].Name) + ";Extended Properties=\"Excel 12.0;HDR=" + HDR + ";IMEX=0\""; //for above excel 2007  

                        using (OleDbConnection connection = new OleDbConnection(excelConnectionString))
                        {
                            connection.Open();
                            DataTable schemaTable = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });

                            // Only the first table in the schema is considered. A name ending in
                            // "_" is skipped, which leaves routeListExcel empty and so allows
                            // every route.
                            DataRow dr = schemaTable.Rows[0];
                            string sheetName = dr["TABLE_NAME"].ToString();
                            if (!sheetName.EndsWith("_"))
                            {
                                string query = "SELECT  * FROM [" + sheetName + "]";
                                OleDbDataAdapter adapter = new OleDbDataAdapter(query, connection);
                                routeListExcel.Locale = System.Globalization.CultureInfo.CurrentCulture;
                                adapter.Fill(routeListExcel);
                            }
                            connection.Close();
                            if (routeListExcel != null && routeListExcel.Rows.Count > 0)
                            {
                                // Exact airport match, compared case-insensitively through ToUpper
                                // on both sides.
                                var itineraries = from dt in routeListExcel.AsEnumerable()
                                                  where dt.Field<string>("Origin").ToString().ToUpper() == DepartCode.ToUpper() && dt.Field<string>("Destination").ToString().ToUpper() == ArrivalCode.ToUpper()
                                                  select dt;
                                if (itineraries.Any())
                                {
                                    toR = true;

                                    try
                                    {
                                        // A missing or null GDS cell throws, and the catch falls
                                        // back to "1P".
                                        apiTypeStr = itineraries.FirstOrDefault().Field<string>("GDS").ToUpper();
                                    }
                                    catch
                                    {

                                        apiTypeStr = "1P";
                                    }

                                }
                                else
                                {
                                    // Fallback: each side may match either the airport code or the
                                    // country code MarkupHelper returns for it, so a record whose
                                    // Origin is the departure country and whose Destination is the
                                    // arrival airport also allows the route.
                                    string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                                    string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                                    var itinerariesCountry = from dt in routeListExcel.AsEnumerable()
                                                             where (dt.Field<string>("Origin").ToString().ToUpper() == CountryCodeDep.ToUpper() || dt.Field<string>("Origin").ToString().ToUpper() == DepartCode.ToUpper())
                                                             && (dt.Field<string>("Destination").ToString().ToUpper() == CountryCodeArr.ToUpper() || dt.Field<string>("Destination").ToString().ToUpper() == ArrivalCode.ToUpper())
                                                             select dt;
                                    if (itinerariesCountry.Any())
                                    {
                                        toR = true;
                                        try
                                        {
                                            apiTypeStr = itinerariesCountry.FirstOrDefault().Field<string>("GDS").ToUpper();
                                        }
                                        catch
                                        {

                                            apiTypeStr = "1P";
                                        }
                                    }
                                    else
                                    {
                                        toR = false;
                                    }
                                }
                            }
                            else
                            {
                                // A sheet that read no rows puts no limit on routes.
                                toR = true;
                            }
                        }
                    }
                    else
                    {
                        toR = true;
                    }

                }
                else
                {
                    toR = true;
                }
                #endregion

            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable workbook, refuses the route.
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                toR = false;
            }




            return toR;


        }


        /// <summary>
        /// Route check driven by RouteList.xml. The first Record decides whether date limits apply.
        /// It then tries an exact Origin and Destination match and falls back to country-or-airport
        /// matching. On a match it sets apiTypeStr from that record's GDS and returns true. No
        /// match returns false, and so does any exception, including a missing file or a missing
        /// Records or Record element.
        /// </summary>
        private bool checkRouteListXml()
        {
            bool toR = false;


            

                #region airline Routes
                // Path relative to the application root, resolved with Server.MapPath below. It
                // depends on accountNo having passed isPathSegment.
                string FilePath = "~/excelRouteList/" + accountNo.ToString() + "/RouteList.xml";

            try
            {
                XDocument xdocRouteList = new XDocument();
                // The StreamReader detects the byte order mark, and the using block closes the
                // file before the document is queried.
                using (StreamReader Sr = new StreamReader(HttpContext.Current.Server.MapPath(FilePath), true))
                {
                    xdocRouteList = XDocument.Load(Sr);
                }



                //if Form Date attribute not define in xml then this if never be executed
                if (xdocRouteList.Element("Records").Element("Record").Element("FromDate") != null && !string.IsNullOrEmpty(xdocRouteList.Element("Records").Element("Record").Element("FromDate").Value) && xdocRouteList.Element("Records").Element("Record").Element("ToDate") != null && !string.IsNullOrEmpty(xdocRouteList.Element("Records").Element("Record").Element("ToDate").Value))
                {

                    // Date mode is chosen because the first Record has non-empty FromDate and
                    // ToDate. In this mode every record needs both elements present, and an empty
                    // value means no limit on that side. For example, FromDate one week before
                    // depDate and ToDate one day after match; a ToDate before depDate does not.
                    var itineraries = from xItinerary in xdocRouteList.Descendants("Record")
                                      where xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper() && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper() && (string.IsNullOrEmpty(xItinerary.Element("FromDate").Value) || DateTime.Parse(xItinerary.Element("FromDate").Value) <= DateTime.Parse(DepartDate)) && (string.IsNullOrEmpty(xItinerary.Element("ToDate").Value) || DateTime.Parse(xItinerary.Element("ToDate").Value) >= DateTime.Parse(DepartDate))
                                      select xItinerary;

                    if (itineraries.Any())
                    {
                        toR = true;
                        try
                        {
                            // Takes the GDS of the first match in document order, upper-cased. A
                            // missing GDS element throws and the catch keeps "1P".
                            apiTypeStr = itineraries.FirstOrDefault().Element("GDS").Value.ToUpper();
                        }
                        catch
                        {
                            apiTypeStr = "1P";
                        }
                    }
                    else
                    {
                        // Country-level fallback: each side matches when the record holds either
                        // the airport code or the country code MarkupHelper gives for it.
                        string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                        string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                        var itinerariesCountry = from xItinerary in xdocRouteList.Descendants("Record")
                                                 where (xItinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper() || xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper())
                                                 && (xItinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper() || xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper())
                                                 && (string.IsNullOrEmpty(xItinerary.Element("FromDate").Value) || DateTime.Parse(xItinerary.Element("FromDate").Value) <= DateTime.Parse(DepartDate))
                                                 && (string.IsNullOrEmpty(xItinerary.Element("ToDate").Value) || DateTime.Parse(xItinerary.Element("ToDate").Value) >= DateTime.Parse(DepartDate))
                                                 select xItinerary;

                        if (itinerariesCountry.Any())
                        {
                            toR = true;

                            try
                            {
                                // The null-conditional chain turns a missing GDS element into "1P"
                                // without an exception.
                                apiTypeStr = itinerariesCountry.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
                            }
                            catch
                            {
                                apiTypeStr = "1P";
                            }

                        }
                        else
                        {
                            // Neither exact nor country-level records match within the date
                            // limits, so the route is refused.
                            toR = false;
                        }
                    }

                }
                else if(xdocRouteList.Element("Records") != null && xdocRouteList.Element("Records").HasElements)
                {
                    // No date limits here: the first Record has no FromDate or ToDate, or one of
                    // them is empty, so only Origin and Destination are compared.
                    var itineraries = from xItinerary in xdocRouteList.Descendants("Record")
                                      where xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper() && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper()
                                      select xItinerary;

                    if (itineraries.Any())
                    {
                        toR = true;
                        try
                        {
                            apiTypeStr = itineraries.FirstOrDefault().Element("GDS").Value.ToUpper();
                        }
                        catch
                        {
                            apiTypeStr = "1P";
                        }
                    }
                    else
                    {
                        // The same country-or-airport fallback as in date mode, without the date
                        // conditions.
                        string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                        string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                        var itinerariesCountry = from xItinerary in xdocRouteList.Descendants("Record")
                                                 where (xItinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper() || xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper())
                                                 && (xItinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper() || xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper())
                                                 select xItinerary;

                        if (itinerariesCountry.Any())
                        {
                            toR = true;
                            try
                            {
                                apiTypeStr = itinerariesCountry.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
                            }
                            catch
                            {
                                apiTypeStr = "1P";
                            }
                        }
                        else
                        {
                            // No record matches even at country level, so the route is refused.
                            toR = false;
                        }
                    }

                }

                else
                {
                    // Accepts the route and leaves apiTypeStr at its default.
                    toR = true;
                }
                #endregion

            }
            catch (Exception ex)
            {
                // Every failure is treated as a refused route, so a missing RouteList.xml for an
                // account makes every search return Route not exists.
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                toR = false;
            }




            return toR;


        }

        /// <summary>
        /// Builds flightBookingFinalRes in memory from flightBookingRes, flightBookingRes2,
        /// sabreFlightBookingRes or pcFlightBookingRes. It then appends airline fares when
        /// Session["airine"] is set and special fares for one-way searches. Finally it rewrites
        /// MasterAirDetails_TP.xml and MasterAirDetails.xml by joining the root contents of the
        /// per-supplier master files in xmlPath. It needs xmlPath, the search fields and the
        /// session set by GetSearchAirFareResponse.
        /// </summary>
        private void ConcatXmlString()
        {

            // The branches cover every mix of empty and non-empty in the three main strings. When
            // two or three are present, each is wrapped in FlightResult so its several top-level
            // elements parse as one document.
            if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string stringXml1 = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string stringXml2 = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string stringXml3 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                // read to LINQ to XML format 
                XDocument xDoc = XDocument.Parse(stringXml2);
                XDocument xDoc1 = XDocument.Parse(stringXml1);
                XDocument xDoc2 = XDocument.Parse(stringXml3);

                // just reorder elements in xml 
                StringBuilder sb = new StringBuilder();
                // Union keeps the first of any elements MyComparer calls equal, in order: Sabre
                // elements first, then flightBookingRes, then flightBookingRes2.
                foreach (XElement element in xDoc1.Root.Elements().Union(xDoc.Root.Elements(), new MyComparer()).Union(xDoc2.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }

                flightBookingFinalRes = sb.ToString();
            }

            else if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string stringXml2 = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string stringXml3 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                // read to LINQ to XML format 

                XDocument xDoc = XDocument.Parse(stringXml2);
                XDocument xDoc2 = XDocument.Parse(stringXml3);


                // just reorder elements in xml 
                StringBuilder sb = new StringBuilder();
                foreach (XElement element in xDoc2.Root.Elements().Union(xDoc.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }

                flightBookingFinalRes = sb.ToString();
            }


            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string stringXml1 = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string stringXml2 = "<FlightResult>" + flightBookingRes + "</FlightResult>";


                // read to LINQ to XML format 
                XDocument xDoc = XDocument.Parse(stringXml2);
                XDocument xDoc1 = XDocument.Parse(stringXml1);


                // just reorder elements in xml 
                StringBuilder sb = new StringBuilder();
                foreach (XElement element in xDoc1.Root.Elements().Union(xDoc.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }

                flightBookingFinalRes = sb.ToString();
            }

            else if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string stringXml1 = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string stringXml3 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                // read to LINQ to XML format 

                XDocument xDoc1 = XDocument.Parse(stringXml1);
                XDocument xDoc2 = XDocument.Parse(stringXml3);

                // just reorder elements in xml 
                StringBuilder sb = new StringBuilder();
                foreach (XElement element in xDoc1.Root.Elements().Union(xDoc2.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }

                flightBookingFinalRes = sb.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // A single non-empty string is copied as is, without parsing, so it need not be
                // well-formed XML.
                flightBookingFinalRes = flightBookingRes;

            }
            else if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                flightBookingFinalRes = flightBookingRes2;

            }

            else if (string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                flightBookingFinalRes = sabreFlightBookingRes;

            }

            else if (!string.IsNullOrEmpty(pcFlightBookingRes))
            {
                // PC output is used only when the three other strings are all empty, which the PC
                // branch of GetSearchAirFareResponse ensures.
                flightBookingFinalRes = pcFlightBookingRes;
            }
            // Session["airine"] is set by the airline-list block in GetSearchAirFareResponse,
            // possibly by an earlier search in the same session.
            if (!Object.Equals(HttpContext.Current.Session["airine"], null))
            {
                Hashtable hshFli_calendar = new Hashtable();
                hshFli_calendar = HttpContext.Current.Session["airine"] as Hashtable;

                HttpContext.Current.Session["airine"] = hshFli_calendar;
                string classOfTravel = "";
                // The same cabin-to-letter mapping as in GetSearchAirFareResponse, here for
                // GetAirlineResponse.
                if (CabinCode == "BIZ")
                {
                    classOfTravel = "J";
                }
                else
                    if (CabinCode == "ECO")
                {
                    classOfTravel = "Y";
                }
                else
                        if (CabinCode == "FST")
                {
                    classOfTravel = "F";
                }

                else
                            if (CabinCode == "FLX")
                {
                    classOfTravel = "P";
                }
                StringBuilder sb = new StringBuilder();
                sb.Append(flightBookingFinalRes);
                // This local hides the ReturnDate field. It is rebuilt as yyyy-MM-dd from the
                // query only for "R" journeys and is otherwise empty.
                string ReturnDate = "";
                if(journeyType == "R")
                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");

                // After the 1P branch this runs on the fresh TP_MasterXmlFunction instance created
                // there, not on the one that produced flightBookingRes.
                string flightStrAir = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, ReturnDate, classOfTravel, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), marketingMedia, journeyType, xmlPath, accountNo, userHit);






                // The airline fragment is wrapped in FlightResult so it parses as one document;
                // its top-level elements are then appended after the existing result text. An
                // empty fragment adds nothing.
                String stringXml = "<FlightResult>" + flightStrAir + "</FlightResult>";
                // read to LINQ to XML format 
                XDocument xDoc = XDocument.Parse(stringXml);
                // just reorder elements in xml 
                foreach (XElement element in xDoc.Root.Elements())
                {
                    sb.Append(element);
                }

                flightBookingFinalRes = sb.ToString();

                // PaxInfo.xml is written only when no MasterAirDetails_TP.xml exists yet in the
                // search folder.
                if (!System.IO.File.Exists(xmlPath.ToString() + "/MasterAirDetails_TP.xml"))
                {
                    XmlTextWriter writerOffline = new XmlTextWriter(xmlPath + "/PaxInfo.xml", null);
                    writerOffline.WriteStartDocument();
                    writerOffline.WriteStartElement("PaxInfo");
                    writerOffline.WriteStartElement("AdtCount");
                    writerOffline.WriteString(hashSearchDetails["adults"].ToString());
                    writerOffline.WriteEndElement();
                    writerOffline.WriteStartElement("ChdCount");
                    // A count of "0" is written as an empty element, while the adult count always
                    // comes straight from the query.
                    writerOffline.WriteString(ChdCount == "0" ? "" : ChdCount);
                    writerOffline.WriteEndElement();
                    writerOffline.WriteStartElement("InfCount");
                    writerOffline.WriteString(Infcount == "0" ? "" : Infcount);
                    writerOffline.WriteEndElement();
                    writerOffline.WriteEndElement();
                    writerOffline.WriteEndDocument();
                    writerOffline.Close();

                }

            }

            //final Call special fare

            try
            {
                // Special fares are fetched only for one-way searches. A failure here is logged
                // and leaves the result built so far.
                if (journeyType == "O")
                {
                    GetSpecialJourneyFare objSpecialJourneyFare = new GetSpecialJourneyFare();
                    string resultStr = objSpecialJourneyFare.GetSpecialJourneyFareDetail(DepartCode, ArrivalCode, DepartDate, CabinCode, AdtCount, ChdCount, Infcount, marketingMedia, journeyType, xmlPath, accountNo, userHit);
                    if (!string.IsNullOrEmpty(resultStr))
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append(flightBookingFinalRes);
                        string stringXmlGFQJ = "<FlightResult>" + resultStr + "</FlightResult>";
                        // read to LINQ to XML format 
                        XDocument xDocGAQJ = XDocument.Parse(stringXmlGFQJ);

                        // just reorder elements in xml 
                        foreach (XElement element in xDocGAQJ.Root.Elements())
                        {
                            sb.Append(element);
                        }
                        flightBookingFinalRes = sb.ToString();
                    }
                }
            }
            catch (Exception ex) { exceptionHandler.WriteApplicationError(ex.StackTrace); }

            // Collects the inner XML of the root of each MasterAirDetails_*.xml file into one
            // string, in the fixed order TP, DB_OFF, SB, TPZ, VB, BR, CB, SG, MY.
            string numberOfFares = "";
            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_TP.xml"))
            {
                XmlDocument xDocTP = new XmlDocument();
                xDocTP.Load(xmlPath.ToString() + "/MasterAirDetails_TP.xml");
                // FirstChild.NextSibling is the node after the first child; for a file that starts
                // with an XML declaration, that is the root element, and InnerXml gives its
                // children as text.
                numberOfFares = xDocTP.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_DB_OFF.xml"))
            {
                XmlDocument xDocTPOFF = new XmlDocument();
                xDocTPOFF.Load(xmlPath.ToString() + "/MasterAirDetails_DB_OFF.xml");
                numberOfFares = numberOfFares + xDocTPOFF.FirstChild.NextSibling.InnerXml;
            }

            // The TP file is read before it is deleted, so its content is kept and then written
            // back with the other files' content at the end.
            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_TP.xml")) File.Delete(xmlPath.ToString() + "/MasterAirDetails_TP.xml");

            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_SB.xml"))
            {
                XmlDocument xDocSB = new XmlDocument();
                xDocSB.Load(xmlPath.ToString() + "/MasterAirDetails_SB.xml");
                numberOfFares = numberOfFares + xDocSB.FirstChild.NextSibling.InnerXml;
            }

            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_TPZ.xml"))
            {
                XmlDocument xDocTPZ = new XmlDocument();
                xDocTPZ.Load(xmlPath.ToString() + "/MasterAirDetails_TPZ.xml");
                numberOfFares = numberOfFares + xDocTPZ.FirstChild.NextSibling.InnerXml;
            }

            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_VB.xml"))
            {
                XmlDocument xDocVB = new XmlDocument();
                xDocVB.Load(xmlPath.ToString() + "/MasterAirDetails_VB.xml");
                numberOfFares = numberOfFares + xDocVB.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_BR.xml"))
            {
                XmlDocument xDocBR = new XmlDocument();
                xDocBR.Load(xmlPath.ToString() + "/MasterAirDetails_BR.xml");
                numberOfFares = numberOfFares + xDocBR.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_CB.xml"))
            {
                XmlDocument xDocCB = new XmlDocument();
                xDocCB.Load(xmlPath.ToString() + "/MasterAirDetails_CB.xml");
                numberOfFares = numberOfFares + xDocCB.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_SG.xml"))
            {
                XmlDocument xDocSG = new XmlDocument();
                xDocSG.Load(xmlPath.ToString() + "/MasterAirDetails_SG.xml");
                numberOfFares = numberOfFares + xDocSG.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath.ToString() + "/MasterAirDetails_MY.xml"))
            {
                XmlDocument xDocMY = new XmlDocument();
                xDocMY.Load(xmlPath.ToString() + "/MasterAirDetails_MY.xml");
                numberOfFares = numberOfFares + xDocMY.FirstChild.NextSibling.InnerXml;
            }
            XmlDocument xDoc_new = new XmlDocument();
            // The joined fragments must form valid children of one root. Otherwise LoadXml throws,
            // and GetSearchAirFareResponse returns the Server error fault.
            xDoc_new.LoadXml("<MasterAirDetails>" + numberOfFares + "</MasterAirDetails>");
            // The same merged document is saved under both names, so MasterAirDetails_TP.xml and
            // MasterAirDetails.xml end up identical.
            xDoc_new.Save(xmlPath.ToString() + "/MasterAirDetails_TP.xml");

            xDoc_new.Save(xmlPath.ToString() + "/MasterAirDetails.xml");


        }






        /// <summary>
        /// this method merge average xml file with excat date xml file (depaturedate greater than 3 day then call this function)
        /// </summary>
        /// <param name="xmlPath"></param>
        private void MergeTpMasterXml(String xmlPath)
        {

            try
            {
                // Appends every ItineraryDetails node from MasterAirDetails_TP_OFF.xml to the root
                // of MasterAirDetails_TP.xml and saves it in place. Both files must exist.
                String avgMasterFile = xmlPath + "/MasterAirDetails_TP.xml";
                String excatMasterFile = xmlPath + "/MasterAirDetails_TP_OFF.xml";

                if (File.Exists(avgMasterFile) && File.Exists(excatMasterFile))
                {

                    XmlDocument avgMasterDoc = new XmlDocument();
                    avgMasterDoc.Load(avgMasterFile);




                    XmlDocument excatMasterDoc = new XmlDocument();
                    excatMasterDoc.Load(excatMasterFile);

                    //Get Itinerary Node of MasterDetails of exactdatexml file
                    XmlNode BookingPath = excatMasterDoc.SelectSingleNode("/MasterDetails");

                    // ImportNode with deep true copies each node and its subtree into the target
                    // document before it is appended.
                    foreach (XmlNode node in BookingPath.SelectNodes("/MasterDetails/ItineraryDetails"))
                    {
                        avgMasterDoc.DocumentElement.AppendChild(avgMasterDoc.ImportNode(node, true));
                    }

                    avgMasterDoc.Save(avgMasterFile);

                }
                else
                {
                    //If averageFare xml file is not found then request come from merge meta provider
                    if (!File.Exists(avgMasterFile))
                        flightBookingRes = null;
                    // When either file is missing, flightBookingRes2 is cleared; flightBookingRes
                    // is cleared only when the TP file is missing.
                    flightBookingRes2 = null;
                }
            }
            catch (Exception ex)
            {
                // The log receives both the message and the stack trace; the exception is not
                // rethrown.
                exceptionHandler.WriteApplicationError(ex.Message + "==================" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Logs the search as an external click for this account and userHit, with mode 'I'. When
        /// the isCacheFare setting is "true", it asks for an earlier search to reuse and copies
        /// that search's XML files into the new userHit folder. Any exception is caught and
        /// dropped, so logging never stops the search.
        /// </summary>
        public void userhitinsert(string searchStr, string userHit)
        {
            try
            {
                zenvoTo.meta_ExternalClick.ExternalClick metaExternalClick = new zenvoTo.meta_ExternalClick.ExternalClick();
                zenvoTo.meta_ExternalClick.ExternalClickHelper metaExternalClickHelper = new zenvoTo.meta_ExternalClick.ExternalClickHelper();


                if (searchStr.Contains("&amp;"))
                    searchStr = searchStr.Replace("&amp;", "&");

                // The query is parsed again into hashExternalDetails, with the same rules as
                // GetSearchAirFareResponse: every pair needs '=' and no key may repeat.
                string[] words = searchStr.Split('&');
                if (words.Length != 0)
                {
                    for (int i = 0; i < words.Length; i++)
                    {
                        string[] value = words[i].Split('=');
                        hashExternalDetails.Add(value[0], value[1]);
                    }
                    metaExternalClick.Origin = hashExternalDetails["origin"].ToString();
                    metaExternalClick.Destination = hashExternalDetails["destination"].ToString();
                    metaExternalClick.DepartDate = DateTime.Parse(hashExternalDetails["depDate"].ToString());
                    metaExternalClick.Adt = int.Parse(hashExternalDetails["adults"].ToString());
                    if (searchStr.Contains("children"))
                        metaExternalClick.Chd = int.Parse(hashExternalDetails["children"].ToString());
                    else
                        metaExternalClick.Chd = 0;
                    if (searchStr.Contains("Infants"))
                        metaExternalClick.Inf = int.Parse(hashExternalDetails["Infants"].ToString());
                    else
                        metaExternalClick.Inf = 0;

                    metaExternalClick.Class = hashExternalDetails["Class"].ToString().ToUpper();
                    if (searchStr.Contains("retDate"))
                    {
                        metaExternalClick.ReturnDate = DateTime.Parse(hashExternalDetails["retDate"].ToString());
                        metaExternalClick.jType = "R";
                    }
                    else
                    {
                        metaExternalClick.jType = "O";
                    }
                    // The website id is the accountNo field, so GetSearchAirFareResponse must have
                    // set it before this call.
                    metaExternalClick.websiteId = accountNo;
                    metaExternalClick.User_IPadress = GetIP();
                    metaExternalClick.userhit = userHit;
                    metaExternalClick.mode = 'I';
                    metaExternalClickHelper.ExternalClick_InsertDeleteSelect(metaExternalClick);

                    //copy files
                    if (ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        // CacheGDS_InsertSelect returns rows naming an earlier userHit. The first
                        // row's userHit becomes the source folder for CopyXmlToNewUserHit.
                        DataTable dataTable = metaExternalClickHelper.CacheGDS_InsertSelect(metaExternalClick);
                        if (!Object.Equals(dataTable, null) && dataTable.Rows.Count > 0)
                        {
                            String sourceUserHit = dataTable.Rows[0]["userHit"].ToString();
                            CommonFunction.CopyXmlToNewUserHit(sourceUserHit, metaExternalClick.websiteId, userHit);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Returns the client address from the current request, or an empty string if reading it
        /// throws, for example when no request is available.
        /// </summary>
        private string GetIP()
        {
            string IP;
            IP = "";
            try
            {
                IP = Convert.ToString(HttpContext.Current.Request.UserHostAddress);
            }
            catch (Exception ex)
            {
                IP = "";
            }
            return IP;
        }

        /// <summary>
        /// Looks up permitted-country rows for destinationCity through a stored procedure, using
        /// the jetCostAccountNo setting instead of the accountNo field.
        /// </summary>
        protected bool countryCheck(string destinationCity)
        {
            bool countryFlag = true;
            string accountNo = ConfigurationManager.AppSettings["jetCostAccountNo"].ToString();
            //Call Stored Procedure
            DataTable dtPermittedCountry = this.MarkupHelper.getPermittedCountry(destinationCity, accountNo);
            if (dtPermittedCountry != null)
            {
                if (dtPermittedCountry.Rows.Count > 0)
                {
                    countryFlag = true;
                }
            }

            return countryFlag;

        }
        /// <summary>
        /// Writes SiteConfig/accountNo/siteConfig.xml from GetSiteDetails only when the file is
        /// missing. Site-wide values come from the first row, and there is one GDS element per
        /// returned row. Errors are logged and do not stop the search.
        /// </summary>
        protected void WriteSiteConfigXml()
        {
            try
            {
                string FilePath = "~/SiteConfig/" + accountNo;


                // An existing siteConfig.xml is never rewritten, so later database changes reach
                // it only after the file is removed.
                if (!File.Exists(HttpContext.Current.Server.MapPath(FilePath.ToString() + "/siteConfig.xml")))
                {
                    if (!Directory.Exists(HttpContext.Current.Server.MapPath(FilePath)))
                    {
                        Directory.CreateDirectory(HttpContext.Current.Server.MapPath(FilePath));
                    }

                    if (File.Exists(HttpContext.Current.Server.MapPath(FilePath.ToString() + "/siteConfig.xml")))
                        File.Delete(HttpContext.Current.Server.MapPath(FilePath.ToString() + "/siteConfig.xml"));


                    DataTable siteDetails = new DataTable();
                    markup.Sa_AccountNo = accountNo;

                    //Call Stored Procedure
                    siteDetails = this.MarkupHelper.GetSiteDetails(markup);
                    // With no site rows, nothing is written and the file stays missing, so the
                    // next search tries again.
                    if (!Object.Equals(siteDetails, null))
                    {
                        if (siteDetails.Rows.Count > 0)
                        {
                            // create a is2ConfXML file and write the node
                            XmlTextWriter writer = new XmlTextWriter(HttpContext.Current.Server.MapPath(FilePath.ToString() + "/siteConfig.xml"), null);
                            writer.WriteStartDocument();
                            writer.WriteStartElement("websiteConfig");
                            writer.WriteStartElement("SiteId");
                            writer.WriteString(siteDetails.Rows[0]["SiteId"].ToString());
                            writer.WriteEndElement();
                            writer.WriteStartElement("SiteUrl");
                            writer.WriteString("http://" + siteDetails.Rows[0]["SiteUrl"].ToString() + "/");
                            writer.WriteEndElement();
                            writer.WriteStartElement("CompanyName");
                            writer.WriteString(siteDetails.Rows[0]["CompanyName"].ToString());
                            writer.WriteEndElement();
                            writer.WriteStartElement("SeAppDomain");
                            writer.WriteString(siteDetails.Rows[0]["SeAppDomain"].ToString() + "/");
                            writer.WriteEndElement();
                            writer.WriteStartElement("Admin_EmailId");
                            writer.WriteString(siteDetails.Rows[0]["Admin_EmailId"].ToString());
                            writer.WriteEndElement();
                            writer.WriteStartElement("ContactNo");
                            writer.WriteString(siteDetails.Rows[0]["ContactNo"].ToString());
                            writer.WriteEndElement();
                            writer.WriteStartElement("SaAccountNo");
                            writer.WriteString(siteDetails.Rows[0]["SaAccountNo"].ToString());
                            writer.WriteEndElement();



                            // Every row returned for the account becomes one GDS element holding
                            // that API's status, type, name, user, pcc, partner, password, URL,
                            // test mode and code.
                            for (int i = 0; i < siteDetails.Rows.Count; i++)
                            {
                                writer.WriteStartElement("GDS");
                                writer.WriteStartElement("status");
                                writer.WriteString(siteDetails.Rows[i]["APIStatus"].ToString());
                                writer.WriteEndElement();
                                string type = siteDetails.Rows[i]["APIType"].ToString();
                                apiArrayList.Add(siteDetails.Rows[i]["APIName"].ToString());
                                writer.WriteStartElement("Type");
                                writer.WriteString(siteDetails.Rows[i]["APIType"].ToString());
                                writer.WriteEndElement();


                                writer.WriteStartElement("API");
                                writer.WriteString(siteDetails.Rows[i]["APIName"].ToString());
                                writer.WriteEndElement();
                                // For rows of type "payment", comments are written before the
                                // userId, partnerId and password elements to label what those
                                // fields hold for a payment API.
                                if (type == "payment")
                                    writer.WriteComment("shaInPassPhrase");
                                writer.WriteStartElement("userId");
                                writer.WriteString(siteDetails.Rows[i]["APIUserID"].ToString());
                                writer.WriteEndElement();
                                writer.WriteComment("target branch");
                                writer.WriteStartElement("pcc");
                                writer.WriteString(siteDetails.Rows[i]["OriginalIpcc"].ToString());
                                writer.WriteEndElement();
                                if (type == "payment")
                                    writer.WriteComment("PSPID");
                                writer.WriteStartElement("partnerId");
                                writer.WriteString(siteDetails.Rows[i]["APIUserName"].ToString());
                                writer.WriteEndElement();
                                if (type == "payment")
                                    writer.WriteComment("shaOutPassPhrase");
                                writer.WriteStartElement("password");
                                writer.WriteString(siteDetails.Rows[i]["APIPass"].ToString());
                                writer.WriteEndElement();
                                writer.WriteStartElement("URl");
                                writer.WriteString(siteDetails.Rows[i]["APIUrl"].ToString());
                                writer.WriteEndElement();

                                string testModeValue = "";
                                // Only the exact status "Live" gives TestMode false; any other
                                // status, including "live" in lower case, gives true.
                                if (siteDetails.Rows[i]["APIStatus"].ToString() == "Live")
                                {
                                    testModeValue = "false";
                                }
                                else
                                {
                                    testModeValue = "true";
                                }
                                writer.WriteStartElement("TestMode");
                                writer.WriteString(testModeValue);
                                writer.WriteEndElement();
                                writer.WriteStartElement("APICode");
                                writer.WriteString(siteDetails.Rows[i]["APICode"].ToString());
                                writer.WriteEndElement();
                                writer.WriteEndElement();
                            }
                            // The payment gateway, gdsUrl and termUrl values are taken from the
                            // first row only; PaymentGateway is written as an empty element.
                            writer.WriteStartElement("sePaymentHandlerGateway");
                            writer.WriteString(siteDetails.Rows[0]["sePaymentHandlerGateway"].ToString() + "/");
                            writer.WriteEndElement();
                            writer.WriteStartElement("PaymentGateway");
                            writer.WriteEndElement();
                            writer.WriteStartElement("gdsUrl");
                            writer.WriteString(siteDetails.Rows[0]["gdsUrl"].ToString().Trim());
                            writer.WriteEndElement();
                            writer.WriteStartElement("termUrl");
                            writer.WriteString(siteDetails.Rows[0]["termUrl"].ToString());
                            writer.WriteEndElement();
                            writer.WriteEndElement();
                            writer.Close();
                        }
                    }
                }
            }
            catch (Exception ex) { exceptionHandler.WriteAPIError(ex.StackTrace); }



        }


        // Comparer class
        class MyComparer : IEqualityComparer<XElement>
        {
            /// <summary>
            /// Two elements count as equal when their text Value matches; the element name is not
            /// compared here.
            /// </summary>
            public bool Equals(XElement x, XElement y)
            {

                if (x.Value == y.Value)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Hashing by name means Union compares only elements whose names hash alike, so in
            /// practice an element is dropped only when an earlier element has the same name and
            /// the same text Value.
            /// </summary>
            public int GetHashCode(XElement obj)
            {
                return obj.Name.GetHashCode();
            }
        }
    }
}
