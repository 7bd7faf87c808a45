/*
 * Answers a flight fare search passed as an ampersand-separated query string and returns the
 * result as XML text. GetSearchAirFareResponse parses the parameters into instance fields and
 * refuses departures within two days. It then checks the route against a per-account
 * RouteList.xml, which also sets apiTypeStr, and calls the provider builder that code selects.
 * Provider output lands in string fields and in XML files under a per-request folder;
 * ConcatXmlString merges the strings, appends one-way special fares and rebuilds
 * MasterAirDetails.xml from whichever provider files exist. Steps share state through fields, so
 * the order folder, search, ConcatXmlString matters; userhitinsert separately parses the same
 * query format to record a click.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.ServiceModel.Activation;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using System.Data.OleDb;
using System.Text;
using zenvoTo.meta_ExternalClick;
using zenvoTo.function.metaProvider;
using System.Configuration;

namespace zenvoTo
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class dCheck : IdCheck
    {
        /// <summary>
        /// Errors below are logged through this handler and turned into a faultError reply instead
        /// of being rethrown.
        /// </summary>
        private ExceptionHandler exceptionHandler = new ExceptionHandler();
        /// <summary>
        /// Result fragments read by ConcatXmlString; a null or empty value counts there as no
        /// result from that source.
        /// </summary>
        string flightBookingRes = "";
        string offlineFlightBookingRes = "";
        string sabreFlightBookingRes = "";
        string flightBookingFinalRes = "";
        string flightBookingRes2 = "";
        string flightBookingResStr = "";
        string ReturnDate = "";
        /// <summary>
        /// Passed unchanged to every provider and special-fare call.
        /// </summary>
        string marketingMedia = "DC";
        /// <summary>
        /// userHit and xmlPath are set by createUserHitFolder and must be set before any provider
        /// call, which writes into that folder.
        /// </summary>
        string accountNo, journeyType, DepartCode, ArrivalCode, DepartDate, AdtCount, ChdCount, Infcount, CabinCode, cabinClass, xmlPath, userHit;
        /// <summary>
        /// Query parameter name to value; keys are case-sensitive, so "Infants" and "infants" are
        /// different keys.
        /// </summary>
        Hashtable hashSearchDetails = new Hashtable();
        Hashtable hashExternalDetails = new Hashtable();
        TP_MasterXmlFunction tp_MasterXmlFunction = new TP_MasterXmlFunction();
        ArrayList apiArrayList = new ArrayList();
        private MarkupHelper MarkupHelper = new MarkupHelper();
        /// <summary>
        /// Provider code used when the route list gives none; checkRouteListXml may overwrite it
        /// with the uppercased GDS value of the matching record.
        /// </summary>
        private string apiTypeStr = "1P";

        public string GetSearchAirFareResponse(String searchStr)
        {


            if (ipCheck())
            {
                try
                {
                    // The account number selects both the route list folder and the per-request
                    // output folder; if the setting is missing, ToString throws and the catch
                    // returns the Server error fault.
                    accountNo = System.Configuration.ConfigurationManager.AppSettings["dCheckAccountNo"].ToString();
                    
                    // Decodes an HTML-encoded separator so "a=1&amp;b=2" splits the same way as
                    // "a=1&b=2".
                    if (searchStr.Contains("&amp;")) searchStr = searchStr.Replace("&amp;", "&");
                    string[] lst = searchStr.Split('&');

                    if (lst.Length > 0)
                    {
                        for (int lstCnt = 0; lstCnt < lst.Length; lstCnt++)
                        {
                            string[] lstd = lst[lstCnt].Split('=');
                            // Each pair needs an '=', or lstd[1] throws; for "a=b=c" only "b" is
                            // stored. Hashtable.Add throws on a key already present, and
                            // hashSearchDetails is never cleared, so a repeated key or a second
                            // call on this instance ends in the Server error fault.
                            hashSearchDetails.Add(lstd[0], lstd[1]);

                        }
                        // A missing origin or destination key gives null, and ToString then throws
                        // into the catch.
                        DepartCode = hashSearchDetails["origin"].ToString();
                        ArrivalCode = hashSearchDetails["destination"].ToString();

                        // Parsed with the current culture and normalised to yyyy-MM-dd, the form
                        // all provider calls receive.
                        DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("yyyy-MM-dd");

                        // depart calender 2 datys cut off//
                        if (DateTime.Parse(DepartDate) > DateTime.Now.AddDays(2))
                        {

                            // Reached only when midnight of the departure day is later than now
                            // plus two days: at noon on day D, a depDate of D+2 is refused and D+3
                            // passes.
                            AdtCount = hashSearchDetails["adults"].ToString();
                            // Presence is tested by substring on the whole query rather than by
                            // key; an absent count becomes "0" so the Int32.Parse calls below
                            // succeed.
                            if (searchStr.Contains("children"))
                                ChdCount = hashSearchDetails["children"].ToString(); else ChdCount = "0";
                            if (searchStr.Contains("Infants"))
                                Infcount = hashSearchDetails["Infants"].ToString(); else Infcount = "0";

                            // Cabin is uppercased so every provider sees one case.
                            CabinCode = hashSearchDetails["Class"].ToString().ToUpper();

                            // Must run before the provider branch because it sets apiTypeStr; a
                            // false result returns the Route not exists fault.
                            if (checkRouteListXml())
                            {
                                // Also sets the userHit field, which identifies this request to
                                // every later call.
                                xmlPath = createUserHitFolder(accountNo);

                                if (apiTypeStr == "1P")
                                {
                                    if (searchStr.Contains("retDate"))
                                    {

                                        // Round trip: the return date is normalised like the
                                        // departure date.
                                        journeyType = "R";

                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                        // The returned fragment is kept in flightBookingRes for
                                        // ConcatXmlString to merge.
                                        flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, Int32.Parse(AdtCount), Int32.Parse(ChdCount), Int32.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                        // A fresh instance replaces the one just used before
                                        // anything else touches it.
                                        tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                        flightBookingRes2 = null;
                                        if (!object.Equals(flightBookingRes2, null))
                                        {
                                            if (!flightBookingRes2.Contains("<faultError>"))
                                            {
                                                MergeTpMasterXml(xmlPath);
                                            }
                                            else
                                                flightBookingRes2 = null;
                                        }
                                        else
                                            flightBookingRes2 = null;
                                    }
                                    else
                                    {
                                        // One-way: ReturnDate keeps its current value, which is ""
                                        // on a new instance.
                                        journeyType = "O";
                                        flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, Int32.Parse(AdtCount), Int32.Parse(ChdCount), Int32.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                        tp_MasterXmlFunction = new TP_MasterXmlFunction();
                                        flightBookingRes2 = null;
                                        if (!object.Equals(flightBookingRes2, null))
                                        {
                                            if (!flightBookingRes2.Contains("<faultError>"))
                                            {
                                                MergeTpMasterXml(xmlPath);
                                            }
                                            else
                                                flightBookingRes2 = null;
                                        }
                                        else
                                            flightBookingRes2 = null;

                                    }
                                }
                                else if (apiTypeStr == "VB")
                                {
                                    // Starts as one-way and switches to round trip only when a
                                    // retDate is present.
                                    journeyType = "O";
                                    if (searchStr.Contains("retDate"))
                                    {
                                        journeyType = "R";
                                        ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                    }
                                    Vibe_MasterXmlFunction vb_masterXmlFunction = new Vibe_MasterXmlFunction();
                                    // Its return value is not kept; flightBookingRes stays as it
                                    // was for this branch.
                                    vb_masterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, Int32.Parse(AdtCount), Int32.Parse(ChdCount), Int32.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo);
                                   
                                    CommonFilter tc = new CommonFilter();
                                    // Receives the same route, passengers, provider code and
                                    // folder as the builder call above.
                                    tc.GetCommonFilter(DepartCode,ArrivalCode,DepartDate,ReturnDate,CabinCode,AdtCount,ChdCount,Infcount, apiTypeStr,xmlPath, userHit, accountNo);

                                    // getting offline airlines list from db //

                                    CheckOffline_OnlineFare ArlineFareCheck = new CheckOffline_OnlineFare();
                                    List<string> arlineList = null;
                                    // A null list leaves the session untouched.
                                    arlineList = ArlineFareCheck.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, CabinCode,accountNo);

                                    Hashtable lstairline = new Hashtable();
                                    if (!object.Equals(arlineList, null))
                                    {
                                        for(int i=0; i < arlineList.Count(); i++)
                                        {
                                            // Keys are list positions, so ["A","B"] becomes
                                            // {0:"A", 1:"B"}.
                                            lstairline.Add(i, arlineList[i]);
                                        }
                                        // Readers must use this session key exactly as spelled.
                                        HttpContext.Current.Session["airine"] = lstairline;
                                    }
                                }

                                // Runs for both provider branches and rewrites
                                // MasterAirDetails_TP.xml and MasterAirDetails.xml in xmlPath.
                                ConcatXmlString();

                                if (apiTypeStr == "VB")
                                {
                                    // final merge offline and online fares
                                    MetaFormatter metaf = new MetaFormatter();
                                    string providerCode = "jc";
                                    // For this provider the formatter output replaces whatever
                                    // ConcatXmlString placed in flightBookingFinalRes.
                                    flightBookingFinalRes = metaf.GetProviderFormatString(providerCode,accountNo, userHit,CabinCode, journeyType);
                                }

                                // The root is chosen by a case-sensitive substring test: any text
                                // containing "flight" gets a flights root, and an empty result
                                // becomes "<MasterDetails></MasterDetails>".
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
                                flightBookingFinalRes = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
                        }
                        else
                            flightBookingFinalRes = "<MasterDetails><faultError>Server error!! Departure Date Not Allowed</faultError></MasterDetails>";
                    }
                }

                catch (Exception e)
                {
                    // Only the stack trace is logged, not the exception message.
                    exceptionHandler.WriteApplicationError(e.StackTrace);
                    flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                }
            }
            else
                flightBookingFinalRes = "Access Restricted";
            // Holds the wrapped result, a faultError document, or "Access Restricted".
            return flightBookingFinalRes;

        }

        /// <summary>
        /// Builds a per-request folder name from the session id plus day of year, hour, minute and
        /// millisecond joined without padding (day 45, hour 9, minute 7, ms 30 gives "459730"). It
        /// stores userHit and xmlPath in fields as well as returning the path.
        /// </summary>
        private String createUserHitFolder(String accountNo)
        {

            userHit = "";
            string daytosecond;
            daytosecond = (System.DateTime.Now.DayOfYear.ToString() + System.DateTime.Now.Hour.ToString() + System.DateTime.Now.Minute.ToString() + System.DateTime.Now.Millisecond.ToString());
            userHit = HttpContext.Current.Session.SessionID.ToString() + daytosecond.ToString();
            // Resulting layout is <path setting>/xmlfiles/<account>/<userHit>.
            xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
            bool exists = System.IO.Directory.Exists((ConfigurationManager.AppSettings["path"].ToString() + xmlPath));
            if (!exists)
            {
                // CreateDirectory leaves an existing folder unchanged, so xmlPath exists after
                // this step either way.
                System.IO.Directory.CreateDirectory(xmlPath);
            }
            return xmlPath;
        }

        /// <summary>
        /// Returns true, so every call passes the access gate in GetSearchAirFareResponse.
        /// </summary>
        protected bool ipCheck()
        {
            bool check = true;
            return check;
        }

        /// <summary>
        /// Excel form of the route check: reads the first sheet of the first file in
        /// excelRouteList/&lt;account&gt; through the ACE OLE DB provider and applies the same
        /// exact-then-country-code matching as checkRouteListXml. A missing folder, an empty folder
        /// or an empty sheet allows the route; any exception refuses it.
        /// </summary>
        private bool checkRouteList()
        {
            bool Check = false;
            DataTable dt = new DataTable();
            
            try
            {
                string foldername = "";

                foldername = "~/excelRouteList/" + accountNo.ToString();
                bool HDR = false;

                string strHDR = !HDR ? "No" : "Yes";
                DirectoryInfo directory = new DirectoryInfo(HttpContext.Current.Server.MapPath(foldername));
                if (directory.Exists)
                {
                    FileInfo[] files = directory.GetFiles();
                    if (files.Length > 0)
                    {
                        string conStr = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + HttpContext.Current.Server.MapPath(foldername + "/" + files[0].Name) + ";Extended Properties=\"Excel 12.0;" + "HDR=" + strHDR + ";" + "IMEX=0\"";
                        OleDbConnection OleDbCon = new OleDbConnection(conStr);

                        OleDbCon.Open();

                        DataTable dt2 = OleDbCon.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
                        // Throws when the workbook has no table, which the catch turns into a
                        // refused route.
                        DataRow row = dt2.Rows[0];
                        string sheet = row["TABLE_NAME"].ToString();
                        // A sheet name ending in "_" is not queried, leaving dt empty, which then
                        // allows the route.
                        if (!sheet.EndsWith("_"))
                        {
                            string query = "SELECT  * FROM [" + sheet + "]";
                            OleDbDataAdapter daexcel = new OleDbDataAdapter(query, OleDbCon);
                            dt.Locale = CultureInfo.CurrentCulture;
                            daexcel.Fill(dt);

                        }
                        OleDbCon.Close();

                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // Exact airport match on both ends, ignoring case.
                            var routelist = from dt1 in dt.AsEnumerable()
                                            where dt1.Field<string>("Origin").ToUpper() == DepartCode.ToUpper() &&
                                            dt1.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper()
                                            select dt1;

                            if (routelist.Any())
                            {
                                Check = true;
                                try
                                {
                                    // Takes the GDS of the first matching row; a null cell makes
                                    // ToUpper throw and falls back to "1P".
                                    apiTypeStr = routelist.FirstOrDefault().Field<string>("GDS").ToUpper();
                                } catch
                                {
                                    apiTypeStr = "1P";
                                }
                            }
                            else
                            {
                                // Fallback lets a row name either the airport or its country code
                                // on each side.
                                string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                                string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                                var routelist2 = from dt1 in dt.AsEnumerable()
                                                where (dt1.Field<string>("Origin").ToUpper() == CountryCodeDep.ToUpper() || dt1.Field<string>("Origin").ToUpper() == DepartCode.ToUpper()) &&
                                                (dt1.Field<string>("Destination").ToUpper() == CountryCodeArr.ToUpper() || dt1.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper())
                                                select dt1;


                                if (routelist2.Any())
                                {
                                    Check = true;
                                    try
                                    {
                                        apiTypeStr = routelist2.FirstOrDefault().Field<string>("GDS").ToUpper();
                                    }
                                    catch
                                    {
                                        apiTypeStr = "1P";
                                    }
                                }
                                else
                                {
                                    Check = false;
                                }
                            }
                        }
                        else
                            Check = true;

                    }
                    else
                    {
                        Check = true;
                    }
                }
                else
                {
                    Check = true;
                }
            }
            catch (Exception e)
            {
                exceptionHandler.WriteApplicationError(e.StackTrace);
                Check = false;
            }

            return Check;
        }

        /// <summary>
        /// Checks DepartCode and ArrivalCode against Record elements under a Records root in the
        /// account's RouteList.xml and sets apiTypeStr from the matching record's GDS. A missing
        /// file or any read or match error refuses the route; a file whose root is not Records or
        /// has no children allows every route.
        /// </summary>
        private bool checkRouteListXml()
        {
            
            bool Check = false;
            string strPath = "~/excelRouteList/" + accountNo.ToString() + "/RouteList.xml";
            try
            {
                XDocument doc = new XDocument();
                // The true argument lets the reader pick the encoding from a byte-order mark.
                using (StreamReader sr = new StreamReader(HttpContext.Current.Server.MapPath(strPath), true))
                {
                    doc = XDocument.Load(sr);
                }
                
                // A root with another name, or an empty Records element, means no restriction.
                if (doc.Element("Records") != null && doc.Element("Records").HasElements)
                {
                    // A Record missing Origin or Destination makes Value throw, which reaches the
                    // outer catch and refuses the route.
                    var routelist = (from xItinerary in doc.Descendants("Record")
                                     where xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()
                                     && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper()
                                     select xItinerary);
                    if (routelist.Any())
                    {
                        Check = true;
                        try
                        {
                            // A matching record without a GDS element throws here and falls back
                            // to "1P".
                            apiTypeStr = routelist.FirstOrDefault().Element("GDS").Value.ToUpper();
                        }
                        catch
                        {
                            apiTypeStr = "1P";
                        }
                    }
                    else
                    {
                        // If GetCountryCode returns null, the ToUpper calls below throw and the
                        // route is refused.
                        string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                        string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                        // Each end may match either the airport or its country code, so a record
                        // with the departure country as Origin and the exact arrival airport as
                        // Destination matches.
                        var routelist2 = from xItinerary in doc.Descendants("Record")
                                         where (xItinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper() || xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()) &&
                                         (xItinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper() || xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper())
                                         select xItinerary;

                        if (routelist2.Any())
                        {
                            Check = true;
                            try
                            {
                                // The null-conditional chain gives "1P" when no GDS element exists
                                // instead of throwing.
                                apiTypeStr = routelist2?.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
                            }
                            catch
                            {
                                apiTypeStr = "1P";
                            }
                        }
                        else
                        {
                            Check = false;
                        }
                    }
                }
                else
                {
                    Check = true;
                }
            }
            catch (Exception e)
            {
                exceptionHandler.WriteApplicationError(e.StackTrace);
                Check = false;
            }

            return Check;
        }

        /// <summary>
        /// Merges whichever of the three result strings are non-empty into flightBookingFinalRes;
        /// when all three are empty, the field keeps its previous value. For one-way trips it then
        /// appends special fares and rebuilds the master XML files from every per-provider file
        /// found in xmlPath. File errors in that last part are not caught here and reach
        /// GetSearchAirFareResponse's catch.
        /// </summary>
        private void ConcatXmlString()
        {
            string fareListString;

            if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // Each fragment is wrapped in a FlightResult root so that text with several
                // top-level elements parses as one document.
                String xml2 = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                String xml = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                String xml3 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                var xmlDoc11 = XDocument.Parse(xml);


                var xmlDoc2 = XDocument.Parse(xml2);
                var xmlDoc3 = XDocument.Parse(xml3);
                StringBuilder sb = new StringBuilder();
                // Union keeps first occurrences in sequence order, here the sabre, primary and
                // second results, and drops elements MyComparer treats as equal, including repeats
                // within one source.
                foreach (var element in xmlDoc2.Root.Elements().Union(xmlDoc11.Root.Elements(), new MyComparer()).Union(xmlDoc3.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }
                flightBookingFinalRes = sb.ToString();
            }

            else if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                String xml = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                String xml3 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                var xmlDoc11 = XDocument.Parse(xml);


                var xmlDoc3 = XDocument.Parse(xml3);
                StringBuilder sb = new StringBuilder();
                foreach (var element in xmlDoc3.Root.Elements().Union(xmlDoc11.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                String xml2 = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                String xml = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                var xmlDoc11 = XDocument.Parse(xml);


                var xmlDoc2 = XDocument.Parse(xml2);
                StringBuilder sb = new StringBuilder();
                foreach (var element in xmlDoc2.Root.Elements().Union(xmlDoc11.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                String xml2 = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                String xml3 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";


                var xmlDoc2 = XDocument.Parse(xml2);
                var xmlDoc3 = XDocument.Parse(xml3);
                StringBuilder sb = new StringBuilder();
                foreach (var element in xmlDoc2.Root.Elements().Union(xmlDoc3.Root.Elements(), new MyComparer()))
                {
                    sb.Append(element);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // With one non-empty source, its text is used unchanged and no duplicates are
                // removed.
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
            try
            {
                // Special fares are requested only for one-way searches.
                if (journeyType == "O")
                {
                    GetSpecialJourneyFare specialFare = new GetSpecialJourneyFare();
                    string flightBookingSplRes = specialFare.GetSpecialJourneyFareDetail(DepartCode, ArrivalCode, DepartDate, CabinCode, AdtCount, ChdCount, Infcount, marketingMedia, journeyType, xmlPath, accountNo, userHit);
                    if (!string.IsNullOrEmpty(flightBookingSplRes))
                    {
                        StringBuilder sbSplFare = new StringBuilder();
                        sbSplFare.Append(flightBookingFinalRes);
                        string xmlSpl = "<FlightResult>" + flightBookingSplRes + "</FlightResult>";
                        var xmlSpDoc = XDocument.Parse(xmlSpl);

                        // Special-fare elements are appended after the merged result without
                        // duplicate removal.
                        foreach (var element in xmlSpDoc.Root.Elements())
                        {
                            sbSplFare.Append(element);
                        }

                        flightBookingFinalRes = sbSplFare.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                exceptionHandler.WriteApplicationError(e.StackTrace);
            }



            // Rebuilt from files alone; the merged string above does not feed this step.
            fareListString = "";
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                XmlDocument tpXmlDoc = new XmlDocument();
                tpXmlDoc.Load(xmlPath + "/MasterAirDetails_TP.xml");
                // FirstChild.NextSibling assumes the file starts with an XML declaration followed
                // by the root, and takes the root's inner XML.
                fareListString = tpXmlDoc.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_DB_OFF.xml"))
            {
                XmlDocument offXmlDoc = new XmlDocument();
                offXmlDoc.Load(xmlPath + "/MasterAirDetails_DB_OFF.xml");
                fareListString += offXmlDoc.FirstChild.NextSibling.InnerXml;

            }
            // The old TP file is deleted after it is read, because it is rewritten with the
            // combined content below.
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                File.Delete(xmlPath + "/MasterAirDetails_TP.xml");

            if (File.Exists(xmlPath + "/MasterAirDetails_SB.xml"))
            {
                XmlDocument sbXmlDoc = new XmlDocument();
                sbXmlDoc.Load(xmlPath + "/MasterAirDetails_SB.xml");
                fareListString += sbXmlDoc.FirstChild.NextSibling.InnerXml;
            }

            if (File.Exists(xmlPath + "/MasterAirDetails_TPZ.xml"))
            {
                XmlDocument tpzXmlDoc = new XmlDocument();
                tpzXmlDoc.Load(xmlPath + "/MasterAirDetails_TPZ.xml");
                fareListString += tpzXmlDoc.FirstChild.NextSibling.InnerXml;
            }

            if (File.Exists(xmlPath + "/MasterAirDetails_VB.xml"))
            {
                XmlDocument tpXmlDoc = new XmlDocument();
                tpXmlDoc.Load(xmlPath + "/MasterAirDetails_VB.xml");
                fareListString += tpXmlDoc.FirstChild.NextSibling.InnerXml;
            }

            // MASTERXML MERGE ONLINE CALL AND DATABASE
            XmlDocument sendXmlDoc2 = new XmlDocument();
            // With no provider files this saves an empty MasterAirDetails root.
            sendXmlDoc2.LoadXml("<MasterAirDetails>" + fareListString + "</MasterAirDetails>");
            sendXmlDoc2.Save(xmlPath + "/MasterAirDetails_TP.xml");
            // The same combined document goes to both file names.
            sendXmlDoc2.Save(xmlPath + "/MasterAirDetails.xml");
        }
        /// <summary>
        /// Appends the children of MasterAirDetails_TP_OFF.xml to those of MasterAirDetails_TP.xml
        /// under a MasterDetails root and overwrites the TP file. When either file is missing it
        /// clears flightBookingRes2 instead; errors are logged with message and stack trace and not
        /// rethrown.
        /// </summary>
        private void MergeTpMasterXml(String xmlPath)
        {

            try
            {
                String xmlstr2;
                String xmlstr;
                xmlstr2 = xmlPath + "/MasterAirDetails_TP.xml";
                xmlstr = xmlPath + "/MasterAirDetails_TP_OFF.xml";
                if (File.Exists(xmlstr2) && File.Exists(xmlstr))
                {
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.Load(xmlstr2);
                    XmlDocument xmldoc2 = new XmlDocument();
                    xmldoc2.Load(xmlstr);
                    // Only the root elements' inner XML is joined, so both files' original root
                    // names are lost.
                    string selectedairXml = "<MasterDetails>" + xmldoc.DocumentElement.InnerXml.ToString() + xmldoc2.DocumentElement.InnerXml.ToString() + "</MasterDetails>";

                    XDocument xmlDoc22 = XDocument.Parse(selectedairXml);
                    xmlDoc22.Save(xmlstr2);
                }
                else
                {
                    flightBookingRes2 = null;
                }
            }
            catch (Exception e)
            {
                exceptionHandler.WriteApplicationError(e.Message + "==================" + e.StackTrace);
            }
        }

        /// <summary>
        /// Parses the same query format as GetSearchAirFareResponse into its own hashtable and
        /// records one click row, with mode 'I', through ExternalClickHelper. Any exception, such
        /// as a missing key, a bad number or a repeated key, is swallowed, so a bad query records
        /// nothing and reports nothing.
        /// </summary>
        public void userhitinsert(String searchStr, String userHit)
        {

            try
            {
                ExternalClick ec = new ExternalClick();
                ExternalClickHelper ech = new ExternalClickHelper();
                if (searchStr.Contains("&amp;")) searchStr = searchStr.Replace("&amp;", "&");
                string[] lst = searchStr.Split('&');

                if (lst.Length > 0)
                {
                    for (int lstCnt = 0; lstCnt < lst.Length; lstCnt++)
                    {
                        string[] lstd = lst[lstCnt].Split('=');
                        hashExternalDetails.Add(lstd[0], lstd[1]);

                    }

                    ec.Origin = hashExternalDetails["origin"].ToString();
                    ec.Destination = hashExternalDetails["destination"].ToString();
                    ec.DepartDate = DateTime.Parse(hashExternalDetails["depDate"].ToString());
                    ec.Adt = Int32.Parse(hashExternalDetails["adults"].ToString());
                    if (searchStr.Contains("children"))
                        ec.Chd = Int32.Parse(hashExternalDetails["children"].ToString());
                    else
                        ec.Chd = 0;
                    if (searchStr.Contains("Infants"))
                        ec.Inf = Int32.Parse(hashExternalDetails["Infants"].ToString());
                    else
                        ec.Inf = 0;
                    ec.Class = hashExternalDetails["Class"].ToString().ToUpper();

                    if (searchStr.Contains("retDate"))
                    {
                        // A retDate makes the row round trip; without it jType is "O" and
                        // ReturnDate is not set.
                        ec.ReturnDate = DateTime.Parse(hashExternalDetails["retDate"].ToString());
                        ec.jType = "R";
                    }
                    else
                    {
                        ec.jType = "O";
                    }
                    // The website id comes from an app setting; a missing setting throws and
                    // nothing is recorded.
                    ec.websiteId = ConfigurationManager.AppSettings["jetCostAccountNo"].ToString();
                    ec.User_IPadress = GetIP();
                    ec.userhit = userHit;
                    // userHit comes from the caller, not from the field createUserHitFolder sets.
                    ec.mode = 'I';
                    ech.ExternalClick_InsertDeleteSelect(ec);
                }
            }
            catch (Exception e)
            { }
        }
        /// <summary>
        /// Gives the client address from the current request, or "" if reading it throws.
        /// </summary>
        private string GetIP()
        {
            string strIPAddress = "";
            try
            {
                strIPAddress = Convert.ToString(HttpContext.Current.Request.UserHostAddress);

            }
            catch (Exception e)
            { strIPAddress = ""; }
            return strIPAddress;
        }

        /// <summary>
        /// Treats two elements as equal when their text values match, while hashing only by element
        /// name. Union compares only elements with equal hashes, so a duplicate normally needs the
        /// same name and the same text: two flight elements with identical text merge, but a flight
        /// and a fare element with identical text both stay.
        /// </summary>
        private class MyComparer : IEqualityComparer<XElement>
        {
            public bool Equals(XElement x, XElement y)
            {
                // Value is the concatenated text of all descendants, so attributes and structure
                // are ignored in the comparison.
                if (x.Value == y.Value) return true; else return false;
            }
            public int GetHashCode(XElement obj)
            {
                return (obj.Name.GetHashCode());
            }
        }
    }
}
