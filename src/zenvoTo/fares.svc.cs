/*
 * Answers a flight fare search passed as an ampersand-separated key=value string and returns the
 * combined fares as an XML string. GetSearchAirFareResponse parses the query into instance fields
 * and checks the departure date. It then looks up the route in a per-account RouteList.xml to
 * choose a provider code, creates a per-search folder named by userHit, and records the hit. After
 * the chosen provider writes its MasterAirDetails_*.xml files into that folder, ConcatXmlString
 * merges the in-memory results and all provider files into MasterAirDetails.xml. Because the
 * search state lives in instance fields shared by these methods, each instance is meant to serve
 * one search, with calls in the order the entry method makes them.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Web;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using zenvoTo.meta_ExternalClick;
using System.Web.Configuration;
using System.Globalization;
using zenvoTo.function.metaProvider;
using zenvoTo.function;
namespace zenvoTo
{
    /// <summary>
    /// Allowing ASP.NET compatibility lets HttpContext.Current and its Session, which the methods
    /// below read and write, be present when the host turns compatibility on; without it those
    /// calls fail at run time.
    /// </summary>
    [System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Allowed)]
    public class fares : Ifares
    {
        /// <summary>
        /// Receives stack traces of errors that are caught and reported without ending the request.
        /// </summary>
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        /// <summary>
        /// Per-search state filled by GetSearchAirFareResponse and read by the helper methods:
        /// provider responses, the parsed query values (codes, dates, passenger counts as strings)
        /// and userHit, the per-search identifier that also names the result folder.
        /// </summary>
        string xmlPath, flightBookingRes = "", offlineFlightBookingRes = "", sabreFlightBookingRes = "", cabinClass, accountNo, flightBookingFinalRes = "",
            flightBookingRes2 = "", pcFlightBookingRes = "", journeyType, flightBookingResStr = "", ReturnDate = "", DepartCode, ArrivalCode, DepartDate, AdtCount, ChdCount, Infcount, CabinCode, userHit;
        /// <summary>
        /// Holds the parsed query pairs; Hashtable.Add throws on a key already present, so a second
        /// search on the same instance or a repeated key in one query fails and lands in the outer
        /// catch as a server error.
        /// </summary>
        Hashtable hashSearchDetails = new Hashtable();
        /// <summary>
        /// Second parse of the same query, filled by userhitinsert, which also adds with
        /// Hashtable.Add and so only works once per instance.
        /// </summary>
        Hashtable hashExternalDetails = new Hashtable();
        /// <summary>
        /// Provider helper for the default "1P" path; ConcatXmlString also calls it for the extra
        /// airline fares.
        /// </summary>
        TP_MasterXmlFunction tp_MasterXmlFunction = new TP_MasterXmlFunction();
        /// <summary>
        /// Marketing code handed unchanged to every provider and special-fare call.
        /// </summary>
        string marketingMedia = "JC";
        MarkupHelper MarkupHelper = new MarkupHelper();
        string cityCode = "";
        /// <summary>
        /// Provider selector. It starts at "1P" and checkRouteListXml replaces it with the GDS
        /// value of the matched route, so it must run before the provider branches read it.
        /// </summary>
        string apiTypeStr = "1P";
        /// <summary>
        /// This function is used to get the search air fare response(application XML) based on the search string.
        /// </summary>
        /// <param name="searchStr">search details in string format( location, date, adult count, child count, infant count, class)</param>       
        /// <returns>string</returns>
        /// <example>
        /// fares fr= new fares(); 
        /// string strData = fr.GetSearchAirFareResponse("origin=bom&destination=del&depDate=27/04/2013&adults=1&children=0&Infants=0&Class=ECO");
        /// </example>
        public string GetSearchAirFareResponse(string searchStr)
        {
            // This split runs outside any try block, so a query with fewer than two '&' segments
            // or no '=' in the second one throws out of the service call instead of returning a
            // faultError.
            string[] cityArray = searchStr.Split('&');
            string[] cityData = cityArray[1].Split('=');
            // Takes the value of the second pair, e.g. "origin=bom&destination=del&..." gives
            // "del".
            cityCode = cityData[1];
            if (ipCheck())
            {
                try
                {
                    accountNo = ConfigurationManager.AppSettings["faresAccountNo"].ToString();                    
                    // An XML-escaped separator is turned back into '&' before the real split, so
                    // "origin=bom&amp;destination=del" parses the same as the plain form.
                    if (searchStr.Contains("&amp;")) searchStr = searchStr.Replace("&amp;", "&");
                    string[] searchDetail = searchStr.Split('&');
                    if (searchDetail.Length > 0)
                    {
                        for (int i = 0; i < searchDetail.Length; i++)
                        {
                            string[] key_value = searchDetail[i].Split('=');
                            // Each segment must hold an '='; a segment without one makes
                            // key_value[1] throw, caught below as a server error.
                            hashSearchDetails.Add(key_value[0], key_value[1]);
                        }

                        DepartCode = hashSearchDetails["origin"].ToString();
                        ArrivalCode = hashSearchDetails["destination"].ToString();
                        // The date is normalised to yyyy-MM-dd, which drops any time part, so the
                        // comparison below uses midnight of the departure day.
                        DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("yyyy-MM-dd");
                        // Only departures more than two days ahead are searched. At 10:00 on the
                        // 1st, the limit is the 3rd at 10:00, so a departure on the 3rd (midnight)
                        // is rejected and one on the 4th is accepted.
                        if (DateTime.Parse(DepartDate) > DateTime.Now.AddDays(2))
                        {
                            AdtCount = hashSearchDetails["adults"].ToString();
                            // Children and infants are optional; the check is on the raw query
                            // text, so a missing key defaults to "0" while a key with an empty
                            // value gives an empty string, which int.Parse later rejects.
                            if (searchStr.Contains("children"))
                                ChdCount = hashSearchDetails["children"].ToString();
                            else
                                ChdCount = "0";
                            if (searchStr.Contains("Infants"))
                                Infcount = hashSearchDetails["Infants"].ToString();
                            else
                                Infcount = "0";
                            // Cabin codes are compared upper-case later (BIZ, ECO, FST, FLX in
                            // ConcatXmlString).
                            CabinCode = hashSearchDetails["Class"].ToString().ToUpper();
                            // Besides accepting or refusing the route, this call sets apiTypeStr,
                            // which chooses one of the provider branches below.
                            if (checkRouteListXml())
                            {
                                // Creates the folder and sets the userHit field, which
                                // userhitinsert and every provider call need, so this must come
                                // before them.
                                xmlPath = createUserHitFolder(accountNo);
                                userhitinsert(searchStr, userHit);
                                if (apiTypeStr == "1P")
                                {
                                    // A retDate key makes the trip a return ("R"); without it
                                    // ReturnDate keeps its empty default and the trip is one-way
                                    // ("O").
                                    if (searchStr.Contains("retDate"))
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                        // The provider call returns its response, which is kept in
                                        // flightBookingRes for ConcatXmlString, and is passed
                                        // xmlPath so it can write its own files into the search
                                        // folder.
                                        flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                        #region tp-converted to lowfare
                                        // A fresh instance replaces the one used for the search,
                                        // and later calls such as GetAirlineResponse in
                                        // ConcatXmlString run on this new one.
                                        tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                        flightBookingRes2 = null;
                                        if (!Object.Equals(flightBookingRes2, null))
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
                                        #endregion
                                    }
                                    else
                                    {
                                        journeyType = "O";
                                        flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                        #region tp-converted to lowfare
                                        tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                        flightBookingRes2 = null;
                                        if (!Object.Equals(flightBookingRes2, null))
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
                                        #endregion

                                    }

                                }
                                #region PAXCREATION
                                // The "PC" branch uses dd/MM/yyyy dates, not yyyy-MM-dd, and
                                // overwrites DepartDate in that format; every later use of
                                // DepartDate in this request then sees that format.
                                if (apiTypeStr == "PC")
                                {
                                    DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("dd/MM/yyyy");
                                    if (searchStr.Contains("retDate"))
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("dd/MM/yyyy");
                                        PC_MasterXmlFunction pcFunction = new PC_MasterXmlFunction();
                                        // Its result goes to pcFlightBookingRes, which
                                        // ConcatXmlString only uses when none of the other three
                                        // response strings fits an earlier case.
                                        pcFlightBookingRes = pcFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);
                                    }
                                    else
                                    {
                                        journeyType = "O";
                                        PC_MasterXmlFunction pcFunction = new PC_MasterXmlFunction();
                                        pcFlightBookingRes = pcFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);
                                    }
                                }
                                #endregion
                                // For "VB" the provider result is not checked for a fault before
                                // CommonFilter runs over the folder contents for this provider
                                // code.
                                if (apiTypeStr == "VB")
                                {
                                    journeyType = "O";
                                    if (searchStr.Contains("retDate"))
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }
                                    Vibe_MasterXmlFunction vib_MasterXmlFunction = new Vibe_MasterXmlFunction();
                                    vib_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                    CommonFilter comFilter = new CommonFilter();
                                    comFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                }
                                if (apiTypeStr == "BR")
                                {
                                    journeyType = "O";
                                    if (searchStr.Contains("retDate"))
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }
                                    GallanoAPI_MasterXmlFunction bsAPISearch = new GallanoAPI_MasterXmlFunction();
                                    // For "BR", "CB" and "MY" the common filter runs only when the
                                    // provider response holds no "faultError" text; a null
                                    // response here throws and is reported as a server error.
                                    string bsAPIResult = bsAPISearch.GetMaster_BR(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                    if (!bsAPIResult.Contains("faultError"))
                                    {
                                        CommonFilter comFilter = new CommonFilter();
                                        comFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                    }
                                }
                                if (apiTypeStr == "CB")
                                {
                                    journeyType = "O";
                                    if (searchStr.Contains("retDate"))
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }
                                    CabinetAPI_MasterXmlFunction cbAPISearch = new CabinetAPI_MasterXmlFunction();
                                    string cbAPIResult = cbAPISearch.GetMaster_CB(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                    if (!cbAPIResult.Contains("faultError"))
                                    {
                                        CommonFilter comFilter = new CommonFilter();
                                        comFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                    }
                                }

                                if (apiTypeStr == "MY")
                                {
                                    journeyType = "O";
                                    if (searchStr.Contains("retDate"))
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }
                                    Mystifly_MasterXmlFunction my_MasterXmlFunction = new Mystifly_MasterXmlFunction();
                                    string myfResult = my_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                    if (!myfResult.Contains("faultError"))
                                    {
                                        CommonFilter comFilter = new CommonFilter();
                                        comFilter.GetCommonFilter(DepartCode, ArrivalCode, DepartDate, ReturnDate, CabinCode, AdtCount, ChdCount, Infcount, apiTypeStr, xmlPath, userHit, accountNo);
                                    }
                                }

                                #region cacheairlines
                                // Cached airline lookup: the list found for this route, date and
                                // cabin is stored in the session as a Hashtable keyed 0..n-1. It
                                // stays there for later requests in the same session, and
                                // ConcatXmlString uses it as the signal to fetch airline fares.
                                try
                                {
                                    CheckOffline_OnlineFare offlineFare = new CheckOffline_OnlineFare();
                                    List<string> airlineList = null;
                                    // Any exception here is only logged, so the search goes on
                                    // without the cached airline list.
                                    airlineList = offlineFare.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, CabinCode, accountNo);
                                    Hashtable hash = new Hashtable();
                                    if (!Object.Equals(airlineList, null))
                                    {
                                        for (int i = 0; i < airlineList.Count(); i++)
                                        {
                                            hash.Add(i, airlineList[i]);
                                        }
                                        HttpContext.Current.Session["airine"] = hash;
                                    }
                                }
                                catch (Exception e)
                                {
                                    exceptionHandler.WriteAPIError(e.StackTrace);
                                }
                                #endregion
                                // Merges all results and writes MasterAirDetails.xml; for the
                                // providers listed next, this file is then re-read and formatted
                                // instead of using the merged string.
                                ConcatXmlString();
                                if (apiTypeStr == "VB" || apiTypeStr == "BR" || apiTypeStr == "CB" || apiTypeStr=="MY")
                                {
                                    function.metaProvider.MetaFormatter MetaFormatter = new function.metaProvider.MetaFormatter();
                                    string OrderBy = "jc";
                                    // For "VB", "BR", "CB" and "MY" the response is replaced
                                    // entirely by the formatter output, ordered by the fixed key
                                    // "jc".
                                    flightBookingFinalRes = MetaFormatter.GetProviderFormatString(OrderBy, accountNo, userHit, CabinCode, journeyType, null);
                                }
                                // The wrapper is chosen by a case-sensitive "flight" substring
                                // test on the result; anything else, including an empty result, is
                                // wrapped as MasterDetails.
                                if (flightBookingFinalRes.Contains("flight"))
                                {
                                    flightBookingFinalRes = "<flights>" + flightBookingFinalRes + "</flights>";
                                }
                                else
                                {
                                    flightBookingFinalRes = "<MasterDetails>" + flightBookingFinalRes + "</MasterDetails>";
                                }
                            }
                            else
                            {
                                // The route list refused the route, or could not be read.
                                flightBookingFinalRes = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
                            }
                        }
                        else
                        {
                            flightBookingFinalRes = "<MasterDetails><faultError>Server error!! Departure Date Not Allowed</faultError></MasterDetails>";
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception in parsing, date checks, provider calls or merging ends here
                    // and is logged with its stack trace; the caller only sees a generic fault.
                    exceptionHandler.WriteApplicationError(e.StackTrace);
                    flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                }
            }
            else
            {
                // Returned as plain text, not XML, when ipCheck refuses the caller.
                flightBookingFinalRes = "Access Restricted";
            }
            return flightBookingFinalRes;
        }

        /// <summary>
        /// To create xml/useHit folder 
        /// </summary>
        /// <param name="accountNo" type="string">To get systemId</param>
        private string createUserHitFolder(string accountNo)
        {
            // Clears the field first so that it never keeps a value from an earlier call.
            userHit = "";
            // Day of year, hour, minute and millisecond are joined with no padding. Day 117 at
            // 09:05 and 42 ms gives "1179542". Different times can give the same digits, so only
            // the session ID prefix keeps two sessions apart.
            string userHitNo = (DateTime.Now.DayOfYear.ToString() + (DateTime.Now.Hour.ToString() + (DateTime.Now.Minute.ToString() + DateTime.Now.Millisecond.ToString()))).ToString();
            userHit = HttpContext.Current.Session.SessionID.ToString() + (userHitNo.ToString());
            // The folder path is the configured base path, then xmlfiles, the account number and
            // userHit, and providers write their files here.
            xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
            bool exists = System.IO.Directory.Exists(ConfigurationManager.AppSettings["path"].ToString() + xmlPath);
            // ** create folder if not exists 
            if (!exists)
            {
                // Directory.CreateDirectory does nothing when the folder already exists.
                System.IO.Directory.CreateDirectory(xmlPath);
            }
            return xmlPath;
        }

        /// <summary>
        /// Access check for the caller; every request is currently allowed.
        /// </summary>
        /// <returns>bool</returns>
        protected bool ipCheck()
        {
            bool valid = true;
            return valid;
        }
        /// <summary>
        /// This function is to check if the destination and source code are in Excel Routelist and fetch the mapped GDS.
        /// </summary>
        /// <returns>bool</returns>
        private bool checkRouteList()
        {
            // Excel-based route check. Like checkRouteListXml, it returns true when no route data
            // is found, matches a route first by airport codes and then by country, and sets
            // apiTypeStr from the GDS column.
            bool valid = false;
            DataTable dtExcel = new DataTable();
            try
            {
                string excelPath = string.Empty; ;
                excelPath = "~/excelRouteList/" + accountNo.ToString();
                string excelHDR = string.Empty;
                excelHDR = "No";
                DirectoryInfo dircheck = new DirectoryInfo(HttpContext.Current.Server.MapPath(excelPath));
                if (dircheck.Exists)
                {
                    FileInfo[] fileList = dircheck.GetFiles();
                    if (fileList.Length > 0)
                    {
                        // Only the first file in the account folder is opened, through the ACE OLE
                        // DB provider; HDR=No means the sheet's first row is not treated as column
                        // names.
                        string connStr = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + HttpContext.Current.Server.MapPath(excelPath + "/" + fileList[0].Name) + ";Extended Properties=\"Excel 12.0;HDR=" + excelHDR + ";IMEX=0\"";
                        OleDbConnection excelConn = new OleDbConnection(connStr);
                        excelConn.Open();
                        DataTable dtExcelSchema = excelConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
                        // Reads the first sheet in the schema list; a name ending in "_" is
                        // skipped and leaves dtExcel empty, which is treated as "no list", so the
                        // result is true.
                        DataRow excelRow = dtExcelSchema.Rows[0];
                        string excelSheetName = excelRow["TABLE_NAME"].ToString();
                        if (!(excelSheetName.EndsWith("_")))
                        {
                            string strSql = @"SELECT  * FROM [" + (excelSheetName) + "]";
                            OleDbDataAdapter excelAdapter = new OleDbDataAdapter(strSql, excelConn);
                            dtExcel.Locale = CultureInfo.CurrentCulture;
                            excelAdapter.Fill(dtExcel);
                        }
                        excelConn.Close();
                        if (dtExcel != null && dtExcel.Rows.Count > 0)
                        {
                            // Exact match on airport codes, case-insensitive.
                            var Route = dtExcel.AsEnumerable()
                  .Where(dt => dt.Field<string>("Origin").ToUpper() == DepartCode.ToUpper()
                      && dt.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper());
                            if (Route.Any())
                            {
                                valid = true;
                                try
                                {
                                    // A missing or null GDS value throws and falls back to "1P".
                                    apiTypeStr = Route.FirstOrDefault().Field<string>("GDS").ToUpper();
                                }
                                catch
                                {
                                    apiTypeStr = "1P";
                                }
                            }
                            else
                            {
                                // Second pass: each side may match either its country code or its
                                // airport code, so a row "IN" to "DEL" matches a search from any
                                // Indian airport to DEL.
                                string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                                string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);
                                var RouteCountry = dtExcel.AsEnumerable()
                   .Where(dt => (dt.Field<string>("Origin").ToUpper() == CountryCodeDep.ToUpper()
                   || dt.Field<string>("Origin").ToUpper() == DepartCode.ToUpper())
                       && (dt.Field<string>("Destination").ToUpper() == CountryCodeArr.ToUpper()
                       || dt.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper()));
                                if (RouteCountry.Any())
                                {
                                    valid = true;
                                    try
                                    {
                                        apiTypeStr = RouteCountry.FirstOrDefault().Field<string>("GDS").ToUpper();
                                    }
                                    catch
                                    {
                                        apiTypeStr = "1P";
                                    }
                                }
                                else
                                {
                                    valid = false;
                                }
                            }

                        }
                        else
                            valid = true;
                    }
                    else
                    {
                        // An empty folder, a missing folder or an empty sheet all let every route
                        // through and keep apiTypeStr unchanged.
                        valid = true;
                    }
                }
                else
                {
                    valid = true;
                }
            }
            catch (Exception e)
            {
                exceptionHandler.WriteApplicationError(e.StackTrace);
                // A read failure refuses the route instead of allowing it.
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// This function is to check if the destination and source code are in Xml Routelist and fetch the mapped GDS
        /// </summary>
        /// <returns>bool</returns>
        private bool checkRouteListXml()
        {
            bool valid = false;
            // Per-account route list; the file must be under the account folder with this exact
            // name.
            string excelPath = "~/excelRouteList/" + accountNo.ToString() + "/RouteList.xml";
            XDocument xdHolidays;
            try
            {
                xdHolidays = new XDocument();
                // The reader detects the encoding from a byte order mark, so UTF-16 or UTF-8 files
                // with a BOM load correctly.
                using (StreamReader reader = new StreamReader(System.Web.HttpContext.Current.Server.MapPath(excelPath), true)) //****** true for DetectEncoding
                {
                    xdHolidays = XDocument.Load(reader);
                }
                // A missing Records root or a root with no children counts as "no restrictions":
                // the route is accepted and apiTypeStr stays "1P".
                if (xdHolidays.Element("Records") != null && xdHolidays.Element("Records").HasElements)
                {
                    // Each Record needs Origin and Destination elements; a Record without one
                    // throws inside the query, and the outer catch turns that into a refused
                    // route.
                    var Route = xdHolidays.Descendants("Record")
                  .Where(xItinerary => xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()
                      && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper());
                    if (Route.Any())
                    {
                        valid = true;
                        try
                        {
                            // FirstOrDefault takes the first matching Record in document order, so
                            // when several rows match, the one listed earlier wins the provider
                            // choice.
                            apiTypeStr = Route.FirstOrDefault().Element("GDS").Value.ToUpper();
                        }
                        catch
                        {
                            apiTypeStr = "1P";
                        }
                    }
                    else
                    {
                        // Second pass when no exact airport pair exists: each end may match its
                        // country code from MarkupHelper or its airport code, e.g. a Record "GB"
                        // to "BOM" matches LHR to BOM when LHR maps to GB.
                        string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                        string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);
                        var RouteCountry = xdHolidays.Descendants("Record")
                   .Where(xItinerary => (xItinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper()
                   || xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper())
                       && (xItinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper()
                       || xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper()));
                        if (RouteCountry.Any())
                        {
                            valid = true;
                            try
                            {
                                // A missing GDS element makes the null-conditional chain give
                                // null, so the default "1P" is used.
                                apiTypeStr = RouteCountry.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
                            }
                            catch
                            {
                                apiTypeStr = "1P";
                            }
                        }
                        else
                        {
                            // The route list has entries but none covers this pair, so the search
                            // is refused with "Route not exists!!".
                            valid = false;
                        }

                    }
                }
                else
                {
                    valid = true;
                }
            }
            catch (Exception e)
            {
                exceptionHandler.WriteApplicationError(e.StackTrace);
                // A missing or malformed RouteList.xml lands here and refuses the route.
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// This funciton is to combine the two API xml response into one xml having  results all from both the xml
        /// </summary>        
        private void ConcatXmlString()
        {
            // Up to three responses are merged by wrapping each in a FlightResult root and taking
            // a Union with MyComparer. The first sequence keeps its order and its elements win,
            // and later elements are added only when no earlier one has the same name and text.
            if (!String.IsNullOrEmpty(flightBookingRes) && !String.IsNullOrEmpty(flightBookingRes2) && !String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                String xmlSabresString = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                String xmlLowfareString = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                String xmlLowfareString2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xmlDocument = XDocument.Parse(xmlLowfareString);
                XDocument xmlDocument2 = XDocument.Parse(xmlSabresString);
                XDocument xmlDocument3 = XDocument.Parse(xmlLowfareString2);
                StringBuilder str = new StringBuilder();
                // Order is the third response, then flightBookingRes, then flightBookingRes2, so
                // on duplicates the third response's elements are kept.
                foreach (XElement element in xmlDocument2.Root.Elements().Union(xmlDocument.Root.Elements(), new MyComparer()).Union(xmlDocument3.Root.Elements(), new MyComparer()))
                {
                    str.Append(element);
                }
                flightBookingFinalRes = str.ToString();
            }
            else if (!String.IsNullOrEmpty(flightBookingRes) && !String.IsNullOrEmpty(flightBookingRes2) && String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                String xmlLowfareString = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                String xmlLowfareString2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xmlDocument = XDocument.Parse(xmlLowfareString);
                XDocument xmlDocument3 = XDocument.Parse(xmlLowfareString2);
                StringBuilder str = new StringBuilder();
                foreach (XElement element in xmlDocument3.Root.Elements().Union(xmlDocument.Root.Elements(), new MyComparer()))
                {
                    str.Append(element);
                }
                flightBookingFinalRes = str.ToString();
            }
            else if (!String.IsNullOrEmpty(flightBookingRes) && String.IsNullOrEmpty(flightBookingRes2) && !String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                String xmlSabresString = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                String xmlLowfareString = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                XDocument xmlDocument = XDocument.Parse(xmlLowfareString);
                XDocument xmlDocument2 = XDocument.Parse(xmlSabresString);
                StringBuilder str = new StringBuilder();
                foreach (XElement element in xmlDocument2.Root.Elements().Union(xmlDocument.Root.Elements(), new MyComparer()))
                {
                    str.Append(element);
                }
                flightBookingFinalRes = str.ToString();
            }
            else if (String.IsNullOrEmpty(flightBookingRes) && !String.IsNullOrEmpty(flightBookingRes2) && !String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                String xmlSabresString = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                String xmlLowfareString2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xmlDocument2 = XDocument.Parse(xmlSabresString);
                XDocument xmlDocument3 = XDocument.Parse(xmlLowfareString2);
                StringBuilder str = new StringBuilder();
                foreach (XElement element in xmlDocument2.Root.Elements().Union(xmlDocument3.Root.Elements(), new MyComparer()))
                {
                    str.Append(element);
                }
                flightBookingFinalRes = str.ToString();
            }
            else if (!String.IsNullOrEmpty(flightBookingRes) && String.IsNullOrEmpty(flightBookingRes2))
            {
                flightBookingFinalRes = flightBookingRes;
            }
            else if (String.IsNullOrEmpty(flightBookingRes) && !String.IsNullOrEmpty(flightBookingRes2) && String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                flightBookingFinalRes = flightBookingRes2;
            }
            else if (String.IsNullOrEmpty(flightBookingRes) && String.IsNullOrEmpty(flightBookingRes2) && !String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                flightBookingFinalRes = sabreFlightBookingRes;
            }
            else if (!String.IsNullOrEmpty(pcFlightBookingRes))
            {
                flightBookingFinalRes = pcFlightBookingRes;
            }

            // The session entry set in GetSearchAirFareResponse triggers an extra airline fare
            // fetch, which is appended after the merged results.
            if (!Object.Equals(HttpContext.Current.Session["airine"], null))
            {
                Hashtable hash = new Hashtable();
                hash = HttpContext.Current.Session["airine"] as Hashtable;
                HttpContext.Current.Session["airine"] = hash;

                string CabinType = "";
                // Maps the search cabin code to a one-letter cabin for GetAirlineResponse; any
                // other code passes an empty string.
                if (CabinCode == "BIZ")
                {
                    CabinType = "J";
                }
                else if (CabinCode == "ECO")
                {
                    CabinType = "Y";
                }
                else if (CabinCode == "FST")
                {
                    CabinType = "F";
                }
                else if (CabinCode == "FLX")
                {
                    CabinType = "P";
                }

                StringBuilder strFareConcat = new StringBuilder();
                strFareConcat.Append(flightBookingFinalRes);
                string returnDate = "";
                // The return date is re-parsed from the query, so it is only read when the trip is
                // a return.
                if (journeyType == "R")
                    returnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                // The counts are parsed from the stored strings, so an empty child or infant value
                // throws here and aborts the whole search.
                string GTAString = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, returnDate, CabinType, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), marketingMedia, journeyType, xmlPath, accountNo, userHit);
                String xmlResultString = "<FlightResult>" + GTAString + "</FlightResult>";
                XDocument xmlDocument = XDocument.Parse(xmlResultString);
                foreach (XElement element in xmlDocument.Root.Elements())
                {
                    strFareConcat.Append(element);
                }
                flightBookingFinalRes = strFareConcat.ToString();
                // PaxInfo.xml is written only when no TP master file exists yet, with zero child
                // and infant counts written as empty elements. With 2 adults, 0 children and 1
                // infant it holds AdtCount 2, an empty ChdCount and InfCount 1.
                if (!File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                {
                    XmlTextWriter xmltxtWriter = new XmlTextWriter(xmlPath + "/PaxInfo.xml", null);
                    xmltxtWriter.Formatting = Formatting.Indented;
                    xmltxtWriter.WriteStartDocument();
                    xmltxtWriter.WriteStartElement("PaxInfo");
                    xmltxtWriter.WriteStartElement("AdtCount");
                    xmltxtWriter.WriteString(hashSearchDetails["adults"].ToString());
                    xmltxtWriter.WriteEndElement();
                    xmltxtWriter.WriteStartElement("ChdCount");
                    xmltxtWriter.WriteString(ChdCount == "0" ? "" : ChdCount);
                    xmltxtWriter.WriteEndElement();
                    xmltxtWriter.WriteStartElement("InfCount");
                    xmltxtWriter.WriteString(Infcount == "0" ? "" : Infcount);
                    xmltxtWriter.WriteEndElement();
                    xmltxtWriter.WriteEndElement();
                    xmltxtWriter.WriteEndDocument();
                    xmltxtWriter.Close();
                }
            }
            #region specials
            try
            {
                // Special fares are added only for one-way trips, and any failure there is logged
                // without touching the merged result.
                if (journeyType == "O")
                {
                    GetSpecialJourneyFare objSpecial = new GetSpecialJourneyFare();
                    string GTASpecialRes = objSpecial.GetSpecialJourneyFareDetail(DepartCode, ArrivalCode, DepartDate, CabinCode, AdtCount, ChdCount, Infcount, marketingMedia, journeyType, xmlPath, accountNo, userHit);
                    if (!String.IsNullOrEmpty(GTASpecialRes))
                    {
                        StringBuilder strFareConcatSpecial = new StringBuilder();
                        strFareConcatSpecial.Append(flightBookingFinalRes);

                        // Wrapping in a FlightResult root lets a response with several top-level
                        // elements parse, and the elements are appended without the wrapper.
                        String xmlResultStringSpecial = "<FlightResult>" + GTASpecialRes + "</FlightResult>";
                        XDocument xmlDocumentSpecial = XDocument.Parse(xmlResultStringSpecial);
                        foreach (XElement element in xmlDocumentSpecial.Root.Elements())
                        {
                            strFareConcatSpecial.Append(element);
                        }
                        flightBookingFinalRes = strFareConcatSpecial.ToString();

                    }
                }
            }
            catch (Exception e)
            {
                exceptionHandler.WriteApplicationError(e.StackTrace);
            }
            #endregion
            string flightStringTest;
            // The master file is rebuilt from each provider file in the folder.
            // FirstChild.NextSibling skips the XML declaration, so each file is expected to start
            // with one, and the root's inner XML is then joined.
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                XmlDocument xmlDocAppSearchRes = new XmlDocument();
                xmlDocAppSearchRes.Load(xmlPath + "/MasterAirDetails_TP.xml");
                flightStringTest = xmlDocAppSearchRes.FirstChild.NextSibling.InnerXml;
            }
            else
                flightStringTest = "";
            #region offline online filter
            if (File.Exists(xmlPath + "/MasterAirDetails_DB_OFF.xml"))
            {
                XmlDocument xmlDocAppSearchRes = new XmlDocument();
                xmlDocAppSearchRes.Load(xmlPath + "/MasterAirDetails_DB_OFF.xml");                
                flightStringTest += xmlDocAppSearchRes.FirstChild.NextSibling.InnerXml;                
            }
            #endregion
            // The TP file is deleted only after its contents have been read into flightStringTest,
            // because the same file name is written again below with the merged contents.
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                File.Delete(xmlPath + "/MasterAirDetails_TP.xml");
            if (File.Exists(xmlPath + "/MasterAirDetails_SB.xml"))
            {
                XmlDocument xmlDocAppSearchRes = new XmlDocument();
                xmlDocAppSearchRes.Load(xmlPath + "/MasterAirDetails_SB.xml");                
                flightStringTest += xmlDocAppSearchRes.FirstChild.NextSibling.InnerXml;                
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_TPZ.xml"))
            {
                XmlDocument xmlDocAppSearchRes = new XmlDocument();
                xmlDocAppSearchRes.Load(xmlPath + "/MasterAirDetails_TPZ.xml");
                flightStringTest += xmlDocAppSearchRes.FirstChild.NextSibling.InnerXml;
            }           
            if (File.Exists(xmlPath + "/MasterAirDetails_VB.xml"))
            {
                XmlDocument xmlDocAppSearchRes = new XmlDocument();
                xmlDocAppSearchRes.Load(xmlPath + "/MasterAirDetails_VB.xml");
                flightStringTest += xmlDocAppSearchRes.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_BR.xml"))
            {
                XmlDocument xmlDocAppSearchRes = new XmlDocument();
                xmlDocAppSearchRes.Load(xmlPath + "/MasterAirDetails_BR.xml");
                flightStringTest += xmlDocAppSearchRes.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_CB.xml"))
            {
                XmlDocument xmlDocAppSearchRes = new XmlDocument();
                xmlDocAppSearchRes.Load(xmlPath + "/MasterAirDetails_CB.xml");
                flightStringTest += xmlDocAppSearchRes.FirstChild.NextSibling.InnerXml;
            }

            if (File.Exists(xmlPath + "/MasterAirDetails_MY.xml"))
            {
                XmlDocument xmlDocAppSearchRes = new XmlDocument();
                xmlDocAppSearchRes.Load(xmlPath + "/MasterAirDetails_MY.xml");
                flightStringTest += xmlDocAppSearchRes.FirstChild.NextSibling.InnerXml;
            }

            XmlDocument xmlDocAppSearchResFull = new XmlDocument();
            // Wrapping all joined fragments in one MasterAirDetails root makes the result a valid
            // document even when no provider file existed; it then has an empty root.
            xmlDocAppSearchResFull.LoadXml("<MasterAirDetails>" + flightStringTest + "</MasterAirDetails>");
            // The merged document is saved under both names, so later readers of either file see
            // the same data.
            xmlDocAppSearchResFull.Save(xmlPath + "/MasterAirDetails_TP.xml");
            xmlDocAppSearchResFull.Save(xmlPath + "/MasterAirDetails.xml");

        }

        /// <summary>
        /// Appends every ItineraryDetails node from the TP_OFF file into the root of the TP file,
        /// so both sets end up in one master file. When the TP_OFF file is missing, the responses
        /// are cleared: flightBookingRes only if the TP file is missing too, flightBookingRes2 in
        /// every such case.
        /// </summary>
        private void MergeTpMasterXml(string xmlPath)
        {
            try
            {
                string filePathTP = xmlPath + "/MasterAirDetails_TP.xml";
                string filePath_OFF = xmlPath + "/MasterAirDetails_TP_OFF.xml";
                if (File.Exists(filePathTP) && File.Exists(filePath_OFF))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(filePathTP);
                    XmlDocument SuppllierXml = new XmlDocument();
                    SuppllierXml.Load(filePath_OFF);
                    XmlNode root = SuppllierXml.SelectSingleNode("/MasterDetails");                    
                    foreach (XmlNode node in root.SelectNodes("/MasterDetails/ItineraryDetails"))
                    {
                        xmlDoc.DocumentElement.AppendChild(
                           xmlDoc.ImportNode(node, true));
                    }
                    xmlDoc.Save(filePathTP);
                }
                else
                {
                    if (!File.Exists(filePathTP))
                        flightBookingRes = null;
                    flightBookingRes2 = null;
                }
            }
            catch (Exception e)
            {
                // Exceptions are only logged with message and stack trace, so a merge failure
                // leaves both files as they were.
                exceptionHandler.WriteApplicationError(e.Message + "==================" + e.StackTrace);
            }
        }

        /// <summary>
        /// Records the search as an external click with mode 'I'. When caching is enabled, it asks
        /// the cache table for an earlier userHit with the same search and copies that search's XML
        /// files into the new userHit folder. This lets providers reuse the results, so it must run
        /// after the folder exists and before the provider calls.
        /// </summary>
        public void userhitinsert(string searchStr, string userHit)
        {
            try
            {
                zenvoTo.meta_ExternalClick.ExternalClick userExClick = new ExternalClick();
                zenvoTo.meta_ExternalClick.ExternalClickHelper exClickHelp = new ExternalClickHelper();
                // Parses the query a second time into its own table, with the same "&amp;"
                // handling and the same need for an '=' in every segment.
                if (searchStr.Contains("&amp;")) searchStr = searchStr.Replace("&amp;", "&");
                string[] searchDetail = searchStr.Split('&');
                if (searchDetail.Length > 0)
                {
                    for (int i = 0; i < searchDetail.Length; i++)
                    {
                        string[] key_value = searchDetail[i].Split('=');
                        hashExternalDetails.Add(key_value[0], key_value[1]);
                    }
                    userExClick.Origin = hashExternalDetails["origin"].ToString();
                    userExClick.Destination = hashExternalDetails["destination"].ToString();
                    userExClick.DepartDate = DateTime.Parse(hashExternalDetails["depDate"].ToString());

                    userExClick.Adt = int.Parse(hashExternalDetails["adults"].ToString());
                    // As in the main method, optional keys are detected by substring on the raw
                    // query, and missing children or infants become 0.
                    if (searchStr.Contains("children"))
                        userExClick.Chd = int.Parse(hashExternalDetails["children"].ToString());
                    else
                        userExClick.Chd = 0;
                    if (searchStr.Contains("Infants"))
                        userExClick.Inf = int.Parse(hashExternalDetails["Infants"].ToString());
                    else
                        userExClick.Inf = 0;
                    userExClick.Class = hashExternalDetails["Class"].ToString().ToUpper();
                    if (searchStr.Contains("retDate"))
                    {
                        userExClick.ReturnDate = DateTime.Parse(hashExternalDetails["retDate"].ToString());
                        userExClick.jType = "R";
                    }
                    else
                    {
                        userExClick.jType = "O";
                    }
                    userExClick.websiteId = ConfigurationManager.AppSettings["faresAccountNo"].ToString();
                    userExClick.User_IPadress = GetIP();
                    userExClick.userhit = userHit;
                    userExClick.mode = 'I';
                    exClickHelp.ExternalClick_InsertDeleteSelect(userExClick);
                    // The isCacheFare setting must exist; the comparison is case-sensitive, so
                    // only the exact text "true" turns cache reuse on.
                    if (ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        DataTable dt = exClickHelp.CacheGDS_InsertSelect(userExClick);
                        if (!Object.Equals(dt, null) && dt.Rows.Count > 0)
                        {
                            // The first row's userHit names the earlier search folder whose files
                            // are copied.
                            string MastSrchId = dt.Rows[0]["userHit"].ToString();
                            CommonFunction.CopyXmlToNewUserHit(MastSrchId, userExClick.websiteId, userHit);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the client address of the current request, or an empty string when there is no
        /// request to read.
        /// </summary>
        private string GetIP()
        {
            string ip = "";
            try
            {
                ip = System.Convert.ToString(HttpContext.Current.Request.UserHostAddress);
            }
            catch (Exception ex)
            {
                ip = "";
            }
            return ip;
        }

        /// <summary>
        /// Looks up the permitted country list for the destination under the account number from
        /// faresAccountNo.
        /// </summary>
        protected bool countryCheck(string destinationCity)
        {
            bool valid = true;
            string accountNo = ConfigurationManager.AppSettings["faresAccountNo"].ToString();
            DataTable dt = MarkupHelper.getPermittedCountry(destinationCity, accountNo);
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    valid = true;
                }
            }


            return valid;
        }


        /// <summary>
        /// Compares XML elements for the Union calls in ConcatXmlString. Equality is by text
        /// content only, while the hash is by element name. Elements with the same name and text
        /// collapse to the first one, and elements whose names hash differently are kept apart even
        /// when their text is the same.
        /// </summary>
        class MyComparer : IEqualityComparer<XElement>
        {

            public bool Equals(XElement x, XElement y)
            {
                // XElement.Value joins all descendant text, so two itineraries whose text matches
                // but whose attributes differ are treated as duplicates.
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
                // Hashing on the name means every element with the same name falls in one hash
                // bucket, and Equals then compares their text.
                return obj.Name.GetHashCode();
            }
        }

    }
}
