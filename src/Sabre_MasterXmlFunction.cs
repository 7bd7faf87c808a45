/*
 * Runs a flight search through the Sabre connection and turns the low-fare response into two
 * outputs: an indented MasterAirDetails XML file under xmlPath, and a returned string of <flight>
 * elements for itineraries priced above 200. getSabreMasterXmlFunction copies the search into
 * fields, checks a retry-after time kept in sbreResponseCheck.xml, opens a session, sends the
 * low-fare request and passes the response to getMasterXml. For each PricedItinerary,
 * GetLowFareTableDetails reloads the per-passenger and per-direction DataSet fields, getMasterXml
 * writes from them, and createMomondoMasterXml with getFeesString appends a flight entry. Methods
 * share state through instance fields, so one instance carries values from call to call.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Data;
using Core.Common;
using zenvoTo;

/// <summary>
/// Methods pass most data through fields rather than arguments. The public entry point must run
/// first, because getMasterXml and createMomondoMasterXml read depCityCode, websiteId,
/// cabinClassStr, userHitStr, currencyCode and the landing fields that only that method sets.
/// </summary>
public class Sabre_MasterXmlFunction
{
    /// <summary>
    /// Used at three steps of a search. CreateSessionRQ and Create_OTA_AirLowFareSearchLLSRQ run
    /// before the matching *_Req.xml file is loaded from xmlPath, and GetResponseDocument turns the
    /// raw low-fare response into the XmlDocument that getMasterXml walks.
    /// </summary>
    SabreDecompressResult sabreDecompressResult = new SabreDecompressResult(null);
    /// <summary>
    /// Logging sink for the three outer catch blocks. After logging, each returns a fallback (the
    /// current flightBookingRes, or false) instead of rethrowing.
    /// </summary>
    ExceptionHandler exceptionHander = new ExceptionHandler();

    private string xmlPath;
    /// <summary>
    /// Filled from the session response by DataSet schema inference. The security token is read
    /// from the BinarySecurityToken table that inference creates.
    /// </summary>
    private DataSet dsSessionRQ = new DataSet();
    private DataSet dsAirAvail = new DataSet();    
    /// <summary>
    /// Search parameters copied in by getSabreMasterXmlFunction. adt, chd and inf stay strings:
    /// they are compared with "0" as text and parsed only where counts are multiplied. cabinCode is
    /// the one-letter code derived from cabinClassCode.
    /// </summary>
    private string depDate;
    private string retDate;
    private string depCityCode;
    private string arrCityCode;
    private string jType;
    private string adt;
    private string chd;
    private string inf;
    private string cabinCode;
    private string userHit;
    private string securityToken;
    /// <summary>
    /// Suffix of the MasterAirDetails_{searchStrType}.xml file name. It is set only when the
    /// throttle check lets the search go ahead, so a skipped call leaves the previous value in
    /// place.
    /// </summary>
    private string searchStrType = "";


    /// <summary>
    /// Position of the next AirItineraryPricingInfo child within the current itinerary. 0 loads
    /// dsAdtPricingInfo, 1 loads the child or infant set, and 2 loads the infant set.
    /// </summary>
    private int pricingInfoCount;
    /// <summary>
    /// Pricing for the current itinerary, one DataSet per passenger type. GetLowFareTableDetails
    /// replaces them at the start of each call, so tables from one itinerary never carry over into
    /// the next.
    /// </summary>
    private DataSet dsAdtPricingInfo = new DataSet();
    private DataSet dsChdPricingInfo = new DataSet();
    private DataSet dsInfPricingInfo = new DataSet();

    /// <summary>
    /// Counts OriginDestinationOption children. The first loads dsDepartItinerary, the second loads
    /// dsReturnItinerary, and later ones are counted but not loaded.
    /// </summary>
    private int itineraryCount ;
    /// <summary>
    /// Outbound and return legs of the current itinerary. Each FlightSegment row is matched by
    /// position to rows in OperatingAirline, OriginLocation, DestinationLocation, Equipment and
    /// MarketingAirline.
    /// </summary>
    private DataSet dsDepartItinerary = new DataSet();
    private DataSet dsReturnItinerary = new DataSet();

    /// <summary>
    /// Number of itineraries written so far in the current getMasterXml run. It restarts at 0 there
    /// and forms the numeric part of each sb_ or so_ index.
    /// </summary>
    private int rowCount;
    /// <summary>
    /// TotalAmount attribute of the current PricedItinerary. It is kept as text and parsed with
    /// decimal.Parse when totals are written.
    /// </summary>
    private string totalAmt;

    /// <summary>
    /// Filled by getTotalMarkupValue: the three per-passenger markups come back by ref, and
    /// totalMarkup is its return value. TotAmount in the file uses the per-passenger values times
    /// the counts, while momondoTotAmt uses totalMarkup.
    /// </summary>
    private decimal adtMarkup = 0, chdMarkup = 0, infMarkup = 0, totalMarkup = 0;
    /// <summary>
    /// Supplies the arrival-country lookup and the markup calculation used for every itinerary.
    /// </summary>
    Markup_Function markup_function = new Markup_Function();

    /// <summary>
    /// Read from the accountNo setting. It is sent with the session and low-fare requests and
    /// passed to the markup lookup.
    /// </summary>
    private string websiteId;
    /// <summary>
    /// Return value of getSabreMasterXmlFunction: the flight string, a faultError element, or, when
    /// the search is skipped or stops before a result, whatever the field already held (null on a
    /// new instance).
    /// </summary>
    private string flightBookingRes;
    /// <summary>
    /// cabinClassCode keeps the raw request value (BIZ, ECO, FST, FLX) and goes into each flight's
    /// class element. cabinClassStr is the display name used in legs and the landing query.
    /// countryStr is the part after the hyphen of getCountryName, or "0".
    /// </summary>
    private string cabinClassCode;
    private string cabinClassStr;
    private string userHitStr;
    private string countryStr;

    /// <summary>
    /// Per-itinerary values for the flight string, reset at the start of each itinerary.
    /// momondoFinalMaster is also the out result of getMasterXml.
    /// </summary>
    private string momondoTotAmt;
    private string momondoAirlineCode;
    private string momondoFinalMaster;
    /// <summary>
    /// Accumulates &lt;fee&gt; elements. createMomondoMasterXml clears it before getFeesString
    /// appends, so each flight carries only its own fees.
    /// </summary>
    private string feeStr;
    private string currencyCode;
    /// <summary>
    /// Concatenation of every &lt;flight&gt; element built so far. It starts null, and C# string
    /// concatenation treats null as empty, so the first += yields only the new element.
    /// </summary>
    private string momondoMasterXmlStr;

    /// <summary>
    /// landingUrl is the configured base, and landingUrlStr is that base plus one itinerary's
    /// encrypted query. landingWebsiteId is the websiteId=accountNo pair that starts the query.
    /// </summary>
    private string landingUrl;
    private string landingUrlStr;
    private string landingWebsiteId;
    /// <summary>
    /// Encrypts the landing query string before it is appended to landingUrl.
    /// </summary>
    Encrypt encrypt = new Encrypt();

    /// <summary>
    /// encryptUrlStr holds the encrypted query for the current flight. indexIdStr is the index
    /// attribute shared by the file node and the landing URL.
    /// </summary>
    private string encryptUrlStr;
    private string indexIdStr;

    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    /// <summary>
    /// Offline fares and the online flag. getMasterXml resets them at the start of each itinerary,
    /// setting isOnlineFare to true.
    /// </summary>
    private decimal adtOfflineFare=0, chdOfflineFare=0, infOfflineFare=0;
    private bool isOnlineFare=true;

    public Sabre_MasterXmlFunction()
    {
    }

    /// <summary>
    /// Runs one search and returns the flight string or a faultError element. Parameters are copied
    /// into fields first because the writing methods read them from there. The search is skipped
    /// while the time in sbreResponseCheck.xml lies in the future, and a low-fare response without
    /// "Complete" pushes that time forward. Any exception inside the try is logged and the current
    /// flightBookingRes is returned.
    /// </summary>
    public string getSabreMasterXmlFunction(string userHit, string searchStr, string DepartCode, string ArrivalCode,
            string DepartDate, string ReturnDate, string AdtCount, string ChdCount, string Infcount, string cabinClass,
            string journeyType, string xmlPath, string marketingMediaMasterXml)
    {
        depCityCode = DepartCode;
        arrCityCode = ArrivalCode;
        retDate = ReturnDate;
        // These reads run before the try. If accountNo, landingUrl or currencyCode is absent, the
        // AppSettings indexer returns null and ToString throws straight to the caller instead of
        // being logged.
        websiteId = ConfigurationManager.AppSettings["accountNo"].ToString();
        depDate = DepartDate;
        adt = AdtCount;
        chd = ChdCount;
        inf = Infcount;
        jType = journeyType;
        cabinClassCode = cabinClass;
        landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + ConfigurationManager.AppSettings["accountNo"].ToString();
        userHitStr = userHit;
        currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();

        // Maps the requested cabin to the display name used in legs and landing URLs and to the
        // one-letter code sent in the low-fare request and the markup lookup: BIZ gives Business
        // and J, ECO gives Economy and Y, FST gives First and F, FLX gives PremiumEconomy and P.
        // Any other value leaves both fields as they were, which is null on a new instance.
        if (cabinClassCode == "BIZ")
        {
            cabinClassStr = "Business";
            cabinCode = "J";
        }
        else if (cabinClassCode == "ECO")
        {
            cabinClassStr = "Economy";
            cabinCode = "Y";
        }
        else if (cabinClassCode == "FST")
        {
            cabinClassStr = "First";
            cabinCode = "F";
        }
        else if (cabinClassCode == "FLX")
        {
            cabinClassStr = "PremiumEconomy";
            cabinCode = "P";
        }
        try
        {
            // nextResponseTime is the earliest time another search may be sent. It is read from
            // the responsefailedTime node of sbreResponseCheck.xml and stays empty when that file
            // does not exist.
            string nextResponseTime = "";
            bool isexis = File.Exists(HttpContext.Current.Server.MapPath("~/xmlfiles/sbreResponseCheck.xml"));
            if (isexis)
            {
                XmlDocument responsefailedTimexmlDoc = new XmlDocument();
                responsefailedTimexmlDoc.Load(HttpContext.Current.Server.MapPath("~/xmlfiles/sbreResponseCheck.xml"));

                XmlNode responsefailedTime = responsefailedTimexmlDoc.SelectSingleNode("//responsefailedTime");
                // If the file has no responsefailedTime node, SelectSingleNode returns null and
                // this line throws. The catch then logs the error and returns the current
                // flightBookingRes.
                nextResponseTime = responsefailedTime.InnerText;
            }
            // An empty time becomes yesterday, which always passes the check below. The value is
            // written with ToString and read with Convert.ToDateTime, both in the current culture,
            // so it round-trips.
            if (nextResponseTime == "")
            {
                var myDate = DateTime.Now;
                myDate = myDate.AddDays(-1d);
                nextResponseTime = myDate.ToString();
            }

            // A search runs only when now is later than the stored time. Otherwise nothing is sent
            // and flightBookingRes comes back unchanged. Example: a stored time ten minutes ahead
            // makes calls skip the search for those ten minutes.
            if (DateTime.Now > Convert.ToDateTime(nextResponseTime))
            {

                // Set here so the MasterAirDetails file written by getMasterXml is named after
                // this search.
                searchStrType = searchStr;
                SabreApi.Connection.CSharp.Connection con = new SabreApi.Connection.CSharp.Connection();

                // CreateSessionRQ runs before createSessionRQ_Req.xml is loaded from xmlPath, and
                // the loaded document is what SendRequest sends, so these steps must stay in this
                // order.
                sabreDecompressResult.CreateSessionRQ(userHit, websiteId);
                XmlDocument createSessionReqXmlDoc = new XmlDocument();
                createSessionReqXmlDoc.Load(xmlPath + "/createSessionRQ_Req.xml");
                string createSessionRes = con.SendRequest(createSessionReqXmlDoc);

                // Success is judged by a plain substring test on the raw response. Only an
                // approved response is parsed, saved as createSessionRQ_Res.xml and read into
                // dsSessionRQ.
                if (createSessionRes.ToString().Contains("Approved"))
                {
                    XmlDocument createSessionResXmlDoc = new XmlDocument();
                    createSessionResXmlDoc.LoadXml(createSessionRes);
                    createSessionResXmlDoc.Save(xmlPath + "/createSessionRQ_Res.xml");

                    // ReadXml infers tables from element names, and the token element's text lands
                    // in a column named BinarySecurityToken_Text. If the response has no such
                    // element, Tables["BinarySecurityToken"] is null and the Rows access below
                    // throws into the catch.
                    dsSessionRQ.ReadXml(XmlReader.Create(new System.IO.StringReader(createSessionRes)));
                    if (!Object.Equals(dsSessionRQ, null))
                    {

                        if (dsSessionRQ.Tables["BinarySecurityToken"].Rows.Count > 0)
                        {
                            // The token is kept in the field for the low-fare request and also in
                            // the ASP.NET session under securityToken. A successful getMasterXml
                            // later abandons that session.
                            securityToken = dsSessionRQ.Tables["BinarySecurityToken"].Rows[0]["BinarySecurityToken_Text"].ToString();
                            System.Web.HttpContext.Current.Session["securityToken"] = securityToken;

                            // The same ordering rule as the session step applies. The request file
                            // is loaded from xmlPath after this call, which receives the token,
                            // route, dates, one-letter cabin, passenger counts and site.
                            sabreDecompressResult.Create_OTA_AirLowFareSearchLLSRQ(userHit, securityToken, depCityCode, arrCityCode, jType, depDate, retDate, cabinCode, adt, chd, inf, websiteId, xmlPath);
                            XmlDocument otaAirLowFareReqXmlDoc = new XmlDocument();
                            otaAirLowFareReqXmlDoc.Load(xmlPath + "/OTA_AirLowFareSearchLLSRQ_Req.xml");
                            string otaAirLowFareRes = con.SendRequest(otaAirLowFareReqXmlDoc);
                            // A response containing "Complete" is saved as
                            // OTA_AirLowFareSearchLLSRQ_Res.xml and converted. Any other response
                            // counts as a failure that delays later searches.
                            if (otaAirLowFareRes.Contains("Complete"))
                            {
                                XmlDocument otaAirLowFareResXmlDoc = new XmlDocument();
                                otaAirLowFareResXmlDoc.LoadXml(otaAirLowFareRes);
                                otaAirLowFareResXmlDoc.Save(xmlPath + "/OTA_AirLowFareSearchLLSRQ_Res.xml");

                                string marketingMediaMasterXmlString = marketingMediaMasterXml;
                                // getMasterXml returns false on any exception it catches. On
                                // success, momondoFinalMaster holds momondoMasterXmlStr, which is
                                // returned unless it equals the empty string.
                                if (getMasterXml(otaAirLowFareRes, adt, chd, inf, jType, cabinCode, xmlPath, out momondoFinalMaster, marketingMediaMasterXmlString))
                                {
                                    if (momondoFinalMaster != "")
                                        flightBookingRes = momondoFinalMaster;
                                    else
                                        flightBookingRes = "<faultError>Server error!!</faultError>";
                                }
                                else
                                {
                                    // A false result means getMasterXml has already logged an
                                    // exception source and may have left a partly written file.
                                    flightBookingRes = "<faultError>Server error!!</faultError>";
                                }
                            }
                            else
                            {
                                // Pushes the retry time forward by the addMinute setting. Example:
                                // with addMinute set to 15, a failure stores now plus 15 minutes,
                                // and the check above skips searches until then. When the file
                                // does not exist, nothing is written and failures do not delay
                                // later searches.
                                bool isexisOnly = File.Exists(HttpContext.Current.Server.MapPath("~/xmlfiles/sbreResponseCheck.xml"));
                                if (isexisOnly)
                                {
                                    XmlDocument failedTimexmlDoc = new XmlDocument();
                                    failedTimexmlDoc.Load(HttpContext.Current.Server.MapPath("~/xmlfiles/sbreResponseCheck.xml"));
                                    XmlNode failedTime = failedTimexmlDoc.SelectSingleNode("//responsefailedTime");

                                    // A non-numeric addMinute value makes Convert.ToInt32 throw.
                                    // The catch then logs the error and the retry time stays
                                    // unchanged.
                                    int toAddMinute = Convert.ToInt32(ConfigurationManager.AppSettings["addMinute"].ToString());

                                    // Stored with DateTime.ToString in the current culture, the
                                    // same form that Convert.ToDateTime reads back at the start of
                                    // the next call.
                                    failedTime.InnerText = DateTime.Now.AddMinutes(toAddMinute).ToString().Trim();

                                    failedTimexmlDoc.Save(HttpContext.Current.Server.MapPath("~/xmlfiles/sbreResponseCheck.xml"));
                                }
                            }
                        }
                    }
                }
            }
                        
            // This line is also reached when the session is not approved, the token table is empty
            // or the search is throttled. In those cases flightBookingRes keeps its previous
            // value.
            return flightBookingRes;
        }

        catch (Exception e)
        {
            // Only the stack trace is logged. The result is whatever flightBookingRes held when
            // the exception happened.
            exceptionHander.WriteApplicationError(e.StackTrace);
            return flightBookingRes;
        }
    }

    /// <summary>
    /// Writes each PricedItinerary that loads successfully as an ItineraryDetails element with
    /// fare, leg and misc children. For each one whose momondoTotAmt exceeds 200, it appends a
    /// &lt;flight&gt; entry. It returns true after closing the file. Any exception that reaches the
    /// outer catch logs e.Source, closes the writer and returns false with an empty
    /// momondoFinalMaster. The parameters named like fields hide those fields and receive the same
    /// values from the caller.
    /// </summary>
    private bool getMasterXml(string airLowFareStr, string adt, string chd, string inf, string jType, string cabinCode, string xmlPath, out string momondoFinalMaster,string marketingMediaSBXmlFuction)
    {
        // Declared outside the try so the catch can close whatever file the writer opened.
        XmlTextWriter masterWriter = null;
        try
        {
            momondoFinalMaster = "";
            // Restarting at 0 makes index attributes count from sb_0 in each file written.
            rowCount = 0;
            XmlDocument documentLowFare = sabreDecompressResult.GetResponseDocument(airLowFareStr);
            XmlElement root = documentLowFare.DocumentElement;
            XmlNodeList nodesRoot = root.ChildNodes;

            // Itineraries are taken from the children of the response root's second child. If the
            // root has fewer than two children, nodesRoot[1] is null, .ChildNodes throws and the
            // method returns false.
            XmlNodeList itNodes = nodesRoot[1].ChildNodes;

            // A null encoding makes XmlTextWriter write UTF-8 with no encoding attribute in the
            // declaration. The file is created fresh each run, replacing any earlier file with the
            // same searchStrType.
            masterWriter = new XmlTextWriter(xmlPath + @"/MasterAirDetails_" + searchStrType + ".xml", null);
            masterWriter.Formatting = Formatting.Indented;

            //start Document
            masterWriter.WriteStartDocument();
            // create a root/nodes: <MasterDetails>
            masterWriter.WriteStartElement("MasterDetails");

            // The country value is split on hyphens and the second part is kept. Example: a value
            // X-Y gives Y. An empty result becomes "0", and a non-empty value with no hyphen
            // throws at index 1 and ends the run with false.
            countryStr = markup_function.getCountryName(arrCityCode);
            if(countryStr != "")
            {
                countryStr = countryStr.Split('-')[1].ToString();
            }
            else countryStr = "0";

                foreach (XmlNode itNode in itNodes)
                {
                    // Children with other names are ignored. An itinerary whose DataSets fail to
                    // load is skipped: nothing is written and rowCount does not advance.
                    if (itNode.LocalName == "PricedItinerary")
                    {
                        if (GetLowFareTableDetails(itNode))
                        {
                            //*********************************************START MARKUP Analyse*********************************************************
                            isOnlineFare = true;
                            // Per-itinerary values are reset so nothing from the previous
                            // itinerary reaches this one's totals, airline or index.
                            adtOfflineFare = 0; chdOfflineFare = 0; infOfflineFare = 0;
                            momondoTotAmt = ""; momondoAirlineCode = ""; indexIdStr = "";
                            decimal tempTotalAmt = 0;
                            // These reads need a FlightSegment table and at least one
                            // OperatingAirline row. If an itinerary lacks them, the lines throw
                            // and the whole file ends with false, not just this itinerary.
                            string departStops = (dsDepartItinerary.Tables["FlightSegment"].Rows.Count - 1).ToString();
                            // The first outbound segment's operating carrier is the airline used
                            // for the markup lookup.
                            string marketingAirline = dsDepartItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString();
                            if(ConfigurationManager.AppSettings["airApi"].ToString().ToLower() == "db")
                            {
                                string returnStops = "";
                                if (jType == "R")
                                    returnStops = dsReturnItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString();
                            }

                            // Markup depends on route, first-segment carrier, requested cabin,
                            // passenger counts, departure date, site, arrival country and the
                            // first segment's booking code. Round trips also pass the return leg's
                            // first carrier and booking code. int.Parse throws on a non-numeric
                            // passenger count.
                            if (isOnlineFare)
                            {
                                string depCabin = dsDepartItinerary.Tables["FlightSegment"].Rows[0]["ResBookDesigCode"].ToString();
                                if (jType == "R")
                                {
                                    string retCabin = dsReturnItinerary.Tables["FlightSegment"].Rows[0]["ResBookDesigCode"].ToString();
                                    string retAriline = dsReturnItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString();
                                    totalMarkup = markup_function.getTotalMarkupValue(depCityCode,
                                        arrCityCode, marketingAirline, cabinCode, int.Parse(adt), int.Parse(chd), int.Parse(inf), depDate,
                                        ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, "", countryStr, depCabin, retAriline, retCabin, jType);
                                }
                                else
                                    totalMarkup = markup_function.getTotalMarkupValue(depCityCode,
                                                arrCityCode, marketingAirline, cabinCode, int.Parse(adt), int.Parse(chd), int.Parse(inf), depDate,
                                                ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, "", countryStr, depCabin, "", "", jType);
                            }

                            // The prefix marks the fare source, sb_ for online and so_ for
                            // offline, followed by rowCount. The same string goes into the
                            // encrypted landing URL of this itinerary's flight entry.
                            if (isOnlineFare)
                                indexIdStr = "sb_" + rowCount.ToString();
                            else
                                indexIdStr = "so_" + rowCount.ToString();


                            //*********************************************END MARKUP Analyse*********************************************************

                            // create a Itinerary Node: <ItineraryDetails index="0">
                            masterWriter.WriteStartElement("ItineraryDetails");
                            masterWriter.WriteAttributeString("index", indexIdStr);

                            //*********************************************START PricingInfo Details*********************************************************
                            if (isOnlineFare)
                            {
                                // The adult fare comes from the first row of the BaseFare,
                                // TotalFare and Commission tables in dsAdtPricingInfo. A pricing
                                // block that lacks any of these tables throws here and ends the
                                // build.
                                if (!Object.Equals(dsAdtPricingInfo, null))
                                {
                                    if (dsAdtPricingInfo.Tables.Count > 0)
                                    {
                                        string tempRow;
                                        // create a PricingInfo Node: <AdtCount>
                                        masterWriter.WriteStartElement("AdtCount");
                                        masterWriter.WriteString(adt);
                                        masterWriter.WriteEndElement();
                                        // create a PricingInfo Node: <AdtBaseFare>
                                        masterWriter.WriteStartElement("AdtBaseFare");
                                        masterWriter.WriteString(dsAdtPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a PricingInfo Node: <AdtTaxFees>
                                        tempRow = (decimal.Parse(dsAdtPricingInfo.Tables["TotalFare"].Rows[0]["Amount"].ToString()) - decimal.Parse(dsAdtPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString())).ToString();
                                        masterWriter.WriteStartElement("AdtTaxFees");
                                        masterWriter.WriteString(tempRow);
                                        masterWriter.WriteEndElement();
                                        // create a PricingInfo Node: <AdtMiscFees>
                                        masterWriter.WriteStartElement("AdtMiscFees");
                                        masterWriter.WriteString(dsAdtPricingInfo.Tables["Commission"].Rows[0]["Amount"].ToString());
                                        masterWriter.WriteEndElement();
                                        //*********************************************MARKUP*********************************
                                        tempTotalAmt = adtMarkup * (System.Convert.ToInt16(adt));
                                        //*********************************************MARKUP*********************************
                                    }
                                }

                                // Child values are written only when chd is not the text "0".
                                // Otherwise four empty elements keep the same element set in every
                                // ItineraryDetails. dsChdPricingInfo is loaded only under the same
                                // condition in GetLowFareTableDetails.
                                if (chd != "0")
                                {
                                    if (!Object.Equals(dsChdPricingInfo, null))
                                    {
                                        if (dsChdPricingInfo.Tables.Count > 0)
                                        {
                                            string tempRow;
                                            // create a PricingInfo Node: <ChdCount>
                                            masterWriter.WriteStartElement("ChdCount");
                                            masterWriter.WriteString(chd);
                                            masterWriter.WriteEndElement();
                                            // create a PricingInfo Node: <ChdBaseFare>
                                            masterWriter.WriteStartElement("ChdBaseFare");
                                            masterWriter.WriteString(dsChdPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString());
                                            masterWriter.WriteEndElement();
                                            // create a PricingInfo Node: <ChdTaxFees>
                                            tempRow = (decimal.Parse(dsChdPricingInfo.Tables["TotalFare"].Rows[0]["Amount"].ToString()) - decimal.Parse(dsChdPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString())).ToString();
                                            masterWriter.WriteStartElement("ChdTaxFees");
                                            masterWriter.WriteString(tempRow);
                                            masterWriter.WriteEndElement();
                                            // create a PricingInfo Node: <ChdMiscFees>
                                            masterWriter.WriteStartElement("ChdMiscFees");
                                            masterWriter.WriteString(dsChdPricingInfo.Tables["Commission"].Rows[0]["Amount"].ToString());
                                            masterWriter.WriteEndElement();
                                            //*********************************************MARKUP*********************************
                                            tempTotalAmt = tempTotalAmt + (chdMarkup * (System.Convert.ToInt16(chd)));
                                            //*********************************************MARKUP*********************************
                                        }

                                    }
                                }
                                else
                                {
                                    masterWriter.WriteStartElement("ChdCount");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("ChdBaseFare");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("ChdTaxFees");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("ChdMiscFees");
                                    masterWriter.WriteEndElement();
                                }

                                // When chd is "0", GetLowFareTableDetails loads the second pricing
                                // block into dsInfPricingInfo, so adult-plus-infant searches also
                                // read infant data here.
                                if (inf != "0")
                                {
                                    if (!Object.Equals(dsInfPricingInfo, null))
                                    {
                                        if (dsInfPricingInfo.Tables.Count > 0)
                                        {
                                            string tempRow;
                                            // create a PricingInfo Node: <InfCount>
                                            masterWriter.WriteStartElement("InfCount");
                                            masterWriter.WriteString(inf);
                                            masterWriter.WriteEndElement();
                                            // create a PricingInfo Node: <InfBaseFare>
                                            masterWriter.WriteStartElement("InfBaseFare");
                                            masterWriter.WriteString(dsInfPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString());
                                            masterWriter.WriteEndElement();
                                            // create a PricingInfo Node: <InfTaxFees>
                                            tempRow = (decimal.Parse(dsInfPricingInfo.Tables["TotalFare"].Rows[0]["Amount"].ToString()) - decimal.Parse(dsInfPricingInfo.Tables["BaseFare"].Rows[0]["Amount"].ToString())).ToString();
                                            masterWriter.WriteStartElement("InfTaxFees");
                                            masterWriter.WriteString(tempRow);
                                            masterWriter.WriteEndElement();
                                            // create a PricingInfo Node: <InfMiscFees>
                                            masterWriter.WriteStartElement("InfMiscFees");
                                            masterWriter.WriteString(dsInfPricingInfo.Tables["Commission"].Rows[0]["Amount"].ToString());
                                            masterWriter.WriteEndElement();
                                            //*********************************************MARKUP*********************************
                                            tempTotalAmt = tempTotalAmt + (infMarkup * (System.Convert.ToInt16(inf)));
                                            //*********************************************MARKUP*********************************
                                        }
                                    }
                                }
                                else
                                {
                                    masterWriter.WriteStartElement("InfCount");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("InfBaseFare");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("InfTaxFees");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("InfMiscFees");
                                    masterWriter.WriteEndElement();
                                }


                                // Two totals are kept. TotAmount in the file is TotalAmount plus
                                // each markup times its passenger count, and momondoTotAmt is
                                // TotalAmount plus totalMarkup. Example: TotalAmount 900 with two
                                // adults at markup 10 and one child at 5 gives TotAmount 925.
                                // momondoTotAmt matches that only when totalMarkup is 25.
                                momondoTotAmt = (decimal.Parse(totalAmt) + totalMarkup).ToString();
                                string tempTotal = (decimal.Parse(totalAmt) + tempTotalAmt).ToString();
                                // create a PricingInfo Node: <TotAmount>
                                masterWriter.WriteStartElement("TotAmount");
                                masterWriter.WriteString(tempTotal);
                                masterWriter.WriteEndElement();
                            }
                            else
                            {
                                masterWriter.WriteStartElement("AdtCount");
                                masterWriter.WriteString(adt);
                                masterWriter.WriteEndElement();
                                masterWriter.WriteStartElement("AdtBaseFare");
                                masterWriter.WriteString(adtOfflineFare.ToString());
                                masterWriter.WriteEndElement();
                                masterWriter.WriteStartElement("RowAdtBaseFare");
                                masterWriter.WriteString(adtOfflineFare.ToString());
                                masterWriter.WriteEndElement();
                                masterWriter.WriteStartElement("AdtTaxFees");
                                masterWriter.WriteString("0.00");
                                masterWriter.WriteEndElement();
                                masterWriter.WriteStartElement("AdtMiscFees");
                                masterWriter.WriteString("0.00");
                                masterWriter.WriteEndElement();

                                tempTotalAmt = adtOfflineFare * (System.Convert.ToInt16(adt));

                                if (chd != "0")
                                {
                                    masterWriter.WriteStartElement("ChdCount");
                                    masterWriter.WriteString(chd);
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("ChdBaseFare");
                                    masterWriter.WriteString(chdOfflineFare.ToString());
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("RowChdBaseFare");
                                    masterWriter.WriteString(chdOfflineFare.ToString());
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("ChdTaxFees");
                                    masterWriter.WriteString("0.00");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("ChdMiscFees");
                                    masterWriter.WriteString("0.00");
                                    masterWriter.WriteEndElement();

                                    tempTotalAmt = tempTotalAmt + (chdOfflineFare * (System.Convert.ToInt16(chd)));
                                }
                                else
                                {
                                    masterWriter.WriteStartElement("ChdCount");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("ChdBaseFare");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("ChdTaxFees");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("ChdMiscFees");
                                    masterWriter.WriteEndElement();
                                }

                                if (inf != "0")
                                {
                                    masterWriter.WriteStartElement("InfCount");
                                    masterWriter.WriteString(inf);
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("InfBaseFare");
                                    masterWriter.WriteString(infOfflineFare.ToString());
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("RowInfBaseFare");
                                    masterWriter.WriteString(infOfflineFare.ToString());
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("InfTaxFees");
                                    masterWriter.WriteString("0.00");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("InfMiscFees");
                                    masterWriter.WriteString("0.00");
                                    masterWriter.WriteEndElement();

                                    tempTotalAmt = tempTotalAmt + (infOfflineFare * (System.Convert.ToInt16(inf)));
                                }
                                else
                                {
                                    masterWriter.WriteStartElement("InfCount");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("InfBaseFare");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("InfTaxFees");
                                    masterWriter.WriteEndElement();
                                    masterWriter.WriteStartElement("InfMiscFees");
                                    masterWriter.WriteEndElement();
                                }

                                momondoTotAmt = tempTotalAmt.ToString();
                                // create a PricingInfo Node: <TotAmount>
                                masterWriter.WriteStartElement("TotAmount");
                                masterWriter.WriteString(tempTotalAmt.ToString());
                                masterWriter.WriteEndElement();
                                // create a PricingInfo Node: <RowTotAmount>
                                masterWriter.WriteStartElement("RowTotAmount");
                                masterWriter.WriteString(tempTotalAmt.ToString());
                                masterWriter.WriteEndElement();
                            }

                            //*********************************************END PricingInfo Details*********************************************************

                            // create a depart Node: 
                            momondoAirlineCode = dsDepartItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString();
                            // Like DepartAirlineCode below, the top-level AirlineCode is the first
                            // outbound segment's operating carrier. The same value becomes the
                            // flight's marketingAirline.
                            masterWriter.WriteElementString("AirlineCode", momondoAirlineCode);
                            // Collects one <leg> per outbound segment for the flight string, built
                            // in step with the DepartPaxRow elements.
                            string momondoDepSegmentStr = "";

                            // A failure inside this block is passed on, so getMasterXml
                            // returns false instead of writing later elements into open ones.
                            try
                            {
                                if (!Object.Equals(dsDepartItinerary, null))
                                {
                                    // create a depart Node: <DepartAirlineCode>
                                    masterWriter.WriteStartElement("DepartAirlineCode");
                                    // DepartDepDate and DepartArrDate at this level are the raw
                                    // first-departure and last-arrival strings. The per-segment
                                    // elements below reformat them.
                                    masterWriter.WriteString(dsDepartItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString());
                                    masterWriter.WriteEndElement();
                                    // create a depart Node: <DepartDepDate>
                                    masterWriter.WriteStartElement("DepartDepDate");
                                    masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[0]["DepartureDateTime"].ToString());
                                    masterWriter.WriteEndElement();
                                    // create a depart Node: <DepartArrDate>
                                    masterWriter.WriteStartElement("DepartArrDate");
                                    masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[dsDepartItinerary.Tables["FlightSegment"].Rows.Count - 1]["ArrivalDateTime"].ToString());
                                    masterWriter.WriteEndElement();
                                    // create a depart Node: <DepartStopCount>
                                    masterWriter.WriteStartElement("DepartStopCount");
                                    // Stops are the segment count minus one, so a nonstop outbound
                                    // writes 0.
                                    masterWriter.WriteString((dsDepartItinerary.Tables["FlightSegment"].Rows.Count - 1).ToString());
                                    masterWriter.WriteEndElement();

                                    int travelDuration = 0;

                                    // The loop index is shared across FlightSegment,
                                    // OperatingAirline, OriginLocation, DestinationLocation and
                                    // Equipment. This works only while each segment contributes
                                    // exactly one row to each table, in document order.
                                    for (int index = 0; index < dsDepartItinerary.Tables["FlightSegment"].Rows.Count; index++)
                                    {
                                        // create a depart Node: <DepartPaxRow>
                                        masterWriter.WriteStartElement("DepartPaxRow");
                                        masterWriter.WriteAttributeString("Id", index.ToString());
                                        // create a depart Node: <DepartAirlineCode>
                                        masterWriter.WriteStartElement("DepartAirlineCode");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["OperatingAirline"].Rows[index]["Code"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a depart Node: <DepartDepCityCode>
                                        masterWriter.WriteStartElement("DepartDepCityCode");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["OriginLocation"].Rows[index]["LocationCode"].ToString());
                                        masterWriter.WriteEndElement();
                                        // Parsed as a DateTimeOffset so the HH:mm and ddd, dd MMM
                                        // yyyy outputs show the clock time from the response. A
                                        // value without an offset gets the server's offset, which
                                        // does not change the printed clock time.
                                        DateTimeOffset dt = DateTimeOffset.Parse(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["DepartureDateTime"].ToString());
                                        // create a depart Node: <DepartDepTime>
                                        masterWriter.WriteStartElement("DepartDepTime");
                                        masterWriter.WriteString(dt.ToString("HH:mm"));
                                        masterWriter.WriteEndElement();
                                        // create a depart Node: <DepartDepDate>
                                        masterWriter.WriteStartElement("DepartDepDate");
                                        masterWriter.WriteString(dt.ToString("ddd, dd MMM yyyy"));
                                        masterWriter.WriteEndElement();
                                        // create a depart Node: <DepartDepFlightno>
                                        masterWriter.WriteStartElement("DepartDepFlightno");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["FlightNumber"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a depart Node: <DepartArrCityCode>
                                        masterWriter.WriteStartElement("DepartArrCityCode");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["DestinationLocation"].Rows[index]["LocationCode"].ToString());
                                        masterWriter.WriteEndElement();
                                        DateTimeOffset arrivalTime = DateTimeOffset.Parse(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["ArrivalDateTime"].ToString());
                                        // create a depart Node: <DepartArrTime>
                                        masterWriter.WriteStartElement("DepartArrTime");
                                        masterWriter.WriteString(arrivalTime.ToString("HH:mm"));
                                        masterWriter.WriteEndElement();
                                        // create a depart Node: <DepartArrDate>
                                        masterWriter.WriteStartElement("DepartArrDate");
                                        masterWriter.WriteString(arrivalTime.ToString("ddd, dd MMM yyyy"));
                                        masterWriter.WriteEndElement();
                                        // DataSet inference creates a column only when some
                                        // segment in the leg carries that attribute, so an absent
                                        // column gives an empty element. A segment missing the
                                        // attribute in a table that has the column reads DBNull,
                                        // whose ToString is empty.
                                        if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("OriginTerminal"))
                                        {
                                            // create a depart Node: <OriginTerminal>
                                            masterWriter.WriteStartElement("OriginTerminal");
                                            masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["OriginTerminal"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a depart Node: <OriginTerminal>
                                            masterWriter.WriteStartElement("OriginTerminal");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("DestinationTerminal"))
                                        {
                                            // create a depart Node: <DestinationTerminal>
                                            masterWriter.WriteStartElement("DestinationTerminal");
                                            masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["DestinationTerminal"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a depart Node: <DestinationTerminal>
                                            masterWriter.WriteStartElement("DestinationTerminal");
                                            masterWriter.WriteEndElement();
                                        }
                                        // create a depart Node: <TravelTime>
                                        masterWriter.WriteStartElement("TravelTime");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["ElapsedTime"].ToString());
                                        masterWriter.WriteEndElement();
                                        // Unlike the optional columns, Equipment is read without a
                                        // check, so every written itinerary needs an Equipment row
                                        // for each segment.
                                        masterWriter.WriteElementString("Equipment", dsDepartItinerary.Tables["Equipment"].Rows[index]["AirEquipType"].ToString());
                                        if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("ResBookDesigCode"))
                                        {
                                            // create a depart Node: <BookingCode>
                                            masterWriter.WriteStartElement("BookingCode");
                                            masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["ResBookDesigCode"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a depart Node: <BookingCode>
                                            masterWriter.WriteStartElement("BookingCode");
                                            masterWriter.WriteEndElement();
                                        }

                                        // end <DepartPaxRow></DepartPaxRow>
                                        masterWriter.WriteEndElement();

                                        // ElapsedTime is summed as whole minutes. A non-integer
                                        // value throws, and getMasterXml returns false.
                                        travelDuration += int.Parse(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["ElapsedTime"].ToString());

                                        // Builds the matching <leg> for the flight string. It uses
                                        // yyyy-MM-dd dates and takes the cabin from cabinClassStr,
                                        // not from each segment's booking code.
                                        momondoDepSegmentStr += "<leg>" +
                                            "<operatingAirline>" + dsDepartItinerary.Tables["OperatingAirline"].Rows[index]["code"].ToString() + "</operatingAirline>" +
                                            "<flightNumber>" + dsDepartItinerary.Tables["FlightSegment"].Rows[index]["FlightNumber"].ToString() + "</flightNumber>" +
                                            "<origin>" + dsDepartItinerary.Tables["OriginLocation"].Rows[index]["LocationCode"].ToString() + "</origin>" +
                                            "<departureDate>" + dt.ToString("yyyy-MM-dd") + "</departureDate>" +
                                            "<departureTime>" + dt.ToString("HH:mm") + "</departureTime>" +
                                            "<destination>" + dsDepartItinerary.Tables["DestinationLocation"].Rows[index]["LocationCode"].ToString() + "</destination>" +
                                            "<arrivalDate>" + arrivalTime.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                            "<arrivalTime>" + arrivalTime.ToString("HH:mm") + "</arrivalTime>" +
                                            "<equipment>" + dsDepartItinerary.Tables["Equipment"].Rows[index]["AirEquipType"].ToString() + "</equipment>" +
                                            "<cabin>" + cabinClassStr + "</cabin>" +
                                        "</leg>";
                                    }
                                    // Turns the summed minutes into hours and minutes. Example:
                                    // 135 gives 135 / 60d = 2.25, truncated to 2 hours, and 135 %
                                    // 60 = 15, written as 2h 15m. A total of zero or less, or any
                                    // error in this block, writes 0h 0m.
                                    try
                                    {
                                        if (travelDuration > 0)
                                        {
                                            double travelD = travelDuration / 60d;
                                            decimal hours = decimal.Parse(Math.Truncate(travelD).ToString());
                                            decimal minutes = travelDuration % 60;

                                            // create a depart Node: <DepartDuration>
                                            masterWriter.WriteStartElement("DepartDuration");
                                            masterWriter.WriteString(hours.ToString() + "h " + minutes.ToString() + "m");
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a depart Node: <DepartDuration>
                                            masterWriter.WriteStartElement("DepartDuration");
                                            masterWriter.WriteString("0h 0m");
                                            masterWriter.WriteEndElement();
                                        }
                                    }
                                    catch
                                    {
                                        // create a depart Node: <DepartDuration>
                                        masterWriter.WriteStartElement("DepartDuration");
                                        masterWriter.WriteString("0h 0m");
                                        masterWriter.WriteEndElement();
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                            // Stays empty for one-way searches, which tells createMomondoMasterXml
                            // to close the flight right after the outbound segment.
                            string momondoRetSegmentStr = "";
                            if (jType == "R")
                            {
                                try
                                {
                                    // Mirrors the outbound section with Return-prefixed names,
                                    // reading dsReturnItinerary. It needs the same tables, and a
                                    // failure here also ends the build with false.
                                    if (!Object.Equals(dsReturnItinerary, null))
                                    {
                                        // create a return Node: <ReturnAirlineCode>
                                        masterWriter.WriteStartElement("ReturnAirlineCode");
                                        masterWriter.WriteString(dsReturnItinerary.Tables["OperatingAirline"].Rows[0]["Code"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a return Node: <ReturnDepDate>
                                        masterWriter.WriteStartElement("ReturnDepDate");
                                        masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[0]["DepartureDateTime"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a return Node: <ReturnArrDate>
                                        masterWriter.WriteStartElement("ReturnArrDate");
                                        masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[dsReturnItinerary.Tables["FlightSegment"].Rows.Count - 1]["ArrivalDateTime"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a return Node: <ReturnStopCount>
                                        masterWriter.WriteStartElement("ReturnStopCount");
                                        // Stops are the return segment count minus one.
                                        masterWriter.WriteString((dsReturnItinerary.Tables["FlightSegment"].Rows.Count - 1).ToString());
                                        masterWriter.WriteEndElement();

                                        int travelDuration = 0;

                                        // Uses the same shared-index rule as the outbound loop:
                                        // one row per segment in each related table, in document
                                        // order.
                                        for (int index = 0; index < dsReturnItinerary.Tables["FlightSegment"].Rows.Count; index++)
                                        {
                                            // create a return Node: <ReturnPaxRow>
                                            masterWriter.WriteStartElement("ReturnPaxRow");
                                            masterWriter.WriteAttributeString("Id", index.ToString());
                                            // create a return Node: <ReturnAirlineCode>
                                            masterWriter.WriteStartElement("ReturnAirlineCode");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["OperatingAirline"].Rows[index]["Code"].ToString());
                                            masterWriter.WriteEndElement();
                                            // create a return Node: <ReturnDepCityCode>
                                            masterWriter.WriteStartElement("ReturnDepCityCode");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["OriginLocation"].Rows[index]["LocationCode"].ToString());
                                            masterWriter.WriteEndElement();
                                            // Parsed as for the outbound leg, so the return times
                                            // print as the clock times given in the response.
                                            DateTimeOffset dt = DateTimeOffset.Parse(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["DepartureDateTime"].ToString());
                                            // create a return Node: <ReturnDepTime>
                                            masterWriter.WriteStartElement("ReturnDepTime");
                                            masterWriter.WriteString(dt.ToString("HH:mm"));
                                            masterWriter.WriteEndElement();
                                            // create a return Node: <ReturnDepDate>
                                            masterWriter.WriteStartElement("ReturnDepDate");
                                            masterWriter.WriteString(dt.ToString("ddd, dd MMM yyyy"));
                                            masterWriter.WriteEndElement();
                                            // create a return Node: <ReturnDepFlightno>
                                            masterWriter.WriteStartElement("ReturnDepFlightno");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["FlightNumber"].ToString());
                                            masterWriter.WriteEndElement();
                                            // create a return Node: <ReturnArrCityCode>
                                            masterWriter.WriteStartElement("ReturnArrCityCode");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["DestinationLocation"].Rows[index]["LocationCode"].ToString());
                                            masterWriter.WriteEndElement();
                                            DateTimeOffset arrivalTime = DateTimeOffset.Parse(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["ArrivalDateTime"].ToString());
                                            // create a return Node: <ReturnArrTime>
                                            masterWriter.WriteStartElement("ReturnArrTime");
                                            masterWriter.WriteString(arrivalTime.ToString("HH:mm"));
                                            masterWriter.WriteEndElement();
                                            // create a return Node: <ReturnArrDate>
                                            masterWriter.WriteStartElement("ReturnArrDate");
                                            masterWriter.WriteString(arrivalTime.ToString("ddd, dd MMM yyyy"));
                                            masterWriter.WriteEndElement();
                                            if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("OriginTerminal"))
                                            {
                                                // create a return Node: <OriginTerminal>
                                                masterWriter.WriteStartElement("OriginTerminal");
                                                masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["OriginTerminal"].ToString());
                                                masterWriter.WriteEndElement();
                                            }
                                            else
                                            {
                                                // create a return Node: <OriginTerminal>
                                                masterWriter.WriteStartElement("OriginTerminal");
                                                masterWriter.WriteEndElement();
                                            }
                                            if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("DestinationTerminal"))
                                            {
                                                // create a return Node: <DestinationTerminal>
                                                masterWriter.WriteStartElement("DestinationTerminal");
                                                masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["DestinationTerminal"].ToString());
                                                masterWriter.WriteEndElement();
                                            }
                                            else
                                            {
                                                // create a return Node: <DestinationTerminal>
                                                masterWriter.WriteStartElement("DestinationTerminal");
                                                masterWriter.WriteEndElement();
                                            }
                                            // create a return Node: <TravelTime>
                                            masterWriter.WriteStartElement("TravelTime");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["ElapsedTime"].ToString());
                                            masterWriter.WriteEndElement();
                                            masterWriter.WriteElementString("Equipment", dsReturnItinerary.Tables["Equipment"].Rows[index]["AirEquipType"].ToString());
                                            if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("ResBookDesigCode"))
                                            {
                                                // create a return Node: <BookingCode>
                                                masterWriter.WriteStartElement("BookingCode");
                                                masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["ResBookDesigCode"].ToString());
                                                masterWriter.WriteEndElement();
                                            }
                                            else
                                            {
                                                // create a return Node: <BookingCode>
                                                masterWriter.WriteStartElement("BookingCode");
                                                masterWriter.WriteEndElement();
                                            }

                                            // end <ReturnPaxRow></ReturnPaxRow>
                                            masterWriter.WriteEndElement();

                                            // Flight times are summed as whole minutes. A
                                            // non-integer value throws and ends the build with
                                            // false.
                                            travelDuration += int.Parse(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["ElapsedTime"].ToString());

                                            // The return <leg> elements go into their own segment
                                            // element of the flight entry, after the outbound
                                            // segment.
                                            momondoRetSegmentStr += "<leg>" +
                                            "<operatingAirline>" + dsReturnItinerary.Tables["OperatingAirline"].Rows[index]["Code"].ToString() + "</operatingAirline>" +
                                            "<flightNumber>" + dsReturnItinerary.Tables["FlightSegment"].Rows[index]["FlightNumber"].ToString() + "</flightNumber>" +
                                            "<origin>" + dsReturnItinerary.Tables["OriginLocation"].Rows[index]["LocationCode"].ToString() + "</origin>" +
                                            "<departureDate>" + dt.ToString("yyyy-MM-dd") + "</departureDate>" +
                                            "<departureTime>" + dt.ToString("HH:mm") + "</departureTime>" +
                                            "<destination>" + dsReturnItinerary.Tables["DestinationLocation"].Rows[index]["LocationCode"].ToString() + "</destination>" +
                                            "<arrivalDate>" + arrivalTime.ToString("yyyy-MM-dd") + "</arrivalDate>" +
                                            "<arrivalTime>" + arrivalTime.ToString("HH:mm") + "</arrivalTime>" +
                                            "<equipment>" + dsReturnItinerary.Tables["Equipment"].Rows[index]["AirEquipType"].ToString() + "</equipment>" +
                                            "<cabin>" + cabinClassStr + "</cabin>" +
                                        "</leg>";
                                        }

                                        // Same conversion as for the outbound duration. Example:
                                        // 95 minutes gives 1h 35m, and zero or an error gives 0h
                                        // 0m.
                                        try
                                        {
                                            if (travelDuration > 0)
                                            {
                                                double travelD = travelDuration / 60d;
                                                decimal hours = decimal.Parse(Math.Truncate(travelD).ToString());
                                                decimal minutes = travelDuration % 60;

                                                // create a return Node: <ReturnDuration>
                                                masterWriter.WriteStartElement("ReturnDuration");
                                                masterWriter.WriteString(hours.ToString() + "h " + minutes.ToString() + "m");
                                                masterWriter.WriteEndElement();
                                            }
                                            else
                                            {
                                                // create a return Node: <ReturnDuration>
                                                masterWriter.WriteStartElement("ReturnDuration");
                                                masterWriter.WriteString("0h 0m");
                                                masterWriter.WriteEndElement();
                                            }
                                        }
                                        catch
                                        {
                                            // create a return Node: <ReturnDuration>
                                            masterWriter.WriteStartElement("ReturnDuration");
                                            masterWriter.WriteString("0h 0m");
                                            masterWriter.WriteEndElement();
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                            }

                            //*********************************************START MISC Details*********************************************************               
                            masterWriter.WriteComment("Misc Details");
                            // MiscDetails repeats raw per-segment attributes in their original
                            // formats, with one DepartMiscDetails per outbound segment. Absent
                            // columns get empty elements, so every node has the same children.
                            masterWriter.WriteStartElement("MiscDetails");
                            if (!Object.Equals(dsDepartItinerary, null))
                            {
                                for (int index = 0; index < dsDepartItinerary.Tables["FlightSegment"].Rows.Count; index++)
                                {
                                    masterWriter.WriteStartElement("DepartMiscDetails");
                                    masterWriter.WriteAttributeString("Id", index.ToString());
                                    // Each optional column follows the same pattern: the value
                                    // when the column exists, otherwise an empty element.
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("ConnectionInd"))
                                    {
                                        // create a Misc Depart Node: <ConnectionInd>
                                        masterWriter.WriteStartElement("ConnectionInd");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["ConnectionInd"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Depart Node: <ConnectionInd>
                                        masterWriter.WriteStartElement("ConnectionInd");
                                        masterWriter.WriteEndElement();
                                    }
                                    // create a Misc Depart Node: <DepartureTime>
                                    masterWriter.WriteStartElement("DepartureTime");
                                    masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["DepartureDateTime"].ToString());
                                    masterWriter.WriteEndElement();
                                    // create a Misc Depart Node: <ArrivalTime>
                                    masterWriter.WriteStartElement("ArrivalTime");
                                    masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["ArrivalDateTime"].ToString());
                                    masterWriter.WriteEndElement();
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("DestinationTimeZone"))
                                    {
                                        // create a Misc Depart Node: <DestinationTimeZone>
                                        masterWriter.WriteStartElement("DestinationTimeZone");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["DestinationTimeZone"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Depart Node: <DestinationTimeZone>
                                        masterWriter.WriteStartElement("DestinationTimeZone");
                                        masterWriter.WriteEndElement();
                                    }
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("DivideInd"))
                                    {
                                        // create a Misc Node: <DivideInd>
                                        masterWriter.WriteStartElement("DivideInd");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["DivideInd"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Node: <DivideInd>
                                        masterWriter.WriteStartElement("DivideInd");
                                        masterWriter.WriteEndElement();
                                    }
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("ElapsedTime"))
                                    {
                                        // create a Misc Depart Node: <FlightTime>
                                        masterWriter.WriteStartElement("FlightTime");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["ElapsedTime"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Depart Node: <FlightTime>
                                        masterWriter.WriteStartElement("FlightTime");
                                        masterWriter.WriteEndElement();
                                    }
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("eTicket"))
                                    {
                                        // create a Misc Node: <eTicket>
                                        masterWriter.WriteStartElement("eTicket");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["eTicket"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Node: <eTicket>
                                        masterWriter.WriteStartElement("eTicket");
                                        masterWriter.WriteEndElement();
                                    }
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("MarketingCabin"))
                                    {
                                        // create a Misc Node: <MarketingCabin>
                                        masterWriter.WriteStartElement("MarketingCabin");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["MarketingCabin"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Node: <MarketingCabin>
                                        masterWriter.WriteStartElement("MarketingCabin");
                                        masterWriter.WriteEndElement();
                                    }
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("OriginTimeZone"))
                                    {
                                        // create a Misc Depart Node: <OriginTimeZone>
                                        masterWriter.WriteStartElement("OriginTimeZone");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["OriginTimeZone"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Depart Node: <OriginTimeZone>
                                        masterWriter.WriteStartElement("OriginTimeZone");
                                        masterWriter.WriteEndElement();
                                    }
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("StopQuantity"))
                                    {
                                        // create a Misc Depart Node: <StopQuantity>
                                        masterWriter.WriteStartElement("StopQuantity");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["StopQuantity"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Depart Node: <StopQuantity>
                                        masterWriter.WriteStartElement("StopQuantity");
                                        masterWriter.WriteEndElement();
                                    }
                                    if (dsDepartItinerary.Tables["FlightSegment"].Columns.Contains("ResBookDesigCode"))
                                    {
                                        // create a Misc Depart Node: <ResBookDesigCode>
                                        masterWriter.WriteStartElement("ResBookDesigCode");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["FlightSegment"].Rows[index]["ResBookDesigCode"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Depart Node: <ResBookDesigCode>
                                        masterWriter.WriteStartElement("ResBookDesigCode");
                                        masterWriter.WriteEndElement();
                                    }
                                    // These checks cover only a missing table. A table with fewer
                                    // rows than segments still throws on Rows[index].
                                    if (dsDepartItinerary.Tables.Contains("Equipment"))
                                    {
                                        // create a Misc Depart Node: <Equipment>
                                        masterWriter.WriteStartElement("Equipment");
                                        masterWriter.WriteString(dsDepartItinerary.Tables["Equipment"].Rows[index]["AirEquipType"].ToString());
                                        masterWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // create a Misc Depart Node: <Equipment>
                                        masterWriter.WriteStartElement("Equipment");
                                        masterWriter.WriteEndElement();
                                    }
                                    // MarriageGrp and Meal can have fewer rows than segments. If
                                    // Rows[index] throws after WriteStartElement, the catch closes
                                    // the element that was opened, leaving it empty so
                                    // DepartMiscDetails stays balanced.
                                    if (dsDepartItinerary.Tables.Contains("MarriageGrp"))
                                    {
                                        try
                                        {
                                            // create a Misc Depart Node: <MarriageGrp_Ind>
                                            masterWriter.WriteStartElement("MarriageGrp_Ind");
                                            masterWriter.WriteString(dsDepartItinerary.Tables["MarriageGrp"].Rows[index]["Ind"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        catch
                                        {
                                            masterWriter.WriteEndElement();
                                        }
                                    }
                                    else
                                    {
                                        // create a Misc Depart Node: <MarriageGrp_Ind>
                                        masterWriter.WriteStartElement("MarriageGrp_Ind");
                                        masterWriter.WriteEndElement();
                                    }
                                    if (dsDepartItinerary.Tables.Contains("Meal"))
                                    {
                                        try
                                        {
                                            // create a Misc Depart Node: <Meal>
                                            masterWriter.WriteStartElement("Meal");
                                            masterWriter.WriteString(dsDepartItinerary.Tables["Meal"].Rows[index]["MealCode"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        catch
                                        {
                                            masterWriter.WriteEndElement();
                                        }
                                    }
                                    else
                                    {
                                        // create a Misc Depart Node: <Meal>
                                        masterWriter.WriteStartElement("Meal");
                                        masterWriter.WriteEndElement();
                                    }
                                    // create a Misc Depart Node: <Origin>
                                    masterWriter.WriteStartElement("Origin");
                                    masterWriter.WriteString(dsDepartItinerary.Tables["OriginLocation"].Rows[index]["LocationCode"].ToString());
                                    masterWriter.WriteEndElement();
                                    // create a Misc Depart Node: <Destination>
                                    masterWriter.WriteStartElement("Destination");
                                    masterWriter.WriteString(dsDepartItinerary.Tables["DestinationLocation"].Rows[index]["LocationCode"].ToString());
                                    masterWriter.WriteEndElement();
                                    // create a Misc Depart Node: <Carrier>
                                    masterWriter.WriteStartElement("Carrier");
                                    // Carrier and FlightNumber come from the MarketingAirline
                                    // table, so they can differ from the operating carrier written
                                    // in the PaxRow elements.
                                    masterWriter.WriteString(dsDepartItinerary.Tables["MarketingAirline"].Rows[index]["Code"].ToString());
                                    masterWriter.WriteEndElement();
                                    // create a Misc Depart Node: <FlightNumber>
                                    masterWriter.WriteStartElement("FlightNumber");
                                    masterWriter.WriteString(dsDepartItinerary.Tables["MarketingAirline"].Rows[index]["FlightNumber"].ToString());
                                    masterWriter.WriteEndElement();

                                    // end <DepartMiscDetails></DepartMiscDetails>
                                    masterWriter.WriteEndElement();
                                }
                            }
                            // Everything down to the end of the price-info loops is inside this
                            // round-trip branch. ReturnMiscDetails, AdtPriceInfo, ChdPriceInfo and
                            // InfPriceInfo are written only when jType is R.
                            if (jType == "R")
                            {
                                if (!Object.Equals(dsReturnItinerary, null))
                                {
                                    // Writes one ReturnMiscDetails per return segment, with the
                                    // same children, order and empty-element rules as the outbound
                                    // misc section.
                                    for (int index = 0; index < dsReturnItinerary.Tables["FlightSegment"].Rows.Count; index++)
                                    {
                                        masterWriter.WriteStartElement("ReturnMiscDetails");
                                        masterWriter.WriteAttributeString("Id", index.ToString());
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("ConnectionInd"))
                                        {
                                            // create a Misc Return Node: <ConnectionInd>
                                            masterWriter.WriteStartElement("ConnectionInd");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["ConnectionInd"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Return Node: <ConnectionInd>
                                            masterWriter.WriteStartElement("ConnectionInd");
                                            masterWriter.WriteEndElement();
                                        }
                                        // create a Misc Return Node: <DepartureTime>
                                        masterWriter.WriteStartElement("DepartureTime");
                                        masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["DepartureDateTime"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a Misc Return Node: <ArrivalTime>
                                        masterWriter.WriteStartElement("ArrivalTime");
                                        masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["ArrivalDateTime"].ToString());
                                        masterWriter.WriteEndElement();
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("DestinationTimeZone"))
                                        {
                                            // create a Misc Return Node: <DestinationTimeZone>
                                            masterWriter.WriteStartElement("DestinationTimeZone");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["DestinationTimeZone"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Return Node: <DestinationTimeZone>
                                            masterWriter.WriteStartElement("DestinationTimeZone");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("DivideInd"))
                                        {
                                            // create a Misc Node: <DivideInd>
                                            masterWriter.WriteStartElement("DivideInd");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["DivideInd"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Node: <DivideInd>
                                            masterWriter.WriteStartElement("DivideInd");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("ElapsedTime"))
                                        {
                                            // create a Misc Return Node: <FlightTime>
                                            masterWriter.WriteStartElement("FlightTime");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["ElapsedTime"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Return Node: <FlightTime>
                                            masterWriter.WriteStartElement("FlightTime");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("eTicket"))
                                        {
                                            // create a Misc Node: <eTicket>
                                            masterWriter.WriteStartElement("eTicket");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["eTicket"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Node: <eTicket>
                                            masterWriter.WriteStartElement("eTicket");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("MarketingCabin"))
                                        {
                                            // create a Misc Node: <MarketingCabin>
                                            masterWriter.WriteStartElement("MarketingCabin");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["MarketingCabin"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Node: <MarketingCabin>
                                            masterWriter.WriteStartElement("MarketingCabin");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("OriginTimeZone"))
                                        {
                                            // create a Misc Return Node: <OriginTimeZone>
                                            masterWriter.WriteStartElement("OriginTimeZone");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["OriginTimeZone"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Return Node: <OriginTimeZone>
                                            masterWriter.WriteStartElement("OriginTimeZone");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("StopQuantity"))
                                        {
                                            // create a Misc Return Node: <StopQuantity>
                                            masterWriter.WriteStartElement("StopQuantity");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["StopQuantity"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Return Node: <StopQuantity>
                                            masterWriter.WriteStartElement("StopQuantity");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables["FlightSegment"].Columns.Contains("ResBookDesigCode"))
                                        {
                                            // create a Misc Return Node: <ResBookDesigCode>
                                            masterWriter.WriteStartElement("ResBookDesigCode");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["FlightSegment"].Rows[index]["ResBookDesigCode"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Return Node: <ResBookDesigCode>
                                            masterWriter.WriteStartElement("ResBookDesigCode");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables.Contains("Equipment"))
                                        {
                                            // create a Misc Return Node: <Equipment>
                                            masterWriter.WriteStartElement("Equipment");
                                            masterWriter.WriteString(dsReturnItinerary.Tables["Equipment"].Rows[index]["AirEquipType"].ToString());
                                            masterWriter.WriteEndElement();
                                        }
                                        else
                                        {
                                            // create a Misc Return Node: <Equipment>
                                            masterWriter.WriteStartElement("Equipment");
                                            masterWriter.WriteEndElement();
                                        }
                                        // Same guard as the outbound side: a short MarriageGrp or
                                        // Meal table leaves an empty, properly closed element.
                                        if (dsReturnItinerary.Tables.Contains("MarriageGrp"))
                                        {
                                            try
                                            {
                                                // create a Misc Return Node: <MarriageGrp_Ind>
                                                masterWriter.WriteStartElement("MarriageGrp_Ind");
                                                masterWriter.WriteString(dsReturnItinerary.Tables["MarriageGrp"].Rows[index]["Ind"].ToString());
                                                masterWriter.WriteEndElement();
                                            }
                                            catch
                                            {
                                                masterWriter.WriteEndElement();
                                            }
                                        }
                                        else
                                        {
                                            // create a Misc Return Node: <MarriageGrp_Ind>
                                            masterWriter.WriteStartElement("MarriageGrp_Ind");
                                            masterWriter.WriteEndElement();
                                        }
                                        if (dsReturnItinerary.Tables.Contains("Meal"))
                                        {
                                            try
                                            {
                                                // create a Misc Return Node: <Meal>
                                                masterWriter.WriteStartElement("Meal");
                                                masterWriter.WriteString(dsReturnItinerary.Tables["Meal"].Rows[index]["MealCode"].ToString());
                                                masterWriter.WriteEndElement();
                                            }
                                            catch
                                            {
                                                masterWriter.WriteEndElement();
                                            }
                                        }
                                        else
                                        {
                                            // create a Misc Return Node: <Meal>
                                            masterWriter.WriteStartElement("Meal");
                                            masterWriter.WriteEndElement();
                                        }
                                        // create a Misc Return Node: <Origin>
                                        masterWriter.WriteStartElement("Origin");
                                        masterWriter.WriteString(dsReturnItinerary.Tables["OriginLocation"].Rows[index]["LocationCode"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a Misc Return Node: <Destination>
                                        masterWriter.WriteStartElement("Destination");
                                        masterWriter.WriteString(dsReturnItinerary.Tables["DestinationLocation"].Rows[index]["LocationCode"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a Misc Return Node: <Carrier>
                                        masterWriter.WriteStartElement("Carrier");
                                        // Like the outbound side, the carrier and flight number
                                        // here come from MarketingAirline, not OperatingAirline.
                                        masterWriter.WriteString(dsReturnItinerary.Tables["MarketingAirline"].Rows[index]["Code"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a Misc Return Node: <FlightNumber>
                                        masterWriter.WriteStartElement("FlightNumber");
                                        masterWriter.WriteString(dsReturnItinerary.Tables["MarketingAirline"].Rows[index]["FlightNumber"].ToString());
                                        masterWriter.WriteEndElement();

                                        // end <ReturnMiscDetails></ReturnMiscDetails>
                                        masterWriter.WriteEndElement();
                                    }
                                }
                                masterWriter.WriteComment("PricingInfo Details");
                                if (!Object.Equals(dsAdtPricingInfo, null))
                                {

                                    // Writes one price-info element per PTC_FareBreakdown row,
                                    // taking FareBasis by the same index and always the first
                                    // FareCalculation row. A block with more breakdown rows than
                                    // FareBasis rows throws.
                                    for (int index = 0; index < dsAdtPricingInfo.Tables["PTC_FareBreakdown"].Rows.Count; index++)
                                    {
                                        masterWriter.WriteStartElement("AdtPriceInfo");
                                        masterWriter.WriteAttributeString("Id", index.ToString());
                                        // create a Misc Node: <FareBasis>
                                        masterWriter.WriteStartElement("FareBasis");
                                        masterWriter.WriteString(dsAdtPricingInfo.Tables["FareBasis"].Rows[index]["Code"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a Misc Node: <GlobalInd>
                                        masterWriter.WriteStartElement("GlobalInd");
                                        masterWriter.WriteString(dsAdtPricingInfo.Tables["FareBasis"].Rows[index]["GlobalInd"].ToString());
                                        masterWriter.WriteEndElement();
                                        // create a Misc Node: <FareCalculation>
                                        masterWriter.WriteStartElement("FareCalculation");
                                        masterWriter.WriteString(dsAdtPricingInfo.Tables["FareCalculation"].Rows[0]["Text"].ToString());
                                        masterWriter.WriteEndElement();

                                        // end <AdtPriceInfo></AdtPriceInfo>
                                        masterWriter.WriteEndElement();
                                    }
                                }
                                // Child price info is written only when chd is not "0", matching
                                // the condition under which the child DataSet was loaded.
                                if (chd != "0")
                                {
                                    if (!Object.Equals(dsChdPricingInfo, null))
                                    {
                                        for (int index = 0; index < dsChdPricingInfo.Tables["PTC_FareBreakdown"].Rows.Count; index++)
                                        {
                                            masterWriter.WriteStartElement("ChdPriceInfo");
                                            masterWriter.WriteAttributeString("Id", index.ToString());
                                            // create a Misc Node: <FareBasis>
                                            masterWriter.WriteStartElement("FareBasis");
                                            masterWriter.WriteString(dsChdPricingInfo.Tables["FareBasis"].Rows[index]["Code"].ToString());
                                            masterWriter.WriteEndElement();
                                            // create a Misc Node: <GlobalInd>
                                            masterWriter.WriteStartElement("GlobalInd");
                                            masterWriter.WriteString(dsChdPricingInfo.Tables["FareBasis"].Rows[index]["GlobalInd"].ToString());
                                            masterWriter.WriteEndElement();
                                            // create a Misc Node: <FareCalculation>
                                            masterWriter.WriteStartElement("FareCalculation");
                                            masterWriter.WriteString(dsChdPricingInfo.Tables["FareCalculation"].Rows[0]["Text"].ToString());
                                            masterWriter.WriteEndElement();

                                            // end <ChdPriceInfo></ChdPriceInfo>
                                            masterWriter.WriteEndElement();
                                        }
                                    }
                                }
                                // Infant price info is written only when inf is not "0". It reads
                                // dsInfPricingInfo, which holds the second or third pricing block,
                                // depending on chd.
                                if (inf != "0")
                                {
                                    if (!Object.Equals(dsInfPricingInfo, null))
                                    {
                                        for (int index = 0; index < dsInfPricingInfo.Tables["PTC_FareBreakdown"].Rows.Count; index++)
                                        {
                                            masterWriter.WriteStartElement("InfPriceInfo");
                                            masterWriter.WriteAttributeString("Id", index.ToString());
                                            // create a Misc Node: <FareBasis>
                                            masterWriter.WriteStartElement("FareBasis");
                                            masterWriter.WriteString(dsInfPricingInfo.Tables["FareBasis"].Rows[index]["Code"].ToString());
                                            masterWriter.WriteEndElement();
                                            // create a Misc Node: <GlobalInd>
                                            masterWriter.WriteStartElement("GlobalInd");
                                            masterWriter.WriteString(dsInfPricingInfo.Tables["FareBasis"].Rows[index]["GlobalInd"].ToString());
                                            masterWriter.WriteEndElement();

                                            // create a Misc Node: <FareCalculation>
                                            masterWriter.WriteStartElement("FareCalculation");
                                            masterWriter.WriteString(dsInfPricingInfo.Tables["FareCalculation"].Rows[0]["Text"].ToString());
                                            masterWriter.WriteEndElement();

                                            // end <InfPriceInfo></InfPriceInfo>
                                            masterWriter.WriteEndElement();
                                        }
                                    }
                                }
                            }

                            //*********************************************END MISC Details*******************************************************

                            // end <MiscDetails></MiscDetails>
                            masterWriter.WriteEndElement();

                            // Written empty for every itinerary, just before ItineraryDetails
                            // closes.
                            masterWriter.WriteStartElement("FareType");
                            masterWriter.WriteEndElement();

                            // end <ItineraryDetails></ItineraryDetails>
                            masterWriter.WriteEndElement();

                            // Only itineraries whose momondoTotAmt is above 200 get a flight
                            // entry. Cheaper ones still appear in the file. Convert.ToDecimal
                            // reads the value in the current culture, the same culture its
                            // ToString used.
                            if (Convert.ToDecimal(momondoTotAmt) > 200)
                            {
                                string marketingMediaMicroSBSecondFuncStr = marketingMediaSBXmlFuction;
                                createMomondoMasterXml(momondoDepSegmentStr, momondoRetSegmentStr, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMediaMicroSBSecondFuncStr);
                            }

                            // Incremented only after an itinerary is fully written, so indices
                            // have no gaps among written itineraries.
                            rowCount++;
                        }
                    }
                }
                // end <MasterDetails></MasterDetails>
                masterWriter.WriteEndElement();

                //end doc
                masterWriter.WriteEndDocument();
                // Close flushes and releases the file. The flight string does not depend on it.
                masterWriter.Close();

                // Returns momondoMasterXmlStr, which holds every flight appended on this instance,
                // including those from earlier calls.
                momondoFinalMaster = momondoMasterXmlStr;
                // Session.Abandon ends the ASP.NET session, including the securityToken stored
                // earlier. It runs only on the success path.
                System.Web.HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception e)
        {
            // Logs e.Source rather than the stack trace. The writer is closed so the file handle
            // is released before false is returned.
            exceptionHander.WriteApplicationError(e.Source);
            momondoFinalMaster = "";
            if (masterWriter != null)
                masterWriter.Close();
            return false;
        }
    }

    /// <summary>
    /// Loads one PricedItinerary into the pricing and itinerary DataSets by position and reads its
    /// TotalAmount into totalAmt. If anything throws, for example when TotalAmount is absent, it
    /// logs the stack trace and returns false, and getMasterXml skips the itinerary.
    /// </summary>
    private bool GetLowFareTableDetails(XmlNode lowFareStr)
    {
        try
        {
            // Fresh DataSets are needed because ReadXml on an existing one would merge this
            // itinerary's rows into the previous itinerary's tables.
            dsAdtPricingInfo = new DataSet();
            dsChdPricingInfo = new DataSet();
            dsInfPricingInfo = new DataSet();
            dsDepartItinerary = new DataSet();
            dsReturnItinerary = new DataSet();            

            pricingInfoCount = 0;
            itineraryCount = 0;
            totalAmt = "";
            // A missing TotalAmount attribute makes the indexer return null, so .Value throws and
            // the method returns false.
            totalAmt = lowFareStr.Attributes["TotalAmount"].Value.ToString();

            #region get priceInfo,Itineries for each <PricedItinerary>
            // Only direct children of the PricedItinerary node are examined. Deeper elements are
            // reached only as part of a child's OuterXml.
            foreach (XmlNode items in lowFareStr)
            {
                if (items.LocalName == "AirItineraryPricingInfo")
                {
                    // Each child is re-read from its own OuterXml, so the DataSet infers its
                    // schema from that fragment alone.
                    StringReader sr = new StringReader(items.OuterXml);
                    // Passenger type comes from position, not from the data: the first block is
                    // adult, the second is child when chd is not "0" and infant otherwise, and the
                    // third is infant. Later blocks are counted but not loaded. Example: adt 2,
                    // chd 0 and inf 1 send the second block to dsInfPricingInfo.
                    if (pricingInfoCount == 0)
                        dsAdtPricingInfo.ReadXml(sr);
                    else if (pricingInfoCount == 1)
                    {
                        if (chd != "0")
                            dsChdPricingInfo.ReadXml(sr);
                        else
                            dsInfPricingInfo.ReadXml(sr);
                    }
                    else if (pricingInfoCount == 2)
                        dsInfPricingInfo.ReadXml(sr);

                    pricingInfoCount++;
                }
                else if (items.LocalName == "OriginDestinationOption")
                {
                    StringReader sr = new StringReader(items.OuterXml);
                    // The first option becomes the outbound leg and the second the return leg. Any
                    // later option is counted and ignored.
                    if (itineraryCount == 0)
                        dsDepartItinerary.ReadXml(sr);
                    else if (itineraryCount == 1)
                        dsReturnItinerary.ReadXml(sr);

                    itineraryCount++;
                }
            }
            #endregion get priceInfo,Itineries for each <PricedItinerary>

            return true;
        }
        catch (Exception e)
        {
            exceptionHander.WriteApplicationError(e.StackTrace);
            return false;
        }
    }

    /// <summary>
    /// Appends one &lt;flight&gt; element to momondoMasterXmlStr containing price, currency, raw
    /// cabin code, card fees, landing URL, airline and the outbound segment, then the return
    /// segment for round trips. The IM marketing-media value adds an img element with the
    /// companyLogo setting first. Any other value leaves it out.
    /// </summary>
    private void createMomondoMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr,
        string momondoTotAmt, string momondoAirlineCode, string indexId,string marketingMediaMasterXmlFunc)
    {

        // feeStr must be cleared before getFeesString runs, because that method appends to the
        // field rather than a local.
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";
        feeStr = getFeesString(momondoTotAmt);

        // The query holds websiteId=accountNo, userHit, the itinerary's index and the cabin
        // display name, in that order. It is encrypted as one string and then appended to
        // landingUrl.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr);
        landingUrlStr = landingUrl + encryptUrlStr;
        // A null marketing-media value throws here, which makes getMasterXml return false.
        if (marketingMediaMasterXmlFunc.ToString() == "IM")
        {
            momondoMasterXmlStr += "<flight>" +
                        "<img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img>" +
                        "<price>" + momondoTotAmt + "</price>" +
                        "<currency>" + currencyCode + "</currency>" +
                        "<class>" + cabinClassCode + "</class>" +
                        "<fees>" + feeStr + "</fees>" +
                        "<url>" + landingUrlStr + "</url>" +
                        "<marketingAirline>" + momondoAirlineCode + "</marketingAirline>" +
                        "<segment>" + momondoDepSegmentStr + "</segment>";
        }
        else
        {
            momondoMasterXmlStr += "<flight>" +
                        "<price>" + momondoTotAmt + "</price>" +
                        "<currency>" + currencyCode + "</currency>" +
                        "<class>" + cabinClassCode + "</class>" +
                        "<fees>" + feeStr + "</fees>" +
                        "<url>" + landingUrlStr + "</url>" +
                        "<marketingAirline>" + momondoAirlineCode + "</marketingAirline>" +
                        "<segment>" + momondoDepSegmentStr + "</segment>";
        }

        // The return segment and the closing tag are appended together, so the flight element is
        // closed on both paths.
        if (momondoRetSegmentStr != "")
            momondoMasterXmlStr += "<segment>" + momondoRetSegmentStr + "</segment></flight>";
        else
            momondoMasterXmlStr += "</flight>";
    }

    /// <summary>
    /// Builds one &lt;fee&gt; for each entry in the comma-separated cardType setting, where each
    /// entry is a name and a percentage joined by a hyphen. The fee is that percentage of
    /// momondoTotAmt, rounded to two places and capped at cardMaxCharge. Example: entry A-2 with a
    /// total of 150 gives 0.02 × 150 = 3.00. With cardMaxCharge 2.5, the amount written is 2.5.
    /// </summary>
    private string getFeesString(string momondoTotAmt)
    {
        string[] tempSpllitStr = ConfigurationManager.AppSettings["cardType"].ToString().Split(',');
        
        for (int index = 0; index < tempSpllitStr.Length; index++)
        {
            // An entry with no hyphen throws on index 1. The exception propagates to getMasterXml,
            // which returns false.
            string[] tempCardCharge = tempSpllitStr[index].Split('-');
            // Math.Round on a decimal rounds half to even, so an unrounded 1.245 becomes 1.24 and
            // 1.255 becomes 1.26.
            string cardCharge = Math.Round(((decimal.Parse(tempCardCharge[1].ToString()) / 100) * decimal.Parse(momondoTotAmt.ToString())), 2).ToString();
            // cardMaxCharge is parsed again for each entry. The comparison uses decimals, but a
            // capped amount is written as the setting's original text.
            if (decimal.Parse(cardCharge) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
                feeStr += "<fee>" +
                            "<paymentName>" + tempCardCharge[0].ToString() + "</paymentName>" +
                            "<amount>" + cardCharge + "</amount>" +
                        "</fee>";
            else
                feeStr += "<fee>" +
                            "<paymentName>" + tempCardCharge[0].ToString() + "</paymentName>" +
                            "<amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount>" +
                        "</fee>";
        }
        return feeStr;
    }

    /// <summary>
    /// Returns the text between the first occurrence of FirstString and the first occurrence of
    /// LastString, each found with a culture-sensitive IndexOf from the start of Text. Example:
    /// Text a[bc]d with [ and ] gives Pos1 = 1 + 1 = 2 and Pos2 = 4, so Substring(2, 2) returns bc.
    /// </summary>
    public string Between(string Text, string FirstString, string LastString)
    {
        string STR = Text;
        string FirstString1 = FirstString;
        string LastString1 = LastString;
        string FinalString;
        // A missing FirstString makes Pos1 equal its length minus one. If LastString is missing or
        // starts before Pos1, the length is negative and Substring throws
        // ArgumentOutOfRangeException.
        int Pos1 = STR.IndexOf(FirstString) + FirstString.Length;
        int Pos2 = STR.IndexOf(LastString);
        FinalString = STR.Substring(Pos1, Pos2 - Pos1);
        return FinalString;
    }
}
