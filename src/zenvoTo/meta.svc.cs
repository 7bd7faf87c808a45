/*
 * Serves a flight-fare search from a query string of key=value pairs joined by '&'.
 * GetSearchAirFareResponse parses the pairs into fields, checks the route against a per-account
 * RouteList.xml that also picks the provider code, creates a per-request folder, and calls the TP,
 * PC or Sabre master functions, which write their result files into that folder. ConcatXmlString
 * then appends engine and special-fare XML and merges the provider files into
 * MasterAirDetails_TP.xml and MasterAirDetails.xml. The caller returns the merged file, a
 * formatter's output or the folder path. The methods share state through instance fields, so the
 * route check must run after the parse, and the folder must exist before any provider call.
 */
using zenvoTo.function.metaProvider;
using zenvoTo.meta_ExternalClick;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace zenvoTo
{
    /// <summary>
    /// The ASP.NET compatibility attribute lets the service see HttpContext.Current, its Session
    /// and Server.MapPath when the host enables compatibility mode; createUserHitFolder,
    /// checkRouteListXml, ConcatXmlString, WriteSiteConfigXml and GetIP all read
    /// HttpContext.Current.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class meta : Imeta
    {


        #region
        /// <summary>
        /// The catch blocks below log stack traces here and do not rethrow, so most failures reach
        /// the caller only as an incomplete return value.
        /// </summary>
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        private string flightBookingRes = "";
        private string offlineFlightBookingRes = "";
        private string sabreFlightBookingRes = "";
        /// <summary>
        /// Value returned by GetSearchAirFareResponse. It stays "" if an exception is caught before
        /// it is assigned, and ConcatXmlString appends to whatever it already holds.
        /// </summary>
        private string flightBookingFinalRes = "";
        private string flightBookingRes2 = "";
        private string pcFlightBookingRes = "";
        private string flightBookingResStr = "";
        /// <summary>
        /// Filled only for round trips. One-way provider calls pass the empty string, or any value
        /// left from an earlier search on the same instance.
        /// </summary>
        private string ReturnDate = "";
        /// <summary>
        /// Parsed query pairs for the search. Hashtable.Add throws on a repeated key, so a query
        /// that repeats a key, or a second search on the same instance, ends in the catch of
        /// GetSearchAirFareResponse.
        /// </summary>
        Hashtable hashSearchDetails = new Hashtable();
        /// <summary>
        /// Holds the same kind of parse for userhitinsert, kept apart from hashSearchDetails so the
        /// two methods do not collide on keys.
        /// </summary>
        Hashtable hashExternalDetails = new Hashtable();
        /// <summary>
        /// TP provider object. GetSearchAirFareResponse replaces it with a new instance after each
        /// call, and ConcatXmlString later calls GetAirlineResponse on whichever instance is
        /// current.
        /// </summary>
        TP_MasterXmlFunctionMeta tp_MasterXmlFunction = new TP_MasterXmlFunctionMeta();

       
        /// <summary>
        /// Marketing code passed unchanged to every provider, engine and special-fare call below.
        /// </summary>
        string marketingMedia = "JC";

        Markup markup = new Markup();

         /// <summary>
         /// Supplies country codes for the route check, the permitted-country lookup and the site
         /// details for the config file.
         /// </summary>
         private MarkupHelper MarkupHelper = new MarkupHelper();
        /// <summary>
        /// Set from the value of the query's second pair, whatever its key is.
        /// </summary>
        private string cityCode = "";
        /// <summary>
        /// Provider code that chooses the search branch: "1P" for TP, "PC", or "1S" for Sabre.
        /// checkRouteListXml overwrites it from the matched route's GDS element. Any other value
        /// makes the search call no provider, though the merge step still runs.
        /// </summary>
        private string apiTypeStr = "1P";
        /// <summary>
        /// WriteSiteConfigXml adds one API name per site-details row.
        /// </summary>
        private ArrayList apiArrayList = new ArrayList();
        #endregion
        /// <summary>
        /// Per-request folder that the providers and ConcatXmlString read from and write to. It is
        /// set by createUserHitFolder.
        /// </summary>
        private string xmlPath;
        private string cabinClass;
        private string Dir;
        private string accountNo;
        /// <summary>
        /// "R" when the query contains retDate, otherwise "O". ConcatXmlString uses it to decide
        /// whether to re-read retDate and whether to add special journey fares.
        /// </summary>
        private string journeyType;
        private string DepartCode;
        private string ArrivalCode;
        private string DepartDate;
        private string AdtCount;
        private string ChdCount;
        private string Infcount;
        private string CabinCode;
        private string airlinecode;
        /// <summary>
        /// Request key built by createUserHitFolder and passed to every provider call.
        /// </summary>
        private string userHit;
        /// <summary>
        /// Parses the query, checks the route, runs the provider search and returns one of four
        /// results: merged XML, formatter output, the folder path, or a JSON fault string when the
        /// route is not allowed. Exceptions inside the try are logged, and the method returns
        /// whatever flightBookingFinalRes holds at that point.
        /// </summary>
        public string GetSearchAirFareResponse(string searchStr)
        {
             // This runs before the &amp; replacement and outside the try. A query with no '&', or
             // a second pair with no '=', therefore throws IndexOutOfRangeException to the caller.
             string[] Airtravel = searchStr.Split('&');
            string[] cityCndtn = Airtravel[1].Split('=');
             cityCode = cityCndtn[1];

            // ipCheck always returns true, so this guard never skips the search.
            if (ipCheck())
            {

                try
                {
                    // Turns XML-escaped separators back into '&', so "a=1&amp;b=2" splits into the
                    // pairs a=1 and b=2.
                    if (searchStr.Contains("&amp;")) searchStr = searchStr.Replace("&amp;", "&");                    
                    string[] arrStrValue = searchStr.Split('&');

                    #region "Read search string and convert string to hashtable"
                    if (arrStrValue.Length > 0)
                    {
                        for (int i = 0; i < arrStrValue.Length; i++)
                        {
                            // Only the first two parts of each split are kept: "sup=a=b" stores
                            // the value "a" under "sup". A pair with no '=' throws, which lands in
                            // the catch.
                            string[] arrValue = arrStrValue[i].Split('=');
                            hashSearchDetails.Add(arrValue[0], arrValue[1]);
                        }
                        
                        // When the query has no AccountNo, the wgAccountNo app setting is used.
                        // The value selects the route list, the xmlfiles subfolder and the site
                        // config folder.
                        if (searchStr.Contains("AccountNo")) accountNo = hashSearchDetails["AccountNo"].ToString();
                        else accountNo = System.Configuration.ConfigurationManager.AppSettings["wgAccountNo"].ToString();

                        DepartCode = hashSearchDetails["origin"].ToString();
                        ArrivalCode = hashSearchDetails["destination"].ToString();
                        // depDate is parsed with the current culture and rewritten as yyyy-MM-dd
                        // for TP and Sabre. The PC branch reformats it again.
                        DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("yyyy-MM-dd");
                        Dir = Convert.ToString(hashSearchDetails["Dir"]);
                        airlinecode = Convert.ToString(hashSearchDetails["airlinecode"]);
                        AdtCount = hashSearchDetails["adults"].ToString();
                        // These Contains checks search the whole query text, not the key list. If
                        // "children" appears only inside another key or value, the Hashtable
                        // lookup returns null and ToString throws into the catch.
                        if (searchStr.Contains("children")) ChdCount = hashSearchDetails["children"].ToString();
                        else ChdCount = "0";
                        if (searchStr.Contains("Infants")) Infcount = hashSearchDetails["Infants"].ToString();
                        else Infcount = "0";
                        // The cabin code is upper-cased because ConcatXmlString compares it to
                        // BIZ, ECO, FST and FLX exactly.
                        CabinCode = hashSearchDetails["Class"].ToString().ToUpper();

                        #endregion
                        
                        // checkRouteListXml returns false only when the account's route list has
                        // records and none of them match. That case yields the JSON fault below.
                        if (checkRouteListXml())

{

    #region "Create User hit"

    // This must run before any provider call, because it sets both xmlPath and userHit, which
    // every call below takes.
    xmlPath = createUserHitFolder(accountNo);

    #endregion




                            // A missing airApi setting makes Split throw. The search then ends in
                            // the catch with no provider call.
                            string[] airAPI = System.Configuration.ConfigurationManager.AppSettings["airApi"].Split(',');

                            #region "Air API Search"
                            if (apiTypeStr == "1P")
                            {
                                // A round trip on TP makes one GetMaster_tp call with a null flag.
                                // flightBookingRes2 is set to null right afterwards, so the merge
                                // with the offline file is not reached in this branch.
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");

                                    flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, default(bool?), Dir);

                                    tp_MasterXmlFunction = new TP_MasterXmlFunctionMeta();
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
                                }
                                else
                                {
                                    journeyType = "O";
                                    // A one-way search on TP calls twice into the same folder:
                                    // first with a null flag, then with true. Only when the second
                                    // result is non-null and has no faultError element does
                                    // MergeTpMasterXml fold MasterAirDetails_TP_OFF.xml into
                                    // MasterAirDetails_TP.xml.
                                    flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, default(bool?), Dir);

                                    // The second call is made on a new object rather than the one
                                    // used for the first call.
                                    tp_MasterXmlFunction = new TP_MasterXmlFunctionMeta();
                                    flightBookingRes2 = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true, Dir);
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
                                }
                            }
                            else if (apiTypeStr == "PC")
                            {
                                // The PC provider takes dates as dd/MM/yyyy, so DepartDate is
                                // reformatted here. ConcatXmlString and the special-fare call
                                // later receive the date in this form.
                                DepartDate = DateTime.Parse(hashSearchDetails["depDate"].ToString()).ToString("dd/MM/yyyy");
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("dd/MM/yyyy");
                                    PC_MasterXmlFunction PC_MasterXmlFunction1 = new PC_MasterXmlFunction();
                                    pcFlightBookingRes= PC_MasterXmlFunction1.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo,true);
                                }
                                else
                                {
                                    journeyType = "O";

                                    PC_MasterXmlFunction PC_MasterXmlFunction1 = new PC_MasterXmlFunction();
                                   pcFlightBookingRes= PC_MasterXmlFunction1.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);
                                }
                            }
                            else if (apiTypeStr == "1S")
                            {
                                // Sabre receives the passenger counts as strings and the fixed
                                // "SB" code. The journey type is "O" unless retDate is present.
                                journeyType = "O";
                                if (searchStr.Contains("retDate"))
                                {
                                    journeyType = "R";
                                    ReturnDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                                }

                                Sabre_MasterXmlFunction Sabre_MasterXmlFunction1 = new Sabre_MasterXmlFunction();
                                sabreFlightBookingRes = Sabre_MasterXmlFunction1.getSabreMasterXmlFunction(userHit, "SB", DepartCode, ArrivalCode, DepartDate, ReturnDate, AdtCount, ChdCount, Infcount, CabinCode, journeyType, xmlPath, marketingMedia);
                            }


                            // This runs for every provider branch once the provider files are in
                            // xmlPath. It rebuilds MasterAirDetails_TP.xml, which the OpenApi
                            // branch below reads.
                            ConcatXmlString();


                            MetaFormatter formatter = new MetaFormatter();
                            string formatterStr = string.Empty;

                            // The sup value chooses the response. With "OpenApi", the merged
                            // MasterAirDetails_TP.xml is returned as serialized XML. Any other sup
                            // value returns the formatter's output. Without sup, the folder path
                            // is returned, discarding the XML ConcatXmlString built up.
                            if (searchStr.Contains("sup"))
                            {
                                formatterStr = hashSearchDetails["sup"].ToString();
                                if (formatterStr == "OpenApi")
                                {
                                    XmlDocument OpenApi = new XmlDocument();
                                    OpenApi.Load(xmlPath + "/MasterAirDetails_TP.xml");
                                    StringWriter OpenApiWriter = new StringWriter();
                                    XmlTextWriter OpenApiResult = new XmlTextWriter(OpenApiWriter);
                                    OpenApi.WriteTo(OpenApiResult);
                                    flightBookingFinalRes = OpenApiWriter.ToString();
                                }
                                else
                                {
                                    // The formatter gets no folder path, only accountNo, userHit,
                                    // cabin and journey type, plus the provider name from sup.
                                    flightBookingFinalRes = formatter.GetProviderFormatString(formatterStr, accountNo, userHit, CabinCode, journeyType,null);
                                }

                            }


                            // This also covers a sup key with an empty value. For example, "sup="
                            // gives formatterStr "", so the formatter's result is replaced and the
                            // caller gets the folder path.
                            if (String.IsNullOrEmpty(formatterStr))
                                flightBookingFinalRes = xmlPath;
                            #endregion

                        }
                        else
                        {
                            // The JSON string is returned as-is. No request folder is created and
                            // no provider is called in this case.
                            flightBookingFinalRes = "{\"faultError\":\"Route not exists!!\"}";

                        }

                            #region "Write file Format Type"
                            // This runs whether or not the route was found. Only format=json, in
                            // any letter case, selects JSON; any other non-empty value selects
                            // XML; an empty value sets neither. Without a format key, XML is used.
                            string formatResponse = "xml";
                            if (searchStr.Contains("format")) formatResponse = hashSearchDetails["format"].ToString();

                            if (!String.IsNullOrEmpty(formatResponse))
                            {
                                if (formatResponse.Equals("json", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Sets the WCF Web response format for this operation through
                                    // the outgoing message properties.
                                    OperationContext.Current.OutgoingMessageProperties["WebResponseFormatProperty"] = WebMessageFormat.Json;

                                }
                                else
                                {
                                    OperationContext.Current.OutgoingMessageProperties["WebResponseFormatProperty"] = WebMessageFormat.Xml;

                                }
                            }
                            #endregion

                        
                    }
                }

                catch (Exception ex)
                {
                    // Only the stack trace is logged. The method still returns
                    // flightBookingFinalRes, which may be "", partial XML or a path, depending on
                    // where the failure happened.
                    exceptionHandler.WriteApplicationError(ex.StackTrace);
                }
            }

            return flightBookingFinalRes;

           
        }
        /// <summary>
        /// Builds the folder xmlfiles/{accountNo}/{userHit} under the configured path, sets userHit
        /// and xmlPath as side effects, and creates the folder. userHit is the session ID followed
        /// by day of year, hour, minute and millisecond with no padding: day 45 at 9:05 with 30 ms
        /// gives the suffix "459530". A session must exist on the current request.
        /// </summary>
        private string createUserHitFolder(string accountNo)
        {
            userHit = "";
            String strRandomNo = DateTime.Now.DayOfYear.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Millisecond.ToString();
            userHit = System.Web.HttpContext.Current.Session.SessionID.ToString() + strRandomNo.ToString();

            string xmlFilesFolder = System.Configuration.ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/";
            xmlPath = xmlFilesFolder + accountNo + "/" + userHit;
            // The folder must resolve inside xmlfiles. An accountNo such as "../x" resolves
            // outside it and throws, and the caller's catch logs the exception.
            if (!IsUnderFolder(xmlFilesFolder, xmlPath))
            {
                throw new ArgumentException("Invalid account number.");
            }

            bool exists = System.IO.Directory.Exists(System.Configuration.ConfigurationManager.AppSettings["path"].ToString() + xmlPath);

            if (!exists)
            {
                // CreateDirectory also creates any missing parent folders, including the account
                // folder.
                System.IO.Directory.CreateDirectory(xmlPath);
            }
            return xmlPath;
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares the prefix, ignoring case. The base
        /// gets exactly one trailing separator, so a base of C:\data\xml matches C:\data\xml\a but
        /// not C:\data\xml2\a.
        /// </summary>
        private static bool IsUnderFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
        #region ipCheck
        /// <summary>
        /// Always returns true. GetSearchAirFareResponse gates the whole search on this result.
        /// </summary>
        protected bool ipCheck()
        {

            bool ip = true;

            return ip;
        }

        /// <summary>
        /// Route check that reads the first sheet of the first file in the account's excelRouteList
        /// folder through the ACE OLE DB provider. It matches first on exact codes, then on country
        /// or airport codes. After the try, however, it sets exists to true and apiTypeStr to "1P",
        /// so every path returns true with the TP code.
        /// </summary>
        private bool checkRouteList()
        {
            bool exists = false;
            DataTable dtRouteList = new DataTable();
            try
            {
                string strExcelFilePath = "";
                strExcelFilePath = "~/excelRouteList/" + accountNo.ToString();
                string isHDR = "No";
                System.IO.DirectoryInfo excelDi = new System.IO.DirectoryInfo(System.Web.HttpContext.Current.Server.MapPath(strExcelFilePath));
                if (excelDi.Exists)
                {
                    System.IO.FileInfo[] excelFiles = excelDi.GetFiles();
                    if (excelFiles.Length > 0)
                    {
                        string strConnString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + System.Web.HttpContext.Current.Server.MapPath(strExcelFilePath + "/" + excelFiles[0].Name) + ";Extended Properties=\"Excel 12.0;HDR=" + isHDR + ";IMEX=0\"";
                        System.Data.OleDb.OleDbConnection excelConn = new System.Data.OleDb.OleDbConnection(strConnString);
                        excelConn.Open();
                        {
                            DataTable dtSheet = excelConn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
                            DataRow drSheet = dtSheet.Rows[0];
                            string rSheet = drSheet["TABLE_NAME"].ToString();
                            // If the first sheet's name ends in '_', it is not read. The table
                            // then stays empty, which the check below treats as a found route.
                            if (!rSheet.EndsWith("_"))
                            {
                                string query = "SELECT  * FROM [" + rSheet + "]";
                                System.Data.OleDb.OleDbDataAdapter dataAdapter = new System.Data.OleDb.OleDbDataAdapter(query, excelConn);
                                dtRouteList.Locale = System.Globalization.CultureInfo.CurrentCulture;
                                dataAdapter.Fill(dtRouteList);
                            }
                        }
                        excelConn.Close();

                        if (dtRouteList != null && dtRouteList.Rows.Count > 0)
                        {
                            var itRouteList = dtRouteList.AsEnumerable().Where(dt => dt.Field<string>("Origin").ToUpper() == DepartCode.ToUpper() && dt.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper());
                            if (itRouteList.Any())
                            {
                                exists = true;
                                try
                                {
                                    apiTypeStr = itRouteList.FirstOrDefault().Field<string>("GDS").ToUpper();
                                }
                                catch
                                {
                                    apiTypeStr = "1P";
                                }
                            }
                            else
                            {
                                string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
                                string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

                                // Second pass: each end may match either its country code or its
                                // airport code.
                                var itmRouteList = dtRouteList.AsEnumerable().Where(dt => (dt.Field<string>("Origin").ToUpper() == CountryCodeDep.ToUpper() || dt.Field<string>("Origin").ToUpper() == DepartCode.ToUpper()) && (dt.Field<string>("Destination").ToUpper() == CountryCodeArr.ToUpper() || dt.Field<string>("Destination").ToUpper() == ArrivalCode.ToUpper()));

                                if (itmRouteList.Any())
                                {
                                    exists = true;
                                    try
                                    {
                                        apiTypeStr = itRouteList.FirstOrDefault().Field<string>("GDS").ToUpper();
                                    }
                                    catch
                                    {
                                        apiTypeStr = "1P";
                                    }
                                }
                                else
                                {
                                    exists = false;
                                }

                            }
                        }
                        else exists = true;
                    }
                    else
                    {
                        exists = true;
                    }
                }
                else
                {
                    exists = true;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                exists = false;
            }
            exists = true;
            apiTypeStr = "1P";
            return exists;
        }

        
        
        
        
        /// <summary>
        /// Reads ~/excelRouteList/{accountNo}/RouteList.xml, which should have a Records root with
        /// Record children holding Origin, Destination and an optional GDS. It returns true and
        /// keeps apiTypeStr when the root is missing or empty, or when loading or matching throws,
        /// including for a missing file. It returns false only when records exist and none match.
        /// </summary>
        private bool checkRouteListXml()
        {
bool exists1 = false;
string strXmlPath = "~/excelRouteList/" + accountNo.ToString() + "/RouteList.xml";
try
{
    XDocument xResult = new XDocument();
    // The true argument lets StreamReader pick the encoding from a byte order mark.
    using (System.IO.StreamReader txtRead = new System.IO.StreamReader(HttpContext.Current.Server.MapPath(strXmlPath), true))
    {
        xResult = XDocument.Load(txtRead);
    }
    if (xResult.Element("Records") != null && xResult.Element("Records").HasElements)
    {
        // First pass: both airport codes must match exactly, ignoring case. A Record without an
        // Origin or Destination element throws a NullReferenceException, which the outer catch
        // turns into true.
        IEnumerable<XElement> elements = xResult.Descendants("Record").Where(xItinerary => xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()
        && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper());
        if (elements.Any())
        {
            exists1 = true;
            try
            {
                // Takes the first matching record's GDS, upper-cased. A missing GDS element falls
                // back to "1P". For example, GDS "1s" gives "1S" and the Sabre branch.
                apiTypeStr = elements.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
            }
            catch
            {
                apiTypeStr = "1P";
            }
        }
        else
        {


            // Second pass: each end may match either its country code from MarkupHelper or its
            // airport code. A Record whose Origin holds a country code therefore covers every
            // departure airport in that country. A null country code throws, which also ends as
            // true.
            string CountryCodeDep = MarkupHelper.GetCountryCode(DepartCode);
            string CountryCodeArr = MarkupHelper.GetCountryCode(ArrivalCode);

            var itCountryCode = xResult.Descendants("Record").Where(itinerary => (itinerary.Element("Origin").Value.ToUpper() == CountryCodeDep.ToUpper() || itinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper()) && (itinerary.Element("Destination").Value.ToUpper() == CountryCodeArr.ToUpper() || itinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper()));

            if (itCountryCode.Any())
            {
                exists1 = true;
                try
                {
                    apiTypeStr = itCountryCode.FirstOrDefault()?.Element("GDS")?.Value.ToUpper() ?? "1P";
                }
                catch
                {
                    apiTypeStr = "1P";
                }
            }
            else
            {
                exists1 = false;
            }
        }
    }
    else
    {
        exists1 = true;
    }
}
catch (Exception ex)
{
    exceptionHandler.WriteApplicationError(ex.StackTrace);
    // Any failure, including a missing RouteList.xml, is logged and treated as an allowed route.
    // apiTypeStr keeps its current value.
    exists1 = true;
}
return exists1;
        }


     

        #endregion
        /// <summary>
        /// Appends engine and special-fare XML to flightBookingFinalRes, then rebuilds the merged
        /// master files in xmlPath. It relies on xmlPath, journeyType, the counts and the codes
        /// being set by GetSearchAirFareResponse. Exceptions outside the special-fare try propagate
        /// to that method's catch.
        /// </summary>
        private void ConcatXmlString()
        {
            #region concat Engine and Special rate Journey data xml

            // Engine results are fetched only when the session holds an "airine" entry. The cast
            // yields null if the value is not a Hashtable, and the same value is written back to
            // the session.
            if (!Object.Equals(System.Web.HttpContext.Current.Session["airine"], null))
            {
                Hashtable hashAirLine = new Hashtable();
                hashAirLine = System.Web.HttpContext.Current.Session["airine"] as Hashtable;
                System.Web.HttpContext.Current.Session["airine"] = hashAirLine;

                string strClass = "";
                // Maps cabin codes to booking-class letters: BIZ to J, ECO to Y, FST to F, FLX to
                // P. Any other code passes an empty class.
                if (CabinCode == "BIZ")
                {
                    strClass = "J";
                }
                else if (CabinCode == "ECO")
                {
                    strClass = "Y";
                }
                else if (CabinCode == "FST")
                {
                    strClass = "F";
                }
                else if (CabinCode == "FLX")
                {
                    strClass = "P";
                }
                StringBuilder xmlTP_SB = new StringBuilder();
                xmlTP_SB.Append(flightBookingFinalRes);
                string retDate = "";
                // Re-read from the query in yyyy-MM-dd form, whereas ReturnDate holds dd/MM/yyyy
                // after the PC branch. DepartDate is passed as the search left it.
                if (journeyType == "R") retDate = DateTime.Parse(hashSearchDetails["retDate"].ToString()).ToString("yyyy-MM-dd");
                string engineString = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, retDate, strClass, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), marketingMedia, journeyType, xmlPath, accountNo);
                

                // Each child of the engine response root is appended as text to the running
                // string. For example, a response "<r><a/><b/></r>" adds "<a /><b />".
                if (!String.IsNullOrEmpty(engineString))
                {
                    string xmlString = engineString;
                    XDocument xOriginalDoc = XDocument.Parse(xmlString);
                    foreach (var sec in xOriginalDoc.Root.Elements())
                    {
                        xmlTP_SB.Append(sec);
                    }
                    flightBookingFinalRes = xmlTP_SB.ToString();
                }
                // PaxInfo.xml is written only when no MasterAirDetails_TP.xml exists yet in the
                // folder. Child and infant counts of "0" are written as empty elements.
                if (!File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                {
                    XmlTextWriter xmlDoc = new XmlTextWriter(xmlPath + "/PaxInfo.xml", null);
                    xmlDoc.Formatting = Formatting.Indented;
                    xmlDoc.WriteStartDocument();
                    xmlDoc.WriteStartElement("PaxInfo");
                    xmlDoc.WriteStartElement("AdtCount");
                    xmlDoc.WriteString(hashSearchDetails["adults"].ToString());
                    xmlDoc.WriteEndElement();
                    xmlDoc.WriteStartElement("ChdCount");
                    xmlDoc.WriteString(ChdCount == "0" ? "" : ChdCount);
                    xmlDoc.WriteEndElement();
                    xmlDoc.WriteStartElement("InfCount");
                    xmlDoc.WriteString(Infcount == "0" ? "" : Infcount);
                    xmlDoc.WriteEndElement();
                    xmlDoc.WriteEndElement();
                    xmlDoc.WriteEndDocument();
                    xmlDoc.Close();
                }
            }
            try
            {
                // Special journey fares are added only for one-way searches. A parse or service
                // failure here is logged, and the merge below still runs.
                if (journeyType == "O")
                {
                    GetSpecialJourneyFare speJourneyFare = new GetSpecialJourneyFare();
                    string speJourneyFareXml = speJourneyFare.GetSpecialJourneyFareDetail(DepartCode, ArrivalCode, DepartDate, CabinCode, AdtCount, ChdCount, Infcount, marketingMedia, journeyType, xmlPath, accountNo, userHit, null);
                    if (!String.IsNullOrEmpty(speJourneyFareXml))
                    {
                        StringBuilder xmlTP_SabreSB = new StringBuilder();
                        xmlTP_SabreSB.Append(flightBookingFinalRes);
                        string xmlStringSabre = speJourneyFareXml;
                        XDocument xOriginalDocSabre = XDocument.Parse(xmlStringSabre);
                        foreach (var sec in xOriginalDocSabre.Root.Elements())
                        {
                            xmlTP_SabreSB.Append(sec);
                        }
                        flightBookingFinalRes = xmlTP_SabreSB.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
            }

            
            // The merge step runs on every call. From each existing file, in the order TP, DB_OFF,
            // SB, TPZ, it takes the inner XML of the node after the first node, such as the root
            // after an XML declaration. A file whose first node has no sibling throws, and the
            // exception goes up to the caller's catch.
            string xmlTp = "";
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
            {
                XmlDocument xmlNoChangeDoc = new XmlDocument();
                xmlNoChangeDoc.Load(xmlPath + "/MasterAirDetails_TP.xml");

                xmlTp = xmlNoChangeDoc.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_DB_OFF.xml"))
            {
                XmlDocument xmlNoChangeDoc = new XmlDocument();
                xmlNoChangeDoc.Load(xmlPath + "/MasterAirDetails_DB_OFF.xml");

                xmlTp += xmlNoChangeDoc.FirstChild.NextSibling.InnerXml;
            }
            // The TP file is deleted only after it has been read, and is recreated below with the
            // merged content.
            if (File.Exists(xmlPath + "/MasterAirDetails_TP.xml")) File.Delete(xmlPath + "/MasterAirDetails_TP.xml");
            if (File.Exists(xmlPath + "/MasterAirDetails_SB.xml"))
            {
                XmlDocument xmlNoChangeDoc = new XmlDocument();
                xmlNoChangeDoc.Load(xmlPath + "/MasterAirDetails_SB.xml");

                xmlTp += xmlNoChangeDoc.FirstChild.NextSibling.InnerXml;
            }
            if (File.Exists(xmlPath + "/MasterAirDetails_TPZ.xml"))
            {
                XmlDocument xmlNoChangeDoc = new XmlDocument();
                xmlNoChangeDoc.Load(xmlPath + "/MasterAirDetails_TPZ.xml");

                xmlTp += xmlNoChangeDoc.FirstChild.NextSibling.InnerXml;
            }
            XmlDocument xmlMasterDoc = new XmlDocument();
            // When none of the files exists, the result is an empty MasterAirDetails element.
            xmlMasterDoc.LoadXml("<MasterAirDetails>" + xmlTp + "</MasterAirDetails>");

            // The same merged document is saved under both names. The OpenApi branch reads the _TP
            // copy.
            xmlMasterDoc.Save(xmlPath + "/MasterAirDetails_TP.xml");
            xmlMasterDoc.Save(xmlPath + "/MasterAirDetails.xml");

            #endregion
        }

        /// <summary>
        /// Copies every ItineraryDetails child of the MasterDetails root in
        /// MasterAirDetails_TP_OFF.xml into the root of MasterAirDetails_TP.xml, then saves that
        /// file in place. If either file is missing, nothing is merged and flightBookingRes2 is
        /// cleared; flightBookingRes is also cleared when the TP file itself is missing. Failures
        /// are logged with both message and stack trace.
        /// </summary>
        private void MergeTpMasterXml(string xmlPath)
        {
            try
            {
                string fileName = xmlPath + "/MasterAirDetails_TP.xml";
                string fileNameOffline = xmlPath + "/MasterAirDetails_TP_OFF.xml";
                if (File.Exists(fileName) && File.Exists(fileNameOffline))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(fileName);
                    XmlDocument docOffline = new XmlDocument();
                    docOffline.Load(fileNameOffline);
                    // If the offline file has a different root, SelectSingleNode returns null and
                    // the loop throws into the catch.
                    XmlNode MasterDetails = docOffline.SelectSingleNode("/MasterDetails");
                    foreach (XmlNode item in MasterDetails.SelectNodes("/MasterDetails/ItineraryDetails"))
                    {
                        // ImportNode with a deep copy makes the node and its subtree belong to
                        // doc. Appending a node owned by the other document directly would throw.
                        doc.DocumentElement.AppendChild(doc.ImportNode(item, true));
                    }
                    doc.Save(fileName);
                }
                else
                {
                    if (!File.Exists(fileName)) flightBookingRes = null;
                    flightBookingRes2 = null;
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.Message + "==================" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Records an external click for a search. It parses the query into hashExternalDetails in
        /// the same way as GetSearchAirFareResponse, fills an ExternalClick with mode 'I' and the
        /// caller's userHit, and passes it to ExternalClick_InsertDeleteSelect. When the
        /// isCacheFare setting is exactly "true" and the cache lookup returns a row, the XML stored
        /// under that row's userHit is copied to the new userHit. All exceptions are swallowed.
        /// </summary>
        public void userhitinsert(string searchStr, string userHit)
        {
            try
            {
                ExternalClick ExternalClick = new ExternalClick();
                ExternalClickHelper ExternalClickHelper = new ExternalClickHelper();

                if (searchStr.Contains("&amp;")) searchStr = searchStr.Replace("&amp;", "&");                
                string[] arrStrValue = searchStr.Split('&');
                if (arrStrValue.Length > 0)
                {
                    for (int i = 0; i < arrStrValue.Length; i++)
                    {
                        string[] arrValue = arrStrValue[i].Split('=');
                        hashExternalDetails.Add(arrValue[0], arrValue[1]);
                    }

                    ExternalClick.Origin = hashExternalDetails["origin"].ToString();
                    ExternalClick.Destination = hashExternalDetails["destination"].ToString();
                    ExternalClick.DepartDate = DateTime.Parse(hashExternalDetails["depDate"].ToString());
                    ExternalClick.Adt = int.Parse(hashExternalDetails["adults"].ToString());
                    if (searchStr.Contains("children")) ExternalClick.Chd = int.Parse(hashExternalDetails["children"].ToString());
                    else ExternalClick.Chd = 0;
                    if (searchStr.Contains("Infants")) ExternalClick.Inf = int.Parse(hashExternalDetails["Infants"].ToString());
                    else ExternalClick.Inf = 0;
                    ExternalClick.Class = hashExternalDetails["Class"].ToString().ToUpper();
                    if (searchStr.Contains("retDate"))
                    {
                        ExternalClick.ReturnDate = DateTime.Parse(hashExternalDetails["retDate"].ToString());
                        ExternalClick.jType = "R";
                    }
                    else
                    {
                        ExternalClick.jType = "O";
                    }
                    // websiteId comes from the accountNo field, which only
                    // GetSearchAirFareResponse sets on this instance. Before any search it is
                    // null.
                    ExternalClick.websiteId = accountNo;
                    // GetIP returns "" when the request cannot be read.
                    ExternalClick.User_IPadress = GetIP();
                    ExternalClick.userhit = userHit;
                    ExternalClick.mode = 'I';
                    ExternalClickHelper.ExternalClick_InsertDeleteSelect(ExternalClick);
                    // A missing isCacheFare setting makes ToString throw after the click has
                    // already been inserted, and the empty catch swallows that exception.
                    if (System.Configuration.ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        DataTable afareChaceResult = ExternalClickHelper.CacheGDS_InsertSelect(ExternalClick);
                        if (!Object.Equals(afareChaceResult, null) && afareChaceResult.Rows.Count > 0)
                        {
                            // Only the first row's userHit is used as the copy source.
                            string copyUserhit = afareChaceResult.Rows[0]["userHit"].ToString();
                            CommonFunction.CopyXmlToNewUserHit(copyUserhit, ExternalClick.websiteId, userHit);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

        }




       

        #region GetIP
        /// <summary>
        /// Returns the request's UserHostAddress, or "" if reading it throws, for example when no
        /// request is available.
        /// </summary>
        private string GetIP()
        {
            string strIPAddress;
            try
            {
                strIPAddress = System.Convert.ToString(System.Web.HttpContext.Current.Request.UserHostAddress);

            }
            catch (Exception e)
            {
                strIPAddress = "";
            }

            return strIPAddress;
        }

        #endregion GetIP

        #region country_Check

        /// <summary>
        /// Always returns true, since the lookup can only set the flag to true again. The
        /// permitted-country query still runs against the database.
        /// </summary>
        protected bool countryCheck(string destinationCity)
        {

            bool country = true;

            string wgWebSiteName = System.Configuration.ConfigurationManager.AppSettings["wgAccountNo"].ToString();

            DataTable dtPermittedCountry = this.MarkupHelper.getPermittedCountry(destinationCity, wgWebSiteName);
            if (dtPermittedCountry != null)
            {
                if (dtPermittedCountry.Rows.Count > 0)
                {
                    country = true;
                }
            }

            return country;
        }

        /// <summary>
        /// Writes SiteConfig/{accountNo}/siteConfig.xml from the account's site details, but only
        /// when the file does not already exist; an existing file is never rewritten. The path must
        /// resolve under SiteConfig. Site-wide values come from the first row. When an APIStatus
        /// column exists, one GDS element is written per row and each API name is added to
        /// apiArrayList. Errors are logged through WriteAPIError.
        /// </summary>
        protected void WriteSiteConfigXml()
        {
            #region write site config xml
            try
            {
                string path = "~/SiteConfig/" + accountNo;
                if (!IsUnderFolder(System.Web.HttpContext.Current.Server.MapPath("~/SiteConfig/"), System.Web.HttpContext.Current.Server.MapPath(path.ToString() + "/siteConfig.xml")))
                {
                    throw new ArgumentException("Invalid account number.");
                }
                if (!File.Exists(System.Web.HttpContext.Current.Server.MapPath(path.ToString() + "/siteConfig.xml")))
                {
                    if (!System.IO.Directory.Exists(System.Web.HttpContext.Current.Server.MapPath(path)))
                    {
                        System.IO.Directory.CreateDirectory(System.Web.HttpContext.Current.Server.MapPath(path));
                    }
                    if (File.Exists(System.Web.HttpContext.Current.Server.MapPath(path.ToString() + "/siteConfig.xml"))) File.Delete(System.Web.HttpContext.Current.Server.MapPath(path.ToString() + "/siteConfig.xml"));
                    DataTable dtSiteDetails = new DataTable();
                    // markup carries the account number into GetSiteDetails.
                    markup.Sa_AccountNo = accountNo;
                  dtSiteDetails =  this.MarkupHelper.GetSiteDetails(markup);
                    if (!Object.Equals(dtSiteDetails, null))
                    {
                        if (dtSiteDetails.Rows.Count > 0)
                        {
                            XmlTextWriter xmlDoc = new XmlTextWriter(System.Web.HttpContext.Current.Server.MapPath(path.ToString() + "/siteConfig.xml"), null);
                            xmlDoc.Formatting = Formatting.Indented;
                            xmlDoc.WriteStartDocument();
                            xmlDoc.WriteStartElement("websiteConfig");
                            xmlDoc.WriteStartElement("SiteId");
                            xmlDoc.WriteString(dtSiteDetails.Rows[0]["SiteId"].ToString());
                            xmlDoc.WriteEndElement();
                            xmlDoc.WriteStartElement("SiteUrl");
                            xmlDoc.WriteString("http://" + dtSiteDetails.Rows[0]["SiteUrl"].ToString() + "/");
                            xmlDoc.WriteEndElement();
                            xmlDoc.WriteStartElement("CompanyName");
                            xmlDoc.WriteString(dtSiteDetails.Rows[0]["CompanyName"].ToString());
                            xmlDoc.WriteEndElement();
                            xmlDoc.WriteStartElement("SeAppDomain");
                            xmlDoc.WriteString(dtSiteDetails.Rows[0]["SeAppDomain"].ToString() + "/");
                            xmlDoc.WriteEndElement();
                            xmlDoc.WriteStartElement("Admin_EmailId");
                            xmlDoc.WriteString(dtSiteDetails.Rows[0]["Admin_EmailId"].ToString());
                            xmlDoc.WriteEndElement();
                            xmlDoc.WriteStartElement("ContactNo");
                            xmlDoc.WriteString(dtSiteDetails.Rows[0]["ContactNo"].ToString());
                            xmlDoc.WriteEndElement();
                            xmlDoc.WriteStartElement("SaAccountNo");
                            xmlDoc.WriteString(dtSiteDetails.Rows[0]["SaAccountNo"].ToString());
                            xmlDoc.WriteEndElement();
                            if (dtSiteDetails.Columns.Contains("APIStatus"))
                            {
                                for (int i = 0; i < dtSiteDetails.Rows.Count; i++)
                                {
                                    xmlDoc.WriteStartElement("GDS");
                                    xmlDoc.WriteStartElement("status");
                                    xmlDoc.WriteString(dtSiteDetails.Rows[i]["APIStatus"].ToString());
                                    xmlDoc.WriteEndElement();
                                    string gdsType = dtSiteDetails.Rows[i]["APIType"].ToString();
                                    apiArrayList.Add(dtSiteDetails.Rows[i]["APIName"].ToString());

                                    xmlDoc.WriteStartElement("Type");
                                    xmlDoc.WriteString(dtSiteDetails.Rows[i]["APIType"].ToString());
                                    xmlDoc.WriteEndElement();
                                    xmlDoc.WriteStartElement("API");
                                    xmlDoc.WriteString(dtSiteDetails.Rows[i]["APIName"].ToString());
                                    xmlDoc.WriteEndElement();
                                    // Rows of type "payment" reuse the same elements for payment
                                    // settings, marked by XML comments before userId, partnerId
                                    // and password. Every row gets the "target branch" comment
                                    // before pcc.
                                    if (gdsType == "payment") xmlDoc.WriteComment("shaInPassPhrase");
                                    xmlDoc.WriteStartElement("userId");
                                    xmlDoc.WriteString(dtSiteDetails.Rows[i]["APIUserID"].ToString());
                                    xmlDoc.WriteEndElement();
                                    xmlDoc.WriteComment("target branch");
                                    xmlDoc.WriteStartElement("pcc");
                                    xmlDoc.WriteString(dtSiteDetails.Rows[i]["OriginalIpcc"].ToString());
                                    xmlDoc.WriteEndElement();
                                    if (gdsType == "payment") xmlDoc.WriteComment("PSPID");
                                    xmlDoc.WriteStartElement("partnerId");
                                    xmlDoc.WriteString(dtSiteDetails.Rows[i]["APIUserName"].ToString());
                                    xmlDoc.WriteEndElement();
                                    if (gdsType == "payment") xmlDoc.WriteComment("shaOutPassPhrase");
                                    xmlDoc.WriteStartElement("password");
                                    xmlDoc.WriteString(dtSiteDetails.Rows[i]["APIPass"].ToString());
                                    xmlDoc.WriteEndElement();
                                    xmlDoc.WriteStartElement("URl");
                                    xmlDoc.WriteString(dtSiteDetails.Rows[i]["APIUrl"].ToString());
                                    xmlDoc.WriteEndElement();
                                    string TestMode = "";
                                    // TestMode is "false" only for the exact status "Live". Any
                                    // other status, including "live", gives "true".
                                    if (dtSiteDetails.Rows[i]["APIStatus"].ToString() == "Live")
                                    {
                                        TestMode = "false";
                                    }
                                    else
                                    {
                                        TestMode = "true";
                                    }
                                    xmlDoc.WriteStartElement("TestMode");
                                    xmlDoc.WriteString(TestMode);
                                    xmlDoc.WriteEndElement();
                                    xmlDoc.WriteStartElement("APICode");
                                    xmlDoc.WriteString(dtSiteDetails.Rows[i]["APICode"].ToString());
                                    xmlDoc.WriteEndElement();
                                    xmlDoc.WriteEndElement();
                                }
                            }
                            xmlDoc.WriteStartElement("sePaymentHandlerGateway");
                            xmlDoc.WriteString(dtSiteDetails.Rows[0]["sePaymentHandlerGateway"].ToString() + "/");
                            xmlDoc.WriteEndElement();
                            // PaymentGateway is always written as an empty element.
                            xmlDoc.WriteStartElement("PaymentGateway");
                            xmlDoc.WriteEndElement();

                            xmlDoc.WriteStartElement("gdsUrl");
                            xmlDoc.WriteString(dtSiteDetails.Rows[0]["gdsUrl"].ToString().Trim());
                            xmlDoc.WriteEndElement();
                            xmlDoc.WriteStartElement("termUrl");
                            xmlDoc.WriteString(dtSiteDetails.Rows[0]["termUrl"].ToString());
                            xmlDoc.WriteEndElement();
                            // currencyCode and currencySymbol are always written, and are left
                            // empty when the table lacks the column.
                            xmlDoc.WriteStartElement("currencyCode");
                            if (dtSiteDetails.Columns.Contains("currencyCode"))
                                xmlDoc.WriteString(dtSiteDetails.Rows[0]["currencyCode"].ToString().Trim());
                            xmlDoc.WriteEndElement();
                            xmlDoc.WriteStartElement("currencySymbol");
                            if (dtSiteDetails.Columns.Contains("currencySymbol"))
                                xmlDoc.WriteString(dtSiteDetails.Rows[0]["currencySymbol"].ToString());
                            xmlDoc.WriteEndElement();
                            xmlDoc.WriteEndElement();
                            xmlDoc.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exceptionHandler.WriteAPIError(ex.StackTrace);
            }
            #endregion
        }


        #endregion 

        /// <summary>
        /// Equality comparer for XElement that can be passed to LINQ methods taking an
        /// IEqualityComparer. Two elements are equal when their text values match, and the hash
        /// code comes from the element name.
        /// </summary>
        private class MyComparer : IEqualityComparer<XElement>
        {
            /// <summary>
            /// Value joins all descendant text, so &lt;a&gt;1&lt;/a&gt; and
            /// &lt;b&gt;&lt;c&gt;1&lt;/c&gt;&lt;/b&gt; both have the value "1" and compare equal
            /// here.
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

            public int GetHashCode(XElement obj)
            {
                return obj.Name.GetHashCode();
            }
        }
    }

}
