/*
 * Answers a fare search of up to four legs. The query arguments are flattened into a name=value
 * string and parsed back into a hashtable and instance fields. The request is then checked against
 * the configured partner credentials and a route list, and sent to each API code named in the
 * airApi setting. A per-request folder under the configured path, keyed by a session-based
 * user-hit id, holds the XML files the search back ends work with, and MergeTpMasterXml and
 * ConcatXmlString combine the back-end results into flightBookingFinalRes. Instance fields carry
 * state from step to step, so createUserHitFolder must run before userhitinsert and the searches,
 * and ConcatXmlString only after the API loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.IO;
using System.ServiceModel.Channels;
using System.Net;
using System.Transactions;
using System.Collections;
using System.Xml;
using System.Xml.Linq;
using System.Data;
using System.Configuration;
using System.Configuration.Assemblies;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Web;
using zenvoTo.meta_ExternalClick;
namespace zenvoTo
{
    /// <summary>
    /// Allowing ASP.NET compatibility makes HttpContext.Current, its Session, Server.MapPath and
    /// Request available, and createUserHitFolder, checkRouteListXml, ConcatXmlString and GetIP all
    /// read them.
    /// </summary>
    [System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Allowed)]
    public class MultiCity : IMultiCity
    {
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        string xmlPath;
        private string cabinClass;
        /// <summary>
        /// Raw result fragments from each back end; ConcatXmlString treats null and empty the same,
        /// as no result from that source.
        /// </summary>
        string flightBookingRes = "";
        string offlineFlightBookingRes = "";
        string sabreFlightBookingRes = "";
        /// <summary>
        /// Starts as null and is set only in the PC branch; ConcatXmlString uses it only when the
        /// other three results are all empty.
        /// </summary>
        string pcFlightBookingRes;
        /// <summary>
        /// Receives the merged result, then the wrapping element or an error text, and is finally
        /// parsed into the returned element.
        /// </summary>
        string flightBookingFinalRes = "";
        private string accountNo;
        string flightBookingRes2 = "";
        string flightBookingResStr = "";
        string journeyType;
        string DepartCode;
        string ArrivalCode;
        string DepartDate;
        /// <summary>
        /// Stays empty unless the PC branch has already run in the airApi loop, so a 1P call made
        /// before PC gets an empty return date.
        /// </summary>
        string ReturnDate = "";
        string AdtCount;
        string ChdCount;
        string Infcount;
        string CabinCode;
        string userHit;
        string partner;
        string password;
        string currency;
        string currencyCode;
        /// <summary>
        /// Filled by parsing searchStr; Add throws on a repeated name, and the outer catch turns
        /// that into the server error response.
        /// </summary>
        Hashtable hashSearchDetails = new Hashtable();
        Hashtable hashExternalDetails = new Hashtable();
        /// <summary>
        /// Replaced by a new instance before the second 1P call; ConcatXmlString later calls
        /// GetAirlineResponse on whichever instance is current at that point.
        /// </summary>
        private TP_MasterXmlFunctionMulti tp_MasterXmlFunction = new TP_MasterXmlFunctionMulti();
        string marketingMedia = "JR";
        string searchStr;
        /// <summary>
        /// The number of legs put into searchStr depends only on the dates, tested from date4 down
        /// to date2. For example, date3 set and date4 null gives three from/to/date groups, and any
        /// later leg is dropped even if its airports are given. The parameters partner, password
        /// and currency hide the fields of the same names, so the assignments below write to these
        /// parameters.
        /// </summary>
        public XmlElement GetSearchAirFareResponse(string from, string to, string date1, string from2, string to2, string date2, string from3, string to3, string date3, string from4, string to4, string date4, string adults, string children, string infants, string cabin, string partner, string password, string locale, string currency)
        {
            if (!Object.Equals(date4, null))
            {
                searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 + "&from2=" + from2 + "&to2=" + to2 + "&date2=" + date2 + "&from3=" + from3 + "&to3=" + to3 + "&date3=" + date3 + "&from4=" + from4 + "&to4=" + to4 + "&date4=" + date4 + "&adults=" + adults + "&children=" + children + "&infants=" + infants + "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale + "&currency=" + currency;
            }
            else if (!Object.Equals(date3, null))
            {
                searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 + "&from2=" + from2 + "&to2=" + to2 + "&date2=" + date2 + "&from3=" + from3 + "&to3=" + to3 + "&date3=" + date3 + "&adults=" + adults + "&children=" + children + "&infants=" + infants + "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale + "&currency=" + currency;
            }
            else if (!Object.Equals(date2, null))
            {
                searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 + "&from2=" + from2 + "&to2=" + to2 + "&date2=" + date2 + "&adults=" + adults + "&children=" + children + "&infants=" + infants + "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale + "&currency=" + currency;
            }
            else
            {
                searchStr = "from=" + from + "&to=" + to + "&date1=" + date1 + "&adults=" + adults + "&children=" + children + "&infants=" + infants + "&cabin=" + cabin + "&partner=" + partner + "&password=" + password + "&locale=" + locale + "&currency=" + currency;
            }

            // ipCheck returns true on every call, so the search always proceeds.
            if (ipCheck())
            {
                try
                {
                    accountNo = System.Configuration.ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString();
                    // Sets userHit as a side effect, and userhitinsert needs that value on the
                    // next line.
                    xmlPath = createUserHitFolder(accountNo);
                    // Records the search and may copy cached files into the new folder; it
                    // swallows its own exceptions, so a failure there does not stop the search.
                    userhitinsert(searchStr, userHit);
                    // An encoded separator would otherwise leave keys such as "amp;to" after the
                    // split.
                    if (searchStr.Contains("&amp;"))
                        searchStr = searchStr.Replace("&amp;", "&");
                    // Splits into name=value pairs, for example "from=AAA&to=BBB" gives from→AAA
                    // and to→BBB. A pair without '=' makes details[1] throw, and the catch below
                    // then returns the server error.
                    string[] name = searchStr.Split('&');
                    if (name.Length > 0)
                    {
                        for (int i = 0; i < name.Length; i++)
                        {
                            string[] details = name[i].Split('=');
                            hashSearchDetails.Add(details[0], details[1]);
                        }
                        // Only the first leg is read into fields; the later legs reach
                        // GetMaster_tp through hashSearchDetails.
                        DepartCode = hashSearchDetails["from"].ToString();
                        ArrivalCode = hashSearchDetails["to"].ToString();
                        // DateTime.Parse uses the current culture, and the date is normalised to
                        // yyyy-MM-dd for the 1P calls.
                        DepartDate = DateTime.Parse(hashSearchDetails["date1"].ToString()).ToString("yyyy-MM-dd");

                        AdtCount = hashSearchDetails["adults"].ToString();
                        if (searchStr.Contains("children"))
                            ChdCount = hashSearchDetails["children"].ToString();
                        else
                            ChdCount = "0";
                        if (searchStr.Contains("infants"))
                            Infcount = hashSearchDetails["infants"].ToString();
                        else
                            Infcount = "0";
                        // Upper-cased so that checkRouteListXml and the cabin mapping in
                        // ConcatXmlString can compare against single capital letters.
                        CabinCode = hashSearchDetails["cabin"].ToString().ToUpper();
                        partner = hashSearchDetails["partner"].ToString();
                        password = hashSearchDetails["password"].ToString();
                        currency = hashSearchDetails["currency"].ToString();
                        // Kept separately because ConcatXmlString passes currencyCode, not
                        // currency, to GetAirlineResponse.
                        currencyCode = hashSearchDetails["currency"].ToString();

                        // Both values must match the configured pair exactly; otherwise no back
                        // end is called and the invalid-credentials fault is returned.
                        if (partner == System.Configuration.ConfigurationManager.AppSettings["jetRadarPartner"].ToString() && password == System.Configuration.ConfigurationManager.AppSettings["jetRadarPassword"].ToString())
                        {
                            if (checkRouteListXml())
                            {
                                // Codes are processed in list order and matched exactly, so an
                                // unknown code, or one with spaces around it, is skipped.
                                string[] airApi = System.Configuration.ConfigurationManager.AppSettings["airApi"].Split(',');

                                for (int j = 0; j <= airApi.Length - 1; j++)
                                {
                                    if (airApi[j] == "1P")
                                    {
                                        journeyType = "O";
                                        // First 1P search, always one-way, with null as the last
                                        // argument.
                                        flightBookingRes = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, currency, hashSearchDetails, null);

                                        // Second 1P search on a new instance with true as the last
                                        // argument. Its result is kept only if it is non-null and
                                        // has no faultError element; a kept result then triggers
                                        // the merge of the two master files.
                                        tp_MasterXmlFunction = new TP_MasterXmlFunctionMulti(); flightBookingRes2 = tp_MasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, currency, hashSearchDetails, true);
                                        if (!Object.Equals(flightBookingRes2, null))
                                        {
                                            if (flightBookingRes2.Contains("<faultError>") == false)
                                            {
                                                // MergeTpMasterXml sets flightBookingRes2 back to
                                                // null when either master file is missing, which
                                                // removes it from ConcatXmlString.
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
                                    else if (airApi[j] == "PC")
                                    {
                                        // Overwrites the shared DepartDate with dd/MM/yyyy, so any
                                        // API listed after PC, and GetAirlineResponse in
                                        // ConcatXmlString, receive this format.
                                        DepartDate = DateTime.Parse(hashSearchDetails["date1"].ToString()).ToString("dd/MM/yyyy");
                                        PC_MasterXmlFunctionJetRadar pcMasterXmlFunction = new PC_MasterXmlFunctionJetRadar();
                                        // PC is sent only the first leg's airports; when date2
                                        // exists it is treated as the return date of a round trip,
                                        // "R", otherwise the trip is one-way.
                                        if (searchStr.Contains("date2"))
                                        {
                                            journeyType = "R";
                                            ReturnDate = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("dd/MM/yyyy");
                                            pcFlightBookingRes = pcMasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);
                                        }
                                        else
                                        {
                                            journeyType = "O";
                                            pcFlightBookingRes = pcMasterXmlFunction.GetMaster_tp(DepartDate, ReturnDate, DepartCode, ArrivalCode, CabinCode, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), journeyType, xmlPath, userHit, marketingMedia, accountNo, true);

                                        }
                                    }
                                }
                                // Must follow the loop, since it reads every result field set
                                // inside it.
                                ConcatXmlString();

                                // A case-sensitive substring test on the whole merged string: any
                                // occurrence of "flight" selects the variants wrapper, otherwise,
                                // for example with only a fault fragment or nothing at all,
                                // MasterDetails is used.
                                if (flightBookingFinalRes.Contains("flight"))
                                {
                                    flightBookingFinalRes = "<variants>" + flightBookingFinalRes + "</variants>";
                                }
                                else
                                {
                                    flightBookingFinalRes = "<MasterDetails>" + flightBookingFinalRes + "</MasterDetails>";
                                }
                            }
                            else
                            {
                                // checkRouteListXml also returns false when the route file cannot
                                // be read, so a read error is reported here as a missing route.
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
                    // Only the stack trace is logged, and the caller receives a generic fault
                    // element.
                    exceptionHandler.WriteApplicationError(ex.StackTrace);
                    flightBookingFinalRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                }
            }
            else
            {
                flightBookingFinalRes = "Access Restricted";
            }
            // The chosen string is parsed, and its root element is what the service returns.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(flightBookingFinalRes);
            return doc.DocumentElement;
        }
        /// <summary>
        /// creates a folder for searching user and initialize those variables
        /// </summary>
        /// <param name="accountNo"></param>
        /// <returns></returns>
        private string createUserHitFolder(string accountNo)
        {
            // userHit is a shared field, and setting it here fixes the id that later steps use for
            // files and the click record.
            userHit = "";
            // Parts are joined without padding: day 45, hour 9, minute 5 and millisecond 30 give
            // "459530".
            string dateVal = System.DateTime.Now.DayOfYear.ToString() + System.DateTime.Now.Hour.ToString() + System.DateTime.Now.Minute.ToString() + System.DateTime.Now.Millisecond.ToString();
            userHit = System.Web.HttpContext.Current.Session.SessionID.ToString() + dateVal.ToString();
            // The folder is configured path + /xmlfiles/ + account number + / + user hit; all
            // search files for this request go here.
            xmlPath = System.Configuration.ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
            bool folderExists = Directory.Exists(System.Configuration.ConfigurationManager.AppSettings["path"].ToString() + xmlPath);
            if (!folderExists)
            {
                // CreateDirectory also creates any missing parent folders.
                System.IO.Directory.CreateDirectory(xmlPath);
            }
            return xmlPath;
        }
        /// <summary>
        /// for checking ip
        /// </summary>
        /// <returns></returns>
        protected bool ipCheck()
        {
            // The flag is fixed at true and no check is made.
            bool IsIPOk = true;
            return IsIPOk;
        }
        /// <summary>
        /// checking the route list xml
        /// </summary>
        /// <returns></returns>
        private bool checkRouteListXml()
        {
            bool flag = false;
            string cabinClassStr = "";
            // Maps the cabin letter to the name used in the route file; any other code leaves an
            // empty name, which matches only entries with an empty Cabin.
            if (CabinCode == "C")
                cabinClassStr = "Business";
            else if (CabinCode == "Y")
                cabinClassStr = "Economy";
            else if (CabinCode == "F")
                cabinClassStr = "First";
            else if (CabinCode == "P")
                cabinClassStr = "PremiumEconomy";
            try
            {
                // The route file is found through Server.MapPath, so a live HTTP context is
                // required.
                var xDoc = XDocument.Load(HttpContext.Current.Server.MapPath("~/xmlfiles/MasterDetailsXML/RouteListDetails.xml"));
                // Value joins all text inside NewDataSet, so a file with no text at all allows
                // every route.
                if (xDoc.Element("NewDataSet").Value != "")
                {
                    // Origin and destination are compared without regard to case; an entry with an
                    // empty Cabin accepts any cabin.
                    var Itineraries = xDoc.Descendants("RouteList").Where(xItinerary => xItinerary.Element("Origin").Value.ToUpper() == DepartCode.ToUpper() && xItinerary.Element("Destination").Value.ToUpper() == ArrivalCode.ToUpper() && (xItinerary.Element("Cabin").Value.ToUpper() == cabinClassStr.ToUpper() || xItinerary.Element("Cabin").Value == ""));
                    if (Itineraries.Any())
                        flag = true;
                    else
                        flag = false;
                }
                else
                    flag = true;
            }
            catch (Exception ex)
            {
                // Any load or parse error, including a RouteList entry missing one of the three
                // elements, logs and rejects the route.
                exceptionHandler.WriteApplicationError(ex.StackTrace);
                flag = false;
            }
            return flag;
        }
        /// <summary>
        /// concatenates all api searched xmls and make a final response
        /// </summary>
        void ConcatXmlString()
        {
            // Branches cover each mix of empty and non-empty results from the three sources; the
            // first match wins, and PC is reached only after every other combination fails.
            if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // Each fragment may hold several top-level elements, so it is wrapped in one root
                // to make it parseable.
                string strXmlSG = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";               
                string strXmlITSolv = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string strXmlITSolv2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xDocITS = XDocument.Parse(strXmlITSolv);
                XDocument xDocSG = XDocument.Parse(strXmlSG);
                XDocument xDocITS2 = XDocument.Parse(strXmlITSolv2);
                StringBuilder sb = new StringBuilder();
                // Union keeps the first occurrence in order, here the sabre elements first, and
                // drops later elements that MyComparer treats as equal.
                var resultSet = xDocSG.Root.Elements().Union(xDocITS.Root.Elements(), new MyComparer()).Union(xDocITS2.Root.Elements(), new MyComparer());
                foreach (XElement product in resultSet)
                {
                    sb.Append(product);
                }
                flightBookingFinalRes = sb.ToString();

            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string strXmlITSolv = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                string strXmlITSolv2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xDocITS = XDocument.Parse(strXmlITSolv);
                XDocument xDocITS2 = XDocument.Parse(strXmlITSolv2);
                StringBuilder sb = new StringBuilder();
                // Without sabre results the second 1P result comes first, so its elements win over
                // matching ones from the first search.
                var resultSet = xDocITS2.Root.Elements().Union(xDocITS.Root.Elements(), new MyComparer());

                foreach (XElement product in resultSet)
                {
                    sb.Append(product);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && !String.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string strXmlSG = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";
                string strXmlITSolv = "<FlightResult>" + flightBookingRes + "</FlightResult>";
                XDocument xDocITS = XDocument.Parse(strXmlITSolv);
                XDocument xDocSG = XDocument.Parse(strXmlSG);
                StringBuilder sb = new StringBuilder();
                var resultSet = xDocSG.Root.Elements().Union(xDocITS.Root.Elements(), new MyComparer());
                foreach (XElement product in resultSet)
                {
                    sb.Append(product);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else if (string.IsNullOrEmpty(flightBookingRes) && !string.IsNullOrEmpty(flightBookingRes2) && !string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                string strXmlSG = "<FlightResult>" + sabreFlightBookingRes + "</FlightResult>";                
                string strXmlITSolv2 = "<FlightResult>" + flightBookingRes2 + "</FlightResult>";
                XDocument xDocITS2 = XDocument.Parse(strXmlITSolv2);
                XDocument xDocSG = XDocument.Parse(strXmlSG);
                StringBuilder sb = new StringBuilder();
                var resultSet = xDocSG.Root.Elements().Union(xDocITS2.Root.Elements(), new MyComparer());
                foreach (XElement product in resultSet)
                {
                    sb.Append(product);
                }
                flightBookingFinalRes = sb.ToString();
            }
            else if (!string.IsNullOrEmpty(flightBookingRes) && string.IsNullOrEmpty(flightBookingRes2) && string.IsNullOrEmpty(sabreFlightBookingRes))
            {
                // A single source is passed through unparsed, so no de-duplication happens in the
                // single-source branches.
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
    // When every source is empty, flightBookingFinalRes keeps its previous value, an empty string
    // on a new instance.
    flightBookingFinalRes = pcFlightBookingRes;
}
            //cache airline api
            if (!Object.Equals(HttpContext.Current.Session["airine"], null))
            {
                Hashtable hashAirine = new Hashtable();
                hashAirine = HttpContext.Current.Session["airine"] as Hashtable;
                // Stores the same table back under the same key; nothing in it is changed here.
                HttpContext.Current.Session["airine"] = hashAirine;
                string cabinClass = "";
                // Maps both long and short cabin codes to one letter for GetAirlineResponse; any
                // other code passes an empty class.
                if (CabinCode == "BIZ" || CabinCode == "J" || CabinCode == "C")
                {
                    cabinClass = "J";
                }
                else if (CabinCode == "ECO" || CabinCode == "Y")
                {
                    cabinClass = "Y";
                }
                else if (CabinCode == "FST" || CabinCode == "F")
                {
                    cabinClass = "F";
                }
                else if (CabinCode == "FLX" || CabinCode == "P")
                {
                    cabinClass = "P";
                }
                StringBuilder sb = new StringBuilder();
                sb.Append(flightBookingFinalRes);
                string dateStr = "";
                // A return date is sent only for round trips, which only the PC branch sets.
                if (journeyType == "R")
                    dateStr = DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd");
                // Uses whatever format DepartDate had last, which depends on whether the PC branch
                // ran.
                string myflightBookingRes = tp_MasterXmlFunction.GetAirlineResponse(DepartCode, ArrivalCode, DepartDate, dateStr, cabinClass, int.Parse(AdtCount), int.Parse(ChdCount), int.Parse(Infcount), marketingMedia, journeyType, userHit, currencyCode);
                string strXml2 = "<FlightResult>" + myflightBookingRes + "</FlightResult>";
                XDocument xDoc2 = XDocument.Parse(strXml2);
                // The airline results are appended after the merged results with no duplicate
                // check.
                foreach (XElement info in xDoc2.Root.Elements())
                {
                    sb.Append(info);
                }
                flightBookingFinalRes = sb.ToString();
                // PaxInfo.xml is written only when the folder has no MasterAirDetails_TP.xml.
                if (!File.Exists(xmlPath + "/MasterAirDetails_TP.xml"))
                {
                    System.Xml.XmlTextWriter textWritterPaxInfo = new System.Xml.XmlTextWriter(xmlPath + "/PaxInfo.xml", null);
                    textWritterPaxInfo.Formatting = System.Xml.Formatting.Indented;
                    textWritterPaxInfo.WriteStartDocument();
                    textWritterPaxInfo.WriteStartElement("PaxInfo");
                    textWritterPaxInfo.WriteStartElement("AdtCount");
                    textWritterPaxInfo.WriteString(hashSearchDetails["adults"].ToString());
                    textWritterPaxInfo.WriteEndElement();
                    textWritterPaxInfo.WriteStartElement("ChdCount");
                    // Zero children or infants are written as empty text rather than "0".
                    textWritterPaxInfo.WriteString(ChdCount == "0" ? "" : ChdCount);
                    textWritterPaxInfo.WriteEndElement();
                    textWritterPaxInfo.WriteStartElement("InfCount");
                    textWritterPaxInfo.WriteString(Infcount == "0" ? "" : Infcount);
                    textWritterPaxInfo.WriteEndElement();
                    textWritterPaxInfo.WriteEndElement();
                    textWritterPaxInfo.WriteEndDocument();
                    // Close flushes the indented document to disk.
                    textWritterPaxInfo.Close();
                }
            }
        }
        /// <summary>
        /// merge tp_master xmlls
        /// </summary>
        /// <param name="xmlPath"></param>
        private void MergeTpMasterXml(string xmlPath)
        {
            try
            {
                // The _OFF file's itineraries are merged into the main master file, which is
                // overwritten in place.
                string mergeTo = xmlPath + "/MasterAirDetails_TP.xml";
                string mergeFrom = xmlPath + "/MasterAirDetails_TP_OFF.xml";
                if (File.Exists(mergeTo) && File.Exists(mergeFrom))
                {
                    System.Xml.XmlDocument doc1 = new XmlDocument();
                    doc1.Load(mergeTo);
                    System.Xml.XmlDocument doc2 = new XmlDocument();
                    doc2.Load(mergeFrom);
                    System.Xml.XmlNode masternode = doc2.SelectSingleNode("/MasterDetails");
                    // The XPath is absolute, so it selects ItineraryDetails directly under the
                    // MasterDetails root of doc2.
                    foreach (XmlNode node in masternode.SelectNodes("/MasterDetails/ItineraryDetails"))
                    {
                        // ImportNode with deep copy is needed because nodes from doc2 cannot be
                        // appended to doc1 directly.
                        doc1.DocumentElement.AppendChild(doc1.ImportNode(node, true));
                    }
                    doc1.Save(mergeTo);
                }
                else
                {
                    // If either file is missing, the second 1P result is discarded so that
                    // ConcatXmlString ignores it.
                    flightBookingRes2 = null;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; flightBookingRes2 keeps its value in that case.
                exceptionHandler.WriteApplicationError(ex.Message + "==================" + ex.StackTrace);
            }
        }
        /// <summary>
        /// inserting user hit
        /// </summary>
        /// <param name="searchStr"></param>
        /// <param name="userHit"></param>
        public void userhitinsert(string searchStr, string userHit)
        {
            try
            {
                // Parses the same query again into hashExternalDetails, and all exceptions are
                // swallowed at the end, so a failed record never affects the search response.
                ExternalClick externalClick = new ExternalClick();
                ExternalClickHelper helper = new ExternalClickHelper();
                if (searchStr.Contains("&amp;"))
                    searchStr = searchStr.Replace("&amp;", "&");
                string[] nameVal = searchStr.Split('&');
                if (nameVal.Length > 0)
                {
                    for (int i = 0; i < nameVal.Length; i++)
                    {
                        string[] details = nameVal[i].Split('=');
                        // A repeated name throws here and ends the whole insert silently.
                        hashExternalDetails.Add(details[0], details[1]);
                    }
                    externalClick.Origin = hashExternalDetails["from"].ToString();
                    externalClick.Destination = hashExternalDetails["to"].ToString();
                    externalClick.DepartDate = DateTime.Parse(hashExternalDetails["date1"].ToString());

                    externalClick.Adt = int.Parse(hashExternalDetails["adults"].ToString());
                    if (searchStr.Contains("children"))
                        externalClick.Chd = int.Parse(hashExternalDetails["children"].ToString());
                    else
                        externalClick.Chd = 0;
                    if (searchStr.Contains("infants"))
                        externalClick.Inf = int.Parse(hashExternalDetails["infants"].ToString());
                    else
                        externalClick.Inf = 0;
                    externalClick.Class = hashExternalDetails["cabin"].ToString().ToUpper();
                    // A trip counts as a round trip whenever date2 is present, so a multi-city
                    // search is recorded as "R" with the second leg's date as its return.
                    if (searchStr.Contains("date2"))
                    {
                        externalClick.ReturnDate = DateTime.Parse(hashExternalDetails["date2"].ToString());
                        externalClick.jType = "R";
                    }
                    else
                    {
                        externalClick.jType = "O";
                    }
                    externalClick.websiteId = System.Configuration.ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString();
                    externalClick.User_IPadress = GetIP();
                    externalClick.userhit = userHit;
                    // Mode 'I' is passed as @mode to the click procedure.
                    externalClick.mode = 'I';
                    helper.ExternalClick_InsertDeleteSelect(externalClick);
                    // The cache lookup runs only when the setting is the exact lowercase string
                    // "true".
                    if (System.Configuration.ConfigurationManager.AppSettings["isCacheFare"].ToString() == "true")
                    {
                        // gdsType is never set here, so the procedure receives null for it.
                        System.Data.DataTable dt = helper.CacheGDS_InsertSelect(externalClick);
                        if (!Object.Equals(dt, null))
                        {
                            if (dt.Rows.Count > 0)
                            {
                                // The first returned row gives an earlier user hit whose XML files
                                // are copied into this request's folder.
                                string matchUserHit = dt.Rows[0]["userHit"].ToString();
                                //copy xml file
                                CommonFunction.CopyXmlToNewUserHit(matchUserHit, externalClick.websiteId, userHit);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// returns ip address
        /// </summary>
        /// <returns></returns>
        private string GetIP()
        {
            string address = "";
            try
            {
                // Any failure to read the request address yields an empty string instead of an
                // exception.
                address = System.Convert.ToString(HttpContext.Current.Request.UserHostAddress);
            }
            catch (Exception)
            {
                address = "";
            }
            return address;
        }
        /// <summary>
        /// Union hashes by element name and then compares text, so two elements count as duplicates
        /// only when they share a name and their full text Value, including all descendant text, is
        /// equal.
        /// </summary>
        private class MyComparer : IEqualityComparer<XElement>
        {
            public bool Equals(XElement x, XElement y)
            {
                // Attributes and child structure are ignored; only the concatenated text is
                // compared.
                if (x.Value == y.Value)
                {
                    return true;
                }
                return false;
            }

            public int GetHashCode(XElement obj)
            {
                // Hashing by name alone is consistent with Equals, because equal values are
                // compared only within the same hash bucket.
                return obj.Name.GetHashCode();
            }
        }
    }
}
