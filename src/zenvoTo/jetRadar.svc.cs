/*
 * Answers a one-way or return flight search with an XML element of fares, and hands multi-city
 * searches to MultiCity. The request is rebuilt as a query string and parsed into a Hashtable. It
 * is then checked against the configured partner credentials and a per-account route list, whose
 * matching record picks which supplier path (1P, PC, VB or MY) runs. Each search gets its own
 * folder, named by a userHit value, where the supplier classes and this service exchange XML
 * files. ConcatXmlString then merges the supplier strings, adds airline and special fares, and
 * rewrites the master detail files in that folder. Instance fields carry the parsed search and the
 * intermediate results between these steps, so the steps must run in the order
 * GetSearchAirFareResponse calls them.
 */
using zenvoTo.function.metaProvider;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Activation;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace zenvoTo
{
    /// <summary>
    /// Allowing ASP.NET compatibility lets the service read HttpContext.Current, its Session and
    /// Server.MapPath, which the folder, route-list and airline steps depend on; without
    /// compatibility mode enabled by the host, HttpContext.Current is null.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class jetRadar : IJetRadar
    {
        /// <summary>
        /// Used by the catch blocks below to log stack traces instead of failing the request.
        /// </summary>
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        #region Fields
        /// <summary>
        /// Raw result string of the 1P supplier call; ConcatXmlString treats it as one of three
        /// merge sources and uses it verbatim when it is the only non-empty one.
        /// </summary>
        string flightBookingRes = "";
        string offlineFlightBookingRes = "";
        /// <summary>
        /// Third merge source in ConcatXmlString; when present, its elements are placed first in
        /// the union.
        /// </summary>
        string sabreFlightBookingRes = "";
        /// <summary>
        /// Accumulates the response body: ConcatXmlString builds it, later steps append to it, and
        /// GetSearchAirFareResponse wraps it in a root element before parsing.
        /// </summary>
        string flightBookingFinalRes = "";
        /// <summary>
        /// Second merge source; ConcatXmlString skips it while it is null, and MergeTpMasterXml
        /// resets it to null when its files are missing.
        /// </summary>
        string flightBookingRes2 = "";
        string flightBookingResStr = "";
        /// <summary>
        /// Per-search folder returned by createUserHitFolder; every file that ConcatXmlString and
        /// MergeTpMasterXml read or write lives under it.
        /// </summary>
        string xmlPath;
        string cabinClass;
        /// <summary>
        /// Empty means no return date; for one-way searches the supplier calls receive it
        /// unchanged.
        /// </summary>
        string ReturnDate = "";
        /// <summary>
        /// Result of the PC supplier; ConcatXmlString uses it only when the three other result
        /// strings are all empty.
        /// </summary>
        string pcFlightBookingRes = "";

        /// <summary>
        /// Query parameters of the current search keyed by name; it is filled with Add, which
        /// throws on a key already present, and that exception ends in the server-error response.
        /// </summary>
        private Hashtable hashSearchDetails = new Hashtable();
        /// <summary>
        /// Separate table for userhitinsert, so its parsing never collides with keys already held
        /// in hashSearchDetails.
        /// </summary>
        private Hashtable hashExternalDetails = new Hashtable();

        string accountNo;
        string journeyType;
        string DepartCode;
        string ArrivalCode;
        string DepartDate;
        string AdtCount;
        string ChdCount;
        string Infcount;
        string CabinCode;
        /// <summary>
        /// Identifier of the current search, set by createUserHitFolder and passed to the supplier,
        /// filter and database calls.
        /// </summary>
        string userHit;
        /// <summary>
        /// Supplier client for the 1P path; it is replaced by a fresh instance after each search
        /// call and later used by ConcatXmlString for airline fares.
        /// </summary>
        TP_MasterXmlFunctionJetRadar tp_MasterXmlFunction = new TP_MasterXmlFunctionJetRadar();
        string partner;
        string password;
        string currency;
        string currencyCode;
        /// <summary>
        /// Channel code passed to the supplier, filter and special-fare calls.
        /// </summary>
        string marketingMedia = "JR";
        /// <summary>
        /// Supplier selector; it defaults to 1P and is overwritten by checkRouteListXml from the
        /// matching route record's GDS value.
        /// </summary>
        string apiTypeStr = "1P";


        /// <summary>
        /// Query-string form of the request, parsed here and parsed again by userhitinsert.
        /// </summary>
        string searchStr;
        MarkupHelper MarkupHelper = new MarkupHelper();
        #endregion
        /// <summary>
        /// GetSearchAirFareResponse
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="date1"></param>
        /// <param name="from2"></param>
        /// <param name="to2"></param>
        /// <param name="date2"></param>
        /// <param name="from3"></param>
        /// <param name="to3"></param>
        /// <param name="date3"></param>
        /// <param name="from4"></param>
        /// <param name="to4"></param>
        /// <param name="date4"></param>
        /// <param name="adults"></param>
        /// <param name="children"></param>
        /// <param name="infants"></param>
        /// <param name="cabin"></param>
        /// <param name="partner"></param>
        /// <param name="password"></param>
        /// <param name="locale"></param>
        /// <param name="currency"></param>
        /// <returns>returns result as xml element</returns>
        public XmlElement GetSearchAirFareResponse(string from, string to, string date1, string from2, string to2, string date2, string from3, string to3, string date3, string from4, string to4, string date4, string adults, string children, string infants, string cabin, string partner, string password, string locale, string currency)
        {
            // A second leg means multi-city, which is handed entirely to MultiCity; only one-way
            // and return searches run the code below.
            if (string.IsNullOrEmpty(from2))
            {
                //Return search string 
                if (!object.Equals(date2, null))
                {
                    // Only a null date2 gives the one-way string; any other value, including an
                    // empty one, adds date2, which later makes the search a return trip.
                    searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 + "&date2=" + date2 + "&adults=" + adults + "&children=" + children + "&infants=" + infants + "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale + "&currency=" + currency;
                }
                else
                {
                    //One way search string 
                    searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 + "&adults=" + adults + "&children=" + children + "&infants=" + infants + "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale + "&currency=" + currency;
                }
                //Main code starts 
                if (ipCheck())
                {
                    // Any failure from here until the response string is set, such as unparsable
                    // dates, non-numeric passenger counts or missing app settings, is logged and
                    // becomes the Server error fault element.
                    try
                    {
                        // The account number scopes the route-list path, the userHit folder and
                        // the supplier calls.
                        accountNo = ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString();

                        //If search string contains a invalid trace xml string variable it's get replaced by
                        //valid xml string 

                        if (searchStr.Contains("&amp;")) searchStr = searchStr.Replace("&amp;", "&");
                        //search parameters are spitted 
                        string[] arr = searchStr.Split('&');
                        if (arr.Length != 0)
                        {
                            for (int i = 0; i < arr.Length; i++)
                            {
                                // Each pair is split on '=' and the second piece is kept as the
                                // value, so from=DEL gives key from and value DEL; a pair without
                                // '=' throws IndexOutOfRangeException.
                                string[] arrTemp = arr[i].Split('=');
                                hashSearchDetails.Add(arrTemp[0], arrTemp[1]);
                            }
                            //filling search parameters
                            DepartCode = hashSearchDetails["from"].ToString();
                            ArrivalCode = hashSearchDetails["to"].ToString();
                            // DateTime.Parse reads the value under the server's current culture,
                            // and the result is normalized to yyyy-MM-dd for the 1P, VB and MY
                            // suppliers.
                            DepartDate = DateTime.Parse(hashSearchDetails["date1"].ToString()).ToString("yyyy-MM-dd");
                            AdtCount = hashSearchDetails["adults"].ToString();
                            // The built search string always contains the children and infants
                            // keys, so these checks take their first branch; the zero defaults
                            // cover strings without those keys.
                            if (searchStr.Contains("children"))
                                ChdCount = hashSearchDetails["children"].ToString();
                            else
                                ChdCount = "0";
                            if (searchStr.Contains("infants"))
                                Infcount = hashSearchDetails["infants"].ToString();
                            else
                                Infcount = "0";
                            // The cabin is upper-cased once here, and the later cabin mappings
                            // compare against upper-case codes such as C, J, BIZ or ECO.
                            CabinCode = hashSearchDetails["cabin"].ToString().ToUpper(); ;
                            // These assignments write to the method's own parameters, which shadow
                            // the partner, password and currency fields, so the same-named fields
                            // are not written here; currencyCode is the field ConcatXmlString
                            // later reads.
                            partner = hashSearchDetails["partner"].ToString();
                            password = hashSearchDetails["password"].ToString();
                            currency = hashSearchDetails["currency"].ToString();
                            currencyCode = hashSearchDetails["currency"].ToString();
                            // checking whether login successful or not 
                            if (partner == ConfigurationManager.AppSettings["jetRadarPartner"].ToString() && password == ConfigurationManager.AppSettings["jetRadarPassword"].ToString())
                            {
                                //Checking perticular searched airway flights are available or not only works if active
                                if (checkRouteListXml())
                                {
                                    //creates a new UserHit folder if not present
                                    xmlPath = createUserHitFolder(accountNo);

                                    //saves the search parameters in userhit 
                                    userhitinsert(searchStr, userHit);
                                    //checking the type of api 
                                    if (apiTypeStr == "1P")
                                    {
                                        // A date2 key makes the 1P search a return trip, and
                                        // ReturnDate is then taken from it in yyyy-MM-dd.
                                        if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd");
                                            // The 1P supplier returns its fares as a string, kept
                                            // in flightBookingRes for ConcatXmlString, and
                                            // receives xmlPath and userHit for the files it
                                            // writes.
                                            flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode,
                                               int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, currency);
                                            // A fresh client is created after the call, so
                                            // ConcatXmlString's airline-fare request runs on a new
                                            // instance.
                                            tp_MasterXmlFunction = new TP_MasterXmlFunctionJetRadar();
                                            flightBookingRes2 = null;
                                            if (!object.Equals(flightBookingRes2, null))
                                            {
                                                if (!flightBookingRes2.Contains("<faultError>"))
                                                {
                                                    // Merges the offline itineraries into the 1P master
                                                    // file when both files exist.
                                                    MergeTpMasterXml(xmlPath);
                                                }
                                                else
                                                {
                                                    flightBookingRes2 = null;
                                                }
                                            }
                                            else
                                            {
                                                flightBookingRes2 = null;
                                            }
                                        }
                                        else
                                        {
                                            journeyType = "O";
                                            // ReturnDate keeps its empty initial value for one-way
                                            // searches.
                                            flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode,
                                            int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, currency);
                                            tp_MasterXmlFunction = new TP_MasterXmlFunctionJetRadar();
                                            flightBookingRes2 = null;
                                            if (!object.Equals(flightBookingRes2, null))
                                            {
                                                if (!flightBookingRes2.Contains("<faultError>"))
                                                {
                                                    MergeTpMasterXml(xmlPath);
                                                }
                                                else
                                                {
                                                    flightBookingRes2 = null;
                                                }
                                            }
                                            else
                                            {
                                                flightBookingRes2 = null;
                                            }
                                        }

                                    }
                                    else if (apiTypeStr == "PC")
                                    {
                                        // The PC supplier expects dd/MM/yyyy, so DepartDate is
                                        // overwritten here, and the steps that run after this see
                                        // that format on the PC path.
                                        DepartDate = DateTime.Parse(hashSearchDetails["date1"].ToString()).ToString("dd/MM/yyyy");
                                        PC_MasterXmlFunctionJetRadar pC_MasterXmlFunction = new PC_MasterXmlFunctionJetRadar();
                                        if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("dd/MM/yyyy");
                                            // The PC result goes to pcFlightBookingRes, which
                                            // ConcatXmlString picks up only when the other result
                                            // strings are empty.
                                            pcFlightBookingRes = pC_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode,
                                            int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo,true);
                                        }
                                        else
                                        {
                                            journeyType = "O";
                                            pcFlightBookingRes = pC_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode,
                                            int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo,true);
                                        }
                                    }
                                    else if (apiTypeStr == "VB")
                                    {
                                        // retDate takes precedence over date2 when both keys
                                        // appear in the search string.
                                        journeyType = "O";
                                        if (searchStr.Contains("retDate"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                        }
                                        else if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd");
                                        }
                                        Vibe_MasterXmlFunction vb_MasterXmlFunction = new Vibe_MasterXmlFunction();
                                        // The returned string is discarded; on this path the
                                        // response text is produced afterwards by MetaFormatter.
                                        vb_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode,
                                            int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount),
                                            journeyType, xmlPath, userHit, marketingMedia, accountNo);

                                        // CommonFilter gets the provider code VB together with the
                                        // same folder and userHit as the supplier call.
                                        CommonFilter cmf = new CommonFilter();
                                        cmf.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, "VB", xmlPath, userHit, accountNo);
                                    }
                                    else if (apiTypeStr == "MY")
                                    {
                                        journeyType = "O";
                                        if (searchStr.Contains("retDate"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                        }
                                        else if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd");
                                        }
                                        Mystifly_MasterXmlFunction my_MasterXmlFunction = new Mystifly_MasterXmlFunction();
                                        // The MY result text is checked for faultError, and only a
                                        // result without it is passed through CommonFilter.
                                        string res = my_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode,
                                            int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount),
                                            journeyType, xmlPath, userHit, marketingMedia, accountNo);

                                        if (!res.Contains("faultError"))
                                        {

                                            CommonFilter cmf = new CommonFilter();
                                            cmf.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, "MY", xmlPath, userHit, accountNo);
                                        }
                                    }


                                    try
                                    {
                                        // The airline lookup is best effort: failures are logged
                                        // through the API logger, and the search continues without
                                        // the session list.
                                        CheckOffline_OnlineFare chkOffls = new CheckOffline_OnlineFare();
                                        List<string> airlines = null;
                                        // Business cabin C is sent as J, so a search with cabin C
                                        // looks up airlines for J.
                                        airlines = chkOffls.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, CabinCode == "C" ? "J" : CabinCode, accountNo);
                                        Hashtable hst = new Hashtable();
                                        if (!object.Equals(airlines, null))
                                        {
                                            for (int i = 0; i < airlines.Count(); i++)
                                            {
                                                // Airlines are stored by position, 0 to Count-1; a
                                                // non-null session entry is what makes
                                                // ConcatXmlString add airline fares and write
                                                // PaxInfo.xml.
                                                hst.Add(i, airlines[i]);
                                            }
                                            HttpContext.Current.Session["airine"] = hst;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        exceptionHandler.WriteAPIError(ex.StackTrace);
                                    }


                                    // concatinates all the available results from database , tripjack , sabre 
                                    ConcatXmlString();
                                    // For VB and MY, the merged string is discarded and replaced
                                    // by MetaFormatter's jr output for this account, userHit,
                                    // cabin and journey type.
                                    if (apiTypeStr == "VB" || apiTypeStr == "MY")
                                    {
                                        zenvoTo.function.metaProvider.MetaFormatter metaFormatter = new zenvoTo.function.metaProvider.MetaFormatter();
                                        string formatType = "jr";
                                        flightBookingFinalRes = metaFormatter.GetProviderFormatString(formatType, accountNo, userHit, CabinCode, journeyType, null);
                                    }
                                    // if available results contains <flight> then appending variants
                                    if (flightBookingFinalRes.Contains("flight"))
                                    {
                                        // This is a plain substring test: any occurrence of
                                        // flight, such as an element named flight or flights,
                                        // selects the variants root; otherwise, including an empty
                                        // result, the content is wrapped in MasterDetails.
                                        flightBookingFinalRes = "<variants>" + flightBookingFinalRes + "</variants>";
                                    }
                                    else
                                    {
                                        // else appends MasterDetails
                                        flightBookingFinalRes = "<MasterDetails>" + flightBookingFinalRes + "</MasterDetails>";
                                    }
                                }
                                else
                                {
                                    // Routes missing from the account's route list, and route
                                    // files that cannot be read, end here.
                                    flightBookingFinalRes = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
                                }
                            }
                            else
                            {
                                flightBookingFinalRes = "<MasterDetails><faultError>Invalid credentials!!</faultError></MasterDetails>";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exceptionHandler.WriteApplicationError(ex.StackTrace);
                        // Any exception inside the main try produces this fixed fault body, with
                        // the stack trace logged.
                        flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                    }
                }
                // if Ip not matching accces will be denied 
                else
                {
                    flightBookingFinalRes = "Access Restricted";
                }
                //conversion of string to xml

                XmlDocument doc = new XmlDocument();
                // LoadXml sits outside the try, so a final string that is not well-formed XML with
                // a single root throws an XmlException to the service caller.
                doc.LoadXml(flightBookingFinalRes);
                //returns xml dom element
                return doc.DocumentElement;
            }
            else
            {
                //Multi city code starts here 
                MultiCity multiCity = new MultiCity();
                // Multi-city searches receive all the original parameters and skip the credential,
                // route and folder handling of this class.
                return multiCity.GetSearchAirFareResponse(from, to, date1, from2, to2, date2, from3, to3, date3, from4, to4, date4, adults, children, infants, cabin, partner, password, locale, currency);
            }
        }

        #region Functions

        /// <summary>
        /// createUserHitFolder
        /// </summary>
        /// <param name="accountNo"></param>
        /// <returns>Returns xml path to store xml files</returns>
        private string createUserHitFolder(string accountNo)
        {
            // Sets the userHit field as a side effect; callers read it after this method returns.
            userHit = "";
            string milliSecond;
            //userhit is unique value all total xml related to one search process are stored on same userhit 
            milliSecond = DateTime.Now.DayOfYear.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Millisecond.ToString();
            // The session ID prefix keeps identifiers from different sessions apart.
            userHit = HttpContext.Current.Session.SessionID.ToString() + milliSecond.ToString();
            // The folder layout is the path setting, then xmlfiles, the account and the userHit,
            // and the supplier classes write their XML files into this same folder.
            xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
            bool exits = System.IO.Directory.Exists(ConfigurationManager.AppSettings["path"].ToString() + xmlPath);
            if (!exits)
            {
                // CreateDirectory also creates any missing parent folders and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(xmlPath);
            }
            // The same value is also left in the xmlPath field, which ConcatXmlString uses.
            return xmlPath;
        }


        /// <summary>
        /// ipCheck
        /// </summary>
        /// <returns>always returns true</returns>
        protected bool ipCheck()
        {
            // Every caller is allowed; the Access Restricted branch runs only if this returns
            // false.
            bool isValid = true;
            return isValid;
        }
        /// <summary>
        /// checkRouteList
        /// </summary>
        /// <returns>Checks whether route is existing in excel file or not</returns>
        private bool checkRouteList()
        {
            // Excel-based route lookup: it reads the first sheet of the first file in the
            // account's excelRouteList folder and applies the same exact-then-country matching and
            // GDS selection as checkRouteListXml.
            bool isValid = false;
            DataTable dt = new DataTable();
            try
                {
                    String xlsxPath;
                    xlsxPath = "";

                    // The path is relative to the application root, and MapPath turns it into a
                    // physical folder.
                    xlsxPath = "~/excelRouteList/" + accountNo.ToString();
                    string hdr;
                    // hdr is always No, and it is placed in the HDR option of the connection
                    // string.
                    if (true) { hdr = "No"; } else { hdr = "Yes"; }
                    DirectoryInfo d = new DirectoryInfo(HttpContext.Current.Server.MapPath(xlsxPath));
                    if (d.Exists)
                    {
                        // A missing folder or a folder without files allows every route.
                        FileInfo[] Files = d.GetFiles();
                        if (Files.Length > 0)
                        {

                            String conStr = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + HttpContext.Current.Server.MapPath(xlsxPath + "/" + Files[0].Name) + ";Extended Properties=\"Excel 12.0;HDR=" + hdr + ";IMEX=0\"";

                            OleDbConnection excelConn = new OleDbConnection(conStr);
                            excelConn.Open();

                            // Only the first table in the schema is read; a sheet name ending in _
                            // is skipped, which leaves dt empty and lets the route pass.
                            DataTable dtSchema = excelConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });

                            DataRow dr = dtSchema.Rows[0];
                            string sheet = dr["TABLE_NAME"].ToString();
                            if (!sheet.EndsWith("_"))
                            {
                                string sql = "SELECT  * FROM [" + sheet + "]";
                                OleDbDataAdapter dataAdapter = new OleDbDataAdapter(sql, excelConn);
                                dt.Locale = CultureInfo.CurrentCulture;
                                dataAdapter.Fill(dt);
                            }
                            // The connection is closed before matching, because the rows are
                            // already copied into dt.
                            excelConn.Close();
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // The first pass is an exact airport match, made case-insensitive
                            // through ToUpper.
                            var results = from myRow in dt.AsEnumerable()
                                          where myRow.Field<string>("Origin").ToUpper() == DepartCode.ToUpper() && myRow.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper()
                                          select myRow;
                            if (results.Any())
                            {
                                // Record found. Take appropriate action.
                                isValid = true;
                                try
                                {
                                    // A missing or empty GDS column throws inside the try and
                                    // falls back to 1P.
                                    apiTypeStr = results.FirstOrDefault().Field<string>("GDS").ToUpper();
                                }
                                catch
                            {
                                apiTypeStr = "1P";
                            }
                            }
                            else
                            {
                                //database 
                                string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                                // The second pass accepts each end when it matches either its
                                // airport code or the country code returned by MarkupHelper.
                                string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);
                                var results2 = from myRow in dt.AsEnumerable()
                                              where (myRow.Field<string>("Origin").ToUpper() == CountryCodeDep.ToUpper() || myRow.Field<string>("Origin").ToUpper() == DepartCode.ToUpper()) && (myRow.Field<string>("Destination").ToUpper() == CountryCodeArr.ToUpper() || myRow.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper())
                                               select myRow;
                                if (results2.Any())
                                {
                                    // Record found. Take appropriate action.
                                    isValid = true;
                                    try
                                    {
                                        apiTypeStr = results2.FirstOrDefault().Field<string>("GDS").ToUpper();
                                    }
                                    catch
                                    {
                                        apiTypeStr = "1P";
                                    }
                                }
                                else
                                    isValid = false;// Record not found
                            }
                        }
                        else
                            isValid = true;
                    }
                    else
                  {
                      isValid = true;
                  }
                }
                else
                    isValid = true;
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                // Any failure while reading or matching rejects the route.
                isValid = false;
            }
            // The chosen API type is logged on every call, even when the route was rejected.
            exceptionHandler.WriteApplicationError("API->" + apiTypeStr);
            return isValid;

        }

        /// <summary>
        /// Looks up the route in excelRouteList/&lt;account&gt;/RouteList.xml, returns whether it
        /// may be searched, and sets apiTypeStr from the matching Record's GDS element. The
        /// expected shape is a Records root holding Record elements with Origin, Destination and
        /// optional GDS children.
        /// </summary>
        private bool checkRouteListXml()
        {
            bool isValid = false;
            String xlsxPath;
            xlsxPath = "~/excelRouteList/" + accountNo.ToString()+"/RouteList.xml";
            try
            {
                var xDoc = new XDocument();
                //Load the XDocument.
                using (StreamReader reader = new StreamReader(HttpContext.Current.Server.MapPath(xlsxPath), true))
                {
                    xDoc = XDocument.Load(reader);
                }
                // A missing Records root, or one without children, allows every route and leaves
                // apiTypeStr at its current value.
                if (xDoc.Element("Records") != null && xDoc.Element("Records").HasElements)
                {
                    //Query using the Descendants() method.
                    var results = from myRow in xDoc.Descendants("Record")
                                  where myRow.Element("Origin").Value.ToUpper() == DepartCode.ToUpper() && myRow.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper()
                                  select myRow;
                    // The match is exact on airport codes and case-insensitive, so DepartCode del
                    // matches Origin DEL; the first matching Record decides the GDS, and a Record
                    // lacking Origin or Destination makes the query throw and rejects the route.
                    if (results.Any())
                    {
                        // Record found. Take appropriate action.
                        isValid = true;
                        try
                        {
                            // A missing GDS element makes .Value throw, and the catch falls back
                            // to 1P; the value is upper-cased, so my selects the MY path.
                            apiTypeStr = results.FirstOrDefault().Element("GDS").Value.ToUpper();
                        }
                        catch
                        {
                            apiTypeStr = "1P";
                        }
                    }
                    else
                    {
                        //database 
                        string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                        // Fallback: each end may match by airport code or by the country code
                        // MarkupHelper returns for it, so a Record naming two countries covers
                        // every airport pair between them.
                        string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);
                        var results2 = from myRow in xDoc.Descendants("Record")
                                       where (myRow.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper() || myRow.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()) && (myRow.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper() || myRow.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper())
                                       select myRow;
                        if (results2.Any())
                        {
                            // Record found. Take appropriate action.
                            isValid = true;
                            try
                            {
                                // Null-conditional access yields 1P when the first match has no
                                // GDS element.
                                apiTypeStr = results2.FirstOrDefault()?.Element("GDS")?.Value.ToUpper()??"1P";
                            }
                            catch
                            {
                                apiTypeStr = "1P";
                            }
                        }
                        else
                            isValid = false;// Record not found
                    }
                }
                else
                {
                    isValid = true;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                // Unreadable or malformed route files reject the search, which then answers Route
                // not exists.
                isValid = false;
            }
            return isValid;

        }


        /// <summary>
        /// ConcatXmlString
        /// </summary>
        private void ConcatXmlString()
        {
            // Merges up to three supplier result strings. Each is wrapped in a FlightResult root
            // so that a fragment with several top-level elements can be parsed, and the top-level
            // elements are then unioned with MyComparer. The merged text has no single root;
            // GetSearchAirFareResponse adds one.
            if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreFlightBookingResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string flightBookingResStr = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string flightBookingResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                XDocument xd = XDocument.Parse(flightBookingResStr);
                XDocument xd1 = XDocument.Parse(sabreFlightBookingResStr);
                XDocument xd2 = XDocument.Parse(flightBookingResStr2);
                StringBuilder strBuilder = new StringBuilder();
                // Union keeps the source order: the sabreFlightBookingRes elements first, then new
                // flightBookingRes elements, then new flightBookingRes2 elements; appending an
                // XElement writes its serialized XML.
                foreach (var ele in xd1.Root.Elements().Union(xd.Root.Elements(), new MyComparer()).Union(xd2.Root.Elements(), new MyComparer()))
                { strBuilder.Append(ele); }
                flightBookingFinalRes = strBuilder.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string flightBookingResStr = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string flightBookingResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xd = XDocument.Parse(flightBookingResStr);

                XDocument xd2 = XDocument.Parse(flightBookingResStr2);
                StringBuilder strBuilder = new StringBuilder();
                // In this case the flightBookingRes2 elements come before the flightBookingRes
                // ones.
                foreach (var ele in xd2.Root.Elements().Union(xd.Root.Elements(), new MyComparer()))
                { strBuilder.Append(ele); }
                flightBookingFinalRes = strBuilder.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreFlightBookingResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string flightBookingResStr = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                XDocument xd = XDocument.Parse(flightBookingResStr);
                XDocument xd1 = XDocument.Parse(sabreFlightBookingResStr);
                StringBuilder strBuilder = new StringBuilder();
                foreach (var ele in xd1.Root.Elements().Union(xd.Root.Elements(), new MyComparer()))
                { strBuilder.Append(ele); }
                flightBookingFinalRes = strBuilder.ToString();
            }
            else if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string sabreFlightBookingResStr = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string flightBookingResStr2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";

                XDocument xd = XDocument.Parse(sabreFlightBookingResStr);
                XDocument xd2 = XDocument.Parse(flightBookingResStr2);
                StringBuilder strBuilder = new StringBuilder();
                foreach (var ele in xd.Root.Elements().Union(xd2.Root.Elements(), new MyComparer()))
                { strBuilder.Append(ele); }
                flightBookingFinalRes = strBuilder.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // A single non-empty source is used verbatim, with no parsing or deduplication.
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
            else if(!string.IsNullOrEmpty(pcFlightBookingRes))
            {
                // This branch is reached only when flightBookingRes, flightBookingRes2 and
                // sabreFlightBookingRes are all empty; if pcFlightBookingRes is empty too,
                // flightBookingFinalRes keeps its previous value.
                flightBookingFinalRes = pcFlightBookingRes;
            }
            // Airline fares and PaxInfo.xml are handled only when the airline lookup stored a list
            // in the session.
            if (!object.Equals(HttpContext.Current.Session["airine"], null))
            {
                Hashtable hst = new Hashtable();
                hst = HttpContext.Current.Session["airine"] as Hashtable;
                // The stored table is written back unchanged.
                HttpContext.Current.Session["airine"] = hst;
                string cabin = "";// J, Y, F,P
                // Maps cabin codes to the one-letter form used by the airline call: BIZ, J and C
                // give J; ECO and Y give Y; FST and F give F; FLX and P give P; anything else
                // sends an empty cabin.
                if (CabinCode == "BIZ" || CabinCode == "J" || CabinCode == "C")
                {
                    cabin = "J";
                }
                else if (CabinCode == "ECO" || CabinCode == "Y")
                {
                    cabin = "Y";
                }
                else if (CabinCode == "FST" || CabinCode == "F")
                {
                    cabin = "F";
                }
                else if (CabinCode == "FLX" || CabinCode == "P")
                {
                    cabin = "P";
                }
                StringBuilder sb_result = new StringBuilder();
                sb_result.Append(flightBookingFinalRes);
                #region call functionality for AirlineFares
                string returnDate = "";
                // For return trips, the date is read again from the date2 parameter in yyyy-MM-dd.
                if (journeyType == "R")
                    returnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd");
                // The call uses currencyCode, the field set from the request, and the same
                // userHit; the elements of its result are appended without deduplication.
                string str = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, returnDate,
                cabin, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), marketingMedia, journeyType, userHit, currencyCode);
                // Wrapping lets a multi-element fragment be parsed, and an empty result adds
                // nothing.
                string str_result = "<FlightResult>" + str + "</FlightResult>";
                XDocument xd_result = XDocument.Parse(str_result);
                foreach (var ele in xd_result.Root.Elements())
                { sb_result.Append(ele); }
                flightBookingFinalRes = sb_result.ToString();
                #endregion

                #region return Search Details
                // PaxInfo.xml is written only when MasterAirDetails_TP.xml is absent, and zero
                // child or infant counts are written as empty elements: adults 2 and children 0
                // give AdtCount 2 and an empty ChdCount.
                if (!File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                {
                    //create a new XmlDocument  
                    XmlTextWriter xwriter = new XmlTextWriter(xmlPath + "/PaxInfo.xml", null);
                    xwriter.Formatting = Formatting.Indented;
                    xwriter.WriteStartDocument();
                    xwriter.WriteStartElement("PaxInfo");
                    xwriter.WriteStartElement("AdtCount");
                    xwriter.WriteString(hashSearchDetails["adults"].ToString());
                    xwriter.WriteEndElement();
                    xwriter.WriteStartElement("ChdCount");
                    xwriter.WriteString(ChdCount == "0" ? "" : ChdCount);
                    xwriter.WriteEndElement();
                    xwriter.WriteStartElement("InfCount");
                    xwriter.WriteString(Infcount == "0" ? "" : Infcount);
                    xwriter.WriteEndElement();
                    xwriter.WriteEndElement();
                    xwriter.WriteEndDocument();
                    xwriter.Close();
                }
                #endregion
            }
            try
            {
                // Special journey fares apply only to one-way searches and never stop the
                // response; failures are only logged.
                if (journeyType == "O")
                {
                    // Clears the IsDBMarkupNull session entry before the special-fare call.
                    HttpContext.Current.Session["IsDBMarkupNull"] = null;
                    GetSpecialJourneyFare getSpecialJourneyFare = new GetSpecialJourneyFare();
                    // This changes the CabinCode field, so C stays J for the rest of this request.
                    if (CabinCode == "C")
                        CabinCode = "J";
                    string specialJourneyFareDetail = getSpecialJourneyFare.GetSpecialJourneyFareDetail(DepartCode, ArrivalCode, DepartDate, CabinCode, AdtCount, ChdCount, Infcount, marketingMedia, journeyType, xmlPath, accountNo, userHit,"JR");
                    if (!string.IsNullOrEmpty(specialJourneyFareDetail))
                    {
                        StringBuilder sb_result = new StringBuilder();
                        sb_result.Append(flightBookingFinalRes);

                        #region call functionality for AirlineFares
                        string str_result = "<FlightResult>" + specialJourneyFareDetail + "</FlightResult>";
                        XDocument xd_result = XDocument.Parse(str_result);
                        foreach (var ele in xd_result.Root.Elements())
                        { sb_result.Append(ele); }
                        flightBookingFinalRes = sb_result.ToString();
                        #endregion

                    }
                }

            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
            }
            // Rebuilds the master details by concatenating the inner XML of the root of each
            // existing supplier file, in the order TP, DB_OFF, SB, TPZ, VB, MY.
            string masterStr = "";
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_TP.xml");
                // FirstChild.NextSibling treats the second node as the root, which holds when the
                // file starts with an XML declaration; a file whose root is its first node makes
                // this throw.
                masterStr = doc1.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_DB_OFF.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_DB_OFF.xml");
                masterStr = masterStr + doc1.FirstChild.NextSibling.InnerXml;
            }
            // The old TP file is deleted only after it has been read, and it is rewritten below
            // with the combined content.
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                File.Delete(xmlPath + "/MasterAirDetails_TP.xml");
            if (File.Exists(xmlPath + "/MasterAirDetails_SB.xml"))
            {
                XmlDocument doc2 = new XmlDocument();
                doc2.Load(xmlPath + "/MasterAirDetails_SB.xml");
                masterStr = masterStr + doc2.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_TPZ.xml"))
            {
                XmlDocument doc3 = new XmlDocument();
                doc3.Load(xmlPath + "/MasterAirDetails_TPZ.xml");
                masterStr = masterStr + doc3.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_VB.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_VB.xml");
                masterStr = masterStr + doc1.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_MY.xml"))
            {
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(xmlPath + "/MasterAirDetails_MY.xml");
                masterStr = masterStr + doc1.FirstChild.NextSibling.InnerXml;
            }
            //Create a new xmldocument.
            XmlDocument doc = new XmlDocument();

            // Both files receive the same combined content under a MasterAirDetails root; if no
            // source file exists, both hold an empty root.
            doc.LoadXml("<MasterAirDetails>" + masterStr + "</MasterAirDetails>");//sending xml
            doc.Save(xmlPath + "/MasterAirDetails_TP.xml");//sending xml
            doc.Save(xmlPath + "/MasterAirDetails.xml");
        }

        /// <summary>
        /// Appends every ItineraryDetails element under the /MasterDetails root of
        /// MasterAirDetails_TP_OFF.xml to the root of MasterAirDetails_TP.xml and saves the file in
        /// place. When either file is missing, flightBookingRes2 is cleared, so ConcatXmlString
        /// ignores that source; errors are only logged.
        /// </summary>
        private void MergeTpMasterXml(string xmlPath)
        {
            try
            {
                string oldXmlPath = xmlPath + "/MasterAirDetails_TP.xml";
                string newXmlPath = xmlPath + "/MasterAirDetails_TP_OFF.xml";
                if (File.Exists(oldXmlPath) && File.Exists(newXmlPath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(oldXmlPath);

                    XmlDocument newDoc = new XmlDocument();
                    newDoc.Load(newXmlPath);

                    // An OFF file whose root is not MasterDetails yields a null root, and the
                    // resulting exception is logged.
                    XmlNode root = newDoc.SelectSingleNode("/MasterDetails");
                    foreach (XmlNode node in root.SelectNodes("/MasterDetails/ItineraryDetails"))
                    {
                        // ImportNode with deep set to true copies the node and its subtree into
                        // the target document, which AppendChild requires.
                        doc.DocumentElement.AppendChild(doc.ImportNode(node, true));
                    }
                    doc.Save(oldXmlPath);
                }
                else
                {
                    flightBookingRes2 = null;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.Message + "==================" + ex.StackTrace);
            }
        }

        #endregion

        /// <summary>
        /// Records the search as an external click row for this userHit and, when fare caching is
        /// on, may fill the new folder from an earlier search. It repeats the query-string split
        /// into hashExternalDetails, and every exception is swallowed, so the search never fails
        /// here.
        /// </summary>
        public void userhitinsert(string searchStr, string userHit)
        {
            try
            {
                zenvoTo.meta_ExternalClick.ExternalClick ext = new zenvoTo.meta_ExternalClick.ExternalClick();
                zenvoTo.meta_ExternalClick.ExternalClickHelper extHelper = new zenvoTo.meta_ExternalClick.ExternalClickHelper();

                // The &amp; replacement matches GetSearchAirFareResponse, so the same pairs are
                // read.
                if (searchStr.Contains("&amp;")) searchStr = searchStr.Replace("&amp;", "&");
                string[] arr = searchStr.Split('&');
                if (arr.Length != 0)
                {
                    for (int i = 0; i < arr.Length; i++)
                    {
                        string[] arrTemp = arr[i].Split('=');
                        hashExternalDetails.Add(arrTemp[0], arrTemp[1]);
                    }

                    ext.Origin = hashExternalDetails["from"].ToString();
                    ext.Destination = hashExternalDetails["to"].ToString();
                    // Dates keep their DateTime form here, unlike the formatted strings sent to
                    // the suppliers.
                    ext.DepartDate =DateTime.Parse(hashExternalDetails["date1"].ToString());
                    ext.Adt = int.Parse(hashExternalDetails["adults"].ToString());
                    if (searchStr.Contains("children"))
                        ext.Chd = int.Parse(hashExternalDetails["children"].ToString());
                    else
                        ext.Chd = 0;
                    if (searchStr.Contains("infants"))
                        ext.Inf = int.Parse(hashExternalDetails["infants"].ToString());
                    else
                        ext.Inf = 0;
                    ext.Class = hashExternalDetails["cabin"].ToString().ToUpper();
                    // The presence of date2 decides the journey type, as it does on the 1P path.
                    if (searchStr.Contains("date2"))
                    {
                        ext.ReturnDate = DateTime.Parse(hashExternalDetails["date2"].ToString());
                        ext.jType = "R";
                    }
                    else
                    {
                        ext.jType = "O";
                    }
                    ext.websiteId = ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString(); ;
                    ext.User_IPadress = GetIP();
                    ext.userhit = userHit;
                    ext.mode = 'I';
                    extHelper.ExternalClick_InsertDeleteSelect(ext);
                    // isCacheFare must be exactly the lowercase string true; a missing key throws,
                    // the exception is swallowed, and the cache step is skipped.
                    if (ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        DataTable dt = extHelper.CacheGDS_InsertSelect(ext);
                        if (!System.Object.Equals(dt, null) && dt.Rows.Count > 0)
                        {
                            // Only the first returned row's userHit serves as the copy source for
                            // this search's folder.
                            string cacheGdsUserHit = dt.Rows[0]["userHit"].ToString();
                            CommonFunction.CopyXmlToNewUserHit(cacheGdsUserHit, ext.websiteId, userHit);
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns the client address for the click record, or an empty string when reading the
        /// request throws.
        /// </summary>
        private string GetIP()
        {
            string ipStr = "";
            try
            {
                ipStr = Convert.ToString(HttpContext.Current.Request.UserHostAddress);
            }
            catch (Exception)
            {
                ipStr = "";
            }
            return ipStr;
        }

        /// <summary>
        /// Equality used for merged supplier elements: Equals compares the concatenated text of two
        /// elements and ignores names and attributes, while GetHashCode uses the element name.
        /// Union calls Equals only when hash codes match, so two elements collapse when their names
        /// hash alike and their text is identical.
        /// </summary>
        private class MyComparer : IEqualityComparer<XElement>
        {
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

            public int GetHashCode(XElement obj)
            {
                // Hashing by name puts elements with the same name in one bucket so that Equals
                // can compare their text; two flight elements with identical text are treated as
                // one.
                return obj.Name.GetHashCode();
            }
        }
    }
}
