/*
 * Searches a Travelport low-fare service for one account and converts the saved response into a
 * flat master itinerary XML file under the given folder, with a second path that writes a similar
 * file from stored database fares. GetMaster_tp copies the search inputs into fields, lets
 * TravelPortCompressResult write the request, sends it through the Travelport connection at most
 * twice, saves the response and passes it to getMasterAirDetails, or reuses a response file
 * already saved there. getMasterAirDetails reads that file into a DataSet and, for each pricing
 * solution, calls BindFlightDetails, which calls BindSegmentRefDetails and then BindFareInfoRule
 * to rebuild the shared per-itinerary tables and the isFareVisible flag. It then writes or skips
 * one ItineraryDetails element with fares, markup, segments, layover colour bands and fare rule
 * keys. GetAirlineResponse writes the stored-fare file through getMasterOffline_ItineraryXML, and
 * GetTypeList finds a destination type in per-letter XML files.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using zenvoTo;

/// <summary>
/// One instance carries a single search's inputs, DataSet tables, totals and flags in fields that
/// every step overwrites, so two calls overlapping on one instance would overwrite each other's
/// state. The Bind helpers only work once getMasterAirDetails has loaded the response tables. The
/// airline and airport name caches and their code strings are never cleared, so names fetched for
/// one search are reused by later searches on the same instance.
/// </summary>
public class TP_MasterXmlFunctionMeta
{
    /// <summary>
    /// The xmlPath field is hidden by the parameters of the same name in GetMaster_tp and
    /// getMasterAirDetails, so those methods always use the path they are given.
    /// </summary>
    string xmlPath;
    /// <summary>
    /// Search inputs and per-itinerary strings shared across methods. momondoFinalMaster is also
    /// handed to getMasterAirDetails as its out argument, so after that call it holds either
    /// "&lt;Success&gt;&lt;/Success&gt;" or an empty string, and GetAirlineResponse later returns
    /// whatever it last held.
    /// </summary>
    string Arr, Depart, depDate, retDate, jType, classCode, cabinClassCode, Adt, Chd, Inf, momondoTotAmt, momondoAirlineCode, momondoFinalMaster;
    string feeStr, currencyCode, momondoMasterXmlStr, landingUrl, landingUrlStr, landingWebsiteId, encryptUrlStr, userHitStr;
    string departCode, arrivalCode, departDt, websiteId, returnDt, countryStr, cabinCode, DepartType, ReturnType;
    int rowCount;
    string DirStr;
    /// <summary>
    /// Layover working values, reset for every itinerary: layOverDepart and layOverReturn count
    /// down the segments still to come, the LayOverTime pair sums whole hours, the LayOverMinutes
    /// pair sums leftover minutes, and colorStr carries the resulting band "1", "2" or "3" to the
    /// writer.
    /// </summary>
    int hours, minutes, day, layOverDepart, layOverReturn; string colorStr; int depLayOverTime, retLayOverTime, depLayOverMinutes, retLayOverMinutes;
    string indexIdStr;

    /// <summary>
    /// Failures inside the Bind helpers are logged through exceptionHandler and then swallowed, so
    /// getMasterAirDetails goes on with whatever tables were built before the error.
    /// </summary>
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    /// <summary>
    /// TravelCompress writes the search request file that GetMaster_tp loads, and tpConnection
    /// sends it; the connection's URI and, when an account is given, its user name and password are
    /// set again on every attempt.
    /// </summary>
    TravelPortCompressResult TravelCompress = new TravelPortCompressResult();
    Travelport.UniversalApi.Connection.CSharp.Connection tpConnection = new Travelport.UniversalApi.Connection.CSharp.Connection();
    string cabinClassStr = "";
    DataSet dataset = new DataSet();
    DataTable dt = new DataTable();
    /// <summary>
    /// Tables taken by element name from the response DataSet in getMasterAirDetails. The dtNew
    /// tables, dtDepartFlight, dtReturnFlight and the booking and fare subsets are per-itinerary
    /// copies that BindFlightDetails and its helpers rebuild for each pricing solution before
    /// anything reads them.
    /// </summary>
    DataTable dtAirPricingSolution = new DataTable(), dtJourney = new DataTable(), dtFareInfo = new DataTable(), dtAirSegment = new DataTable(), dtFlightDetails = new DataTable(), dtFlightDetailsRef = new DataTable();
    DataTable dtAirPriceInfo = new DataTable(), dtAirSegmentRef = new DataTable(), dtNewJouney = new DataTable(), dtNewAirSegmentRef = new DataTable();
    DataTable dtNewAirSeg = new DataTable(), dtDepartFlight = new DataTable(), dtReturnFlight = new DataTable(), dtFareInfoRef = new DataTable(), dtFareRuleKey = new DataTable(), dtNewFareInfoRef = new DataTable(), dtNewAirPrice = new DataTable();
    DataTable dtNewFareRuleKeyInfo = new DataTable(), dtBookingCodeInfo = new DataTable(), dtConnection = new DataTable(), dtPricingSolutionClone = new DataTable();
    DataTable dtBookingInfo = new DataTable();
    DataTable dtBookingInfoClone = new DataTable();
    DataTable dtTaxInfo = new DataTable();
    string miscCharges = "0.00";
    /// <summary>
    /// FlightDetails rows for each direction, one per entry under a segment, built by
    /// BindSegmentRefDetails only for visible itineraries, each carrying its segment's flight
    /// number and carrier.
    /// </summary>
    DataTable dtDepartFlight_Segment = new DataTable(), dtReturnFlight_Segment = new DataTable();
    string flightBookingRes = "";
    DataSet dsMasterAirDetails = new DataSet();
    Core.Common.Encrypt encrypt = new Core.Common.Encrypt();
    int depTravelTime = 0, retTravelTime = 0;
    /// <summary>
    /// Per-passenger markup for each type, written by reference by getTotalMarkupWithMarkupType for
    /// every visible itinerary and multiplied by adtCount, chdCount and infCount; totalMarkup keeps
    /// the call's return value.
    /// </summary>
    decimal adtMarkup = 0, chdMarkup = 0, infMarkup = 0, totalMarkup = 0;
    int adtCount = 0, chdCount = 0, infCount = 0;
    /// <summary>
    /// Empty for a normal search and "_OFF" for a permitted-carrier search. It is added to the
    /// request, response and master file names, so both kinds of search can keep their files in the
    /// same folder without overwriting each other.
    /// </summary>
    string xmlNameSuffix = "";
    Markup_Function markup_function = new Markup_Function();
    /// <summary>
    /// Default service address from configuration, used when the account has no stored URL.
    /// GetMaster_tp declares a local with the same name, so inside that method the field is reached
    /// as this.tpUri.
    /// </summary>
    string tpUri = System.Configuration.ConfigurationManager.AppSettings["tpUrl"];
    string gdsProvider = "1P";
    string targetBranch = "YOUR_TARGET_BRANCH";
    /// <summary>
    /// Offline-fare helper: GetMaster_tp uses it for the airline lists passed to the request
    /// builder and GetAirlineResponse for stored itineraries, while getMasterAirDetails creates its
    /// own instance for the per-itinerary price check.
    /// </summary>
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    CommonFunction commonFunction = new CommonFunction();
    /// <summary>
    /// Name caches keyed by airline and airport code. The comma-joined code strings record which
    /// codes have already been looked up, so each name is fetched once per instance and
    /// Hashtable.Add is only called for a code not yet stored.
    /// </summary>
    System.Collections.Hashtable htAirLineName = new System.Collections.Hashtable();
    System.Collections.Hashtable htAirportName = new System.Collections.Hashtable();
    string airlineCodeStr = "", airportCodeStr = "";
    /// <summary>
    /// Offline per-passenger fares returned by reference from ConvertOffline_Online. They are set
    /// to zero at the start of every itinerary, so they stay zero when the ShowOfflineFare setting
    /// is false.
    /// </summary>
    decimal adtOfflineFare = 0, chdOfflineFare = 0, infOfflineFare = 0;
    /// <summary>
    /// True when an itinerary is written with the service's own price, false when a stored offline
    /// fare is used instead. It starts true for each itinerary; only the offline check and the
    /// price comparison after it can change it.
    /// </summary>
    bool isOnlineFare = true;
    /// <summary>
    /// Price of one passenger type for the current itinerary, base fare plus taxes without the
    /// currency prefix, handed to the markup lookup.
    /// </summary>
    decimal adtTotFare = 0, chdTotFare = 0, infTotFare = 0;
    /// <summary>
    /// Codeshare rules for the account and route, loaded once per response and read by
    /// BindSegmentRefDetails when the CodeShareDisabled setting is "1".
    /// </summary>
    DataTable dtAirlineCodeShare = new DataTable();
    DataTable dtPassengerType = new DataTable();
    /// <summary>
    /// Set back to true at the start of BindSegmentRefDetails and cleared there by the same-carrier
    /// or codeshare checks. While false, BindFlightDetails skips BindFareInfoRule and
    /// getMasterAirDetails writes nothing for that pricing solution.
    /// </summary>
    bool isFareVisible = true;
    /// <summary>
    /// Sets the thread's culture and UI culture to en-GB, so every decimal.Parse, number ToString,
    /// Convert.ToDateTime and date format in this class uses a dot as decimal separator, reads
    /// dates day first and writes English day and month names. The setting stays on the thread
    /// after the constructor returns.
    /// </summary>
    public TP_MasterXmlFunctionMeta()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = ci;
        System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
    }
    /// <summary>
    /// Returns "&lt;Success&gt;&lt;/Success&gt;" when the master file was written, the service's
    /// faultstring text, a faultError fragment on other failures, or null when a permitted-carrier
    /// search finds no airlines and no saved response exists. The itineraries themselves are only
    /// in MasterAirDetails_TP plus the suffix under xmlPath. Inputs go into fields first because
    /// getMasterAirDetails, the markup lookup and the offline check read them from there.
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier=null, string Dir=null)
    {
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        // accountNo must not be null, since ToString is called on it here before any null test
        // further down.
        websiteId = accountNo.ToString();
        departDt = DepartDate; adtCount = AdtCount; chdCount = ChdCount; infCount = Infcount;
        returnDt = ReturnDate;
          
        // DepartType and ReturnType come from the destination files through GetTypeList and are
        // passed to the request builder; an empty code leaves the field with whatever an earlier
        // call on this instance set.
        if (!string.IsNullOrEmpty(DepartCode))
        {
            DepartType = GetTypeList(DepartCode);
        }
        if (!string.IsNullOrEmpty(ArrivalCode))
        {
            ReturnType = GetTypeList(ArrivalCode);
        }
        cabinClassCode = cabinClass;
        // landingUrl and currencyCode must exist in configuration: AppSettings gives null for a
        // missing key, and ToString on it throws before any search starts.
        landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo.ToString();
        userHitStr = userHit;
        currencyCode = System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString();
        
        // Maps the requested cabin to the name sent in the request and the one-letter code used by
        // the offline fare and markup lookups, for example "BIZ" to "Business" and "J". Any other
        // value leaves both untouched, which on a new instance means an empty cabinClassStr and a
        // null cabinCode.
        if (cabinClassCode == "BIZ")
        {
            cabinClassStr = "Business"; cabinCode = "J";
        }
        else if (cabinClassCode == "ECO")
        {
            cabinClassStr = "Economy"; cabinCode = "Y";
        }
        else if (cabinClassCode == "FST")
        {
            cabinClassStr = "First"; cabinCode = "F";
        }
        else if (cabinClassCode == "FLX")
        {
            cabinClassStr = "PremiumEconomy"; cabinCode = "P";
        }

        DirStr = Dir;

        // Offline Fare Changes
        System.Collections.Generic.List<string> airArr = null, airLineCodeListSession = null;
        // A null or false isonlyPermittedCarrier means a normal search. True switches every file
        // name to the "_OFF" suffix and passes the airlines the offline store lists for this
        // route, date and cabin to the request builder.
        if (isonlyPermittedCarrier != null)
        {
            if ((bool)isonlyPermittedCarrier)  // To get the response from offline fare
            {   // when i get this response 750 fare response came from database or it will 650
                xmlNameSuffix = "_OFF";
                airArr = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);

                // The session table maps each list position to its airline code, for example a
                // list of three codes becomes keys 0, 1 and 2.
                System.Collections.Hashtable ht = new System.Collections.Hashtable();
                if (!object.Equals(airArr, null)) //no airlines found in database, if null call TP search fare 750 and based on these airlines code 650 fare return. (650 & 750 fare is different)
                {
                    for (int i = 0; i < System.Linq.Enumerable.Count(airArr); i++)
                    {
                        ht.Add(i, (string)airArr[i]);
                    }
                    System.Web.HttpContext.Current.Session["airine"] = ht; // In offline to online function, it needs to check the completeness of itinerary so for that 750 search fare come from this session.
                }
            }
        }
        // assigning the airlinecode list for to get the suppressed airlines form database
        airLineCodeListSession = offlineToOnline.FindListOfAirlinesCode(accountNo, null, null);
        // End
        string strPath = "~/SiteConfig/" + accountNo.ToString();
        // The account's currency comes from the first row of SiteConfig/<account>/siteConfig.xml.
        // A missing file, or a first row without a currencyCode column, falls back to the
        // configured default; an empty first table keeps the default set earlier.
        if (System.IO.File.Exists(System.Web.HttpContext.Current.Server.MapPath(strPath.ToString() + "/siteConfig.xml")))
        {
            DataSet dsSiteConfig = new DataSet();
            dsSiteConfig.ReadXml(System.Web.HttpContext.Current.Server.MapPath(strPath.ToString() + "/siteConfig.xml"));
            if (!object.Equals(dsSiteConfig, null))
            {
                if (dsSiteConfig.Tables[0].Rows.Count > 0)
                {
                    try
                    {
                        currencyCode = dsSiteConfig.Tables[0].Rows[0]["currencyCode"].ToString();
                    }
                    catch
                    {
                        currencyCode = System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString();
                    }
                }
            }
        }
        else
            currencyCode = System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString();

        // A response saved earlier under this folder, journey type and suffix lets the method skip
        // the remote call and build the master file straight from that file.
        bool IsOfflineXmlExists = false;
        if (System.IO.File.Exists(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml"))
            IsOfflineXmlExists = true; // when the xml of 650 fare available

        // The remote search runs when it is not a permitted-carrier search, or when one found
        // airlines, and no saved response exists. For example, a permitted-carrier search with no
        // airlines listed and no saved file reaches the last branch and returns null.
        if ((isonlyPermittedCarrier != true || !object.Equals(airArr, null)) && !IsOfflineXmlExists)
        { // it finds in TP search xml
            int callcount = 0;

            // At most two requests go out: a null response or a <faultcode> response on the first
            // try raises callcount and loops, rebuilding and resending the request, and either
            // outcome on the second try breaks out. A good response breaks at once.
            while (true)
            {
                TravelCompress.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinClassStr, AdtCount, ChdCount, Infcount, journeyType, xmlPath, DepartType, ReturnType, airArr, airLineCodeListSession, xmlNameSuffix, null, false, accountNo, DirStr, null);
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                // The request that is sent is read back from the W_Rq file under xmlPath, so
                // SearchLowFareSearch must have written that file; if it is absent, Load throws
                // out of this method to the caller.
                xDoc.Load(xmlPath + "/01_1P_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");

                // This local hides the field of the same name. It stays empty when accountNo is
                // null or empty or the account has no stored URL, and then the configured default
                // address is used.
                string tpUri = string.Empty;

                if (!string.IsNullOrEmpty(accountNo))
                {
                    tpUri = commonFunction.GetWebSiteApiCredential("URl", "Flight", accountNo).ToString();
                    tpConnection.UserName = commonFunction.GetWebSiteApiCredential("partnerId", "Flight", accountNo).ToString();
                    tpConnection.Password = commonFunction.GetWebSiteApiCredential("password", "Flight", accountNo).ToString();
                }

                if (!string.IsNullOrEmpty(tpUri))
                    tpConnection.Uri = new Uri(tpUri);
                else
                    tpConnection.Uri = new Uri(this.tpUri.ToString());

                XmlDocument xResponse = null;
                xResponse = tpConnection.SendRequest(xDoc);
                if (object.Equals(xResponse, null))
                { // when the response is null, it tries only 2 times
                    // A null response returns this message wrapped in MasterDetails, whereas the
                    // other failure results of this method are a bare faultError element or the
                    // service's own text.
                    flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                    if (callcount == 0) { callcount++; continue; }
                    break;
                }
                else if (xResponse.InnerXml.ToString().Contains("<faultcode>"))
                {// when did not find the response
                    // The <faultcode> response is saved, read back from disk, and the text of its
                    // first faultstring element becomes the result, so after a second such
                    // response that text is returned.
                    xResponse.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                    XmlDocument xDocResponse = new XmlDocument();
                    xDocResponse.Load(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                    System.Xml.XmlNode node = xDocResponse.SelectSingleNode("//faultstring");
                    flightBookingRes = node.InnerText;
                    if (callcount != 0) { break; }
                    callcount++;
                }
                else
                {// when find the response
                    // getMasterAirDetails reads the response from this file by name, so it has to
                    // be saved before that call.
                    xResponse.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                    // This catch handles exceptions raised outside getMasterAirDetails' own
                    // handling, for example a null marketingMedia failing on ToString, and reports
                    // them as the faultError fragment after logging.
                    try
                    {
                        string marketingMediaMasterXmlGet = marketingMedia.ToString();
                        // On success momondoFinalMaster holds "<Success></Success>", which becomes
                        // the return value; an empty value or a false result becomes the
                        // faultError fragment.
                        if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMediaMasterXmlGet, accountNo))
                        {
                            if (momondoFinalMaster != "")
                                flightBookingRes = momondoFinalMaster;
                            else
                                flightBookingRes = "<faultError>Server error!!</faultError>";
                        }
                        else
                        {
                            flightBookingRes = "<faultError>Server error!!</faultError>";
                        }
                    }
                    catch (Exception ex)
                    {
                        exceptionHandler.WriteApplicationError(ex.StackTrace);
                        flightBookingRes = "<faultError>Server error!!</faultError>";
                    }
                    break;
                }
            }
        }
        else if (IsOfflineXmlExists)
        {  // take the offline response and convert online response
            // Builds the master file from the saved response without contacting the service and
            // maps the outcome to the same return values as the remote path.
            string marketingMediaMasterXmlGet = marketingMedia.ToString();
            if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMediaMasterXmlGet, accountNo))
            {
                if (momondoFinalMaster != "")
                    flightBookingRes = momondoFinalMaster;
                else
                    flightBookingRes = "<faultError>Server error!!</faultError>";
            }
            else
            {
                flightBookingRes = "<faultError>Server error!!</faultError>";
            }
        }
        else
            flightBookingRes = null;

        return flightBookingRes;
    }
    /// <summary>
    /// Writes MasterAirDetails_TP plus the suffix under xmlPath from the saved response and reports
    /// the result through the return value and momondoFinalMaster. DataSet.ReadXml makes one table
    /// per repeated element and links nested elements through generated &lt;Parent&gt;_Id columns,
    /// which is how pricing solutions, journeys, pricing infos and booking infos are matched in the
    /// Bind helpers. Any exception is logged with the user-hit string, closes the writer and
    /// returns false with an empty momondoFinalMaster, keeping whatever part of the file was
    /// already written.
    /// </summary>
    private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        System.Xml.XmlTextWriter objXmlPaxTextWriter = null;
        try
        {
            dataset = new System.Data.DataSet();
            momondoFinalMaster = "";
            // ReadXml throws when the response file is missing or not well-formed XML, and the
            // catch turns that into false.
            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");

            if (!object.Equals(dataset, null))
            {
                MarkupHelper markuphelper = new MarkupHelper();
                // Codeshare rules are fetched once per response for this account and route and
                // reused for every pricing solution.
                dtAirlineCodeShare = markuphelper.GetAirlineCodeShare(accountNo, departCode, arrivalCode);

                // A lookup by element name gives null when the response has no such element;
                // AirPricingSolution has to be present, because the clone below is taken from it.
                dtAirPricingSolution = dataset.Tables["AirPricingSolution"];
                dtJourney = dataset.Tables["Journey"];
                dtFareInfo = dataset.Tables["FareInfo"];
                dtAirSegment = dataset.Tables["AirSegment"];
                dtFlightDetails = dataset.Tables["FlightDetails"];
                dtFlightDetailsRef = dataset.Tables["FlightDetailsRef"];
                dtFareRuleKey = dataset.Tables["FareRuleKey"];
                dtBookingCodeInfo = dataset.Tables["CodeshareInfo"];
                dtBookingInfo = dataset.Tables["BookingInfo"];
                dtAirSegmentRef = dataset.Tables["AirSegmentRef"];
                dtAirPriceInfo = dataset.Tables["AirPricingInfo"];
                dtFareInfoRef = dataset.Tables["FareInfoRef"];
                dtPassengerType = dataset.Tables["PassengerType"];
                dtConnection = dataset.Tables["Connection"];
                // The clone keeps the schema but types the three price columns as decimal, so the
                // stripped strings are converted when each row is imported and later decimal.Parse
                // calls receive plain numbers.
                dtPricingSolutionClone = dtAirPricingSolution.Clone();
                dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);
                //removing currency from itinerary
                foreach (DataRow dr in dtAirPricingSolution.Rows)
                {
                    // Removing three characters drops the currency code in front of each amount,
                    // for example "GBP512.40" becomes "512.40"; every price is taken to carry such
                    // a prefix.
                    string TotalPrice1 = dr["TotalPrice"].ToString().Remove(0, 3);
                    string BasePrice1 = dr["BasePrice"].ToString().Remove(0, 3);
                    string Taxes1 = dr["Taxes"].ToString().Remove(0, 3);
                    dr["TotalPrice"] = TotalPrice1;
                    dr["BasePrice"] = BasePrice1;
                    dr["Taxes"] = Taxes1;
                    dtPricingSolutionClone.ImportRow(dr);
                }
                // DefaultView.ToTable copies the decimal-typed rows into a new table, which
                // replaces the raw one for the loop below.
                dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();
                // Passing null as the encoding writes UTF-8 and leaves the encoding attribute out
                // of the XML declaration; an existing file of the same name is overwritten.
                objXmlPaxTextWriter = new System.Xml.XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                objXmlPaxTextWriter.Formatting = System.Xml.Formatting.Indented;
                objXmlPaxTextWriter.WriteStartDocument();
                objXmlPaxTextWriter.WriteStartElement("MasterDetails");

                // To get the busniess country or territory -- 11/10/2019
                countryStr = markup_function.getCountryName(arrivalCode);
                // Only the part after the first hyphen of the country name is passed to the markup
                // lookup, and "0" when the name is empty. A non-empty name without a hyphen gives
                // a one-element array, and the index then throws into the catch.
                if ((countryStr != ""))
                {
                    countryStr = countryStr.Split('-')[1].ToString();
                }
                else
                    countryStr = "0";


                #region ALL FLIGHT DETAILS
                // One ItineraryDetails element is written per visible pricing solution.
                // BindFlightDetails rebuilds all per-itinerary tables and isFareVisible from the
                // solution's generated AirPricingSolution_Id before anything here reads them.
                for (int a = 0; a < dtAirPricingSolution.Rows.Count; a++)
                {
                    // to check the offline to online fare return true or false
                    isOnlineFare = true; adtOfflineFare = 0; chdOfflineFare = 0; infOfflineFare = 0;

                    momondoTotAmt = "";
                    momondoAirlineCode = "";
                    indexIdStr = "";
                    decimal offlineAddonAmt = 0; //Offline addon for AIF

                    string AirPriceSolId = dtAirPricingSolution.Rows[a]["AirPricingSolution_Id"].ToString();
                    BindFlightDetails(AirPriceSolId);

                    if (isFareVisible) // isFareVisible becomes false when a segment is there, which is ot same carrier and differnt code
                    {
                        // Departure segments minus one, for example 1 for a two-segment departure,
                        // kept as a string and parsed back to an int for the offline check.
                        string departFlightInitial = (dtDepartFlight.Rows.Count - 1).ToString();
                        string carrierValue = dtDepartFlight.Rows[0]["Carrier"].ToString();
                        string departBookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();
                        string returnBookingCode = null;

                        // The return flight times are summed here only to give the markup lookup a
                        // return duration; the sum is cleared after that and built again while the
                        // return rows are written.
                        retTravelTime = 0;
                        if (!object.Equals(dtReturnFlight, null))
                        { // get the travelling time of the return direction flights
                            for (int y = 0; y < dtReturnFlight.Rows.Count; y++)
                            {
                                // FlightTime is parsed as whole minutes, as the division by 60
                                // further down shows; a blank or non-numeric value throws into the
                                // method's catch.
                                retTravelTime = retTravelTime + int.Parse(dtReturnFlight.Rows[y]["FlightTime"].ToString());
                            }
                            if (!object.Equals(dtReturnFlight, null) && dtReturnFlight.Rows.Count > 0)
                                returnBookingCode = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                        }

                        #region Checking OFFLINE FARE VALUE
                        // ShowOfflineFare must be present and hold true or false in any letter
                        // case, since bool.Parse rejects anything else. When true,
                        // ConvertOffline_Online decides whether a stored fare replaces this
                        // itinerary's price and returns the offline fares per type by reference.
                        if (bool.Parse(System.Configuration.ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                        {
                            string returnCarrierValue = "";
                            string returnFlightInitialValue = "0";
                            // For a return journey the first return carrier and the return stop
                            // count are added; any other journey type passes an empty carrier and
                            // a stop count of zero.
                            if (jType == "R")
                            {
                                returnCarrierValue = dtReturnFlight.Rows[0]["Carrier"].ToString();
                                returnFlightInitialValue = (dtReturnFlight.Rows.Count - 1).ToString();
                            }
                            CheckOffline_OnlineFare objoffline = new CheckOffline_OnlineFare();
                            isOnlineFare = objoffline.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, carrierValue, int.Parse(departFlightInitial), ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, returnCarrierValue, int.Parse(returnFlightInitialValue), accountNo, departBookingCode, returnBookingCode, returnDt, xmlPath);
                        }
                        #endregion

                        // Keeps one row per distinct combination of fare rule key, fare reference,
                        // fare type and fare basis, because the rule keys are collected across all
                        // of the itinerary's pricing infos and can repeat; only the first row is
                        // read afterwards.
                        dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, "FareRuleKey_Text", "FareInfoRef", "FareType", "FareBasis");
                        int adtChdInfCount = 0;
                        // Each pricing info row gives one passenger type's price as base plus
                        // taxes after dropping the currency prefix, for example "GBP400.00" and
                        // "GBP85.50" on an ADT row give adtTotFare 485.50. A row that fails to
                        // parse, or a type other than ADT, CNN or INF, is skipped and leaves the
                        // earlier value in place.
                        while (adtChdInfCount < dtNewAirPrice.Rows.Count)
                        {
                            try
                            {
                                string passengerType = dtNewAirPrice.Rows[adtChdInfCount]["PassengerType"].ToString();
                                decimal totalPrice1 = decimal.Parse(dtNewAirPrice.Rows[adtChdInfCount]["BasePrice"].ToString().Remove(0, 3).ToString());
                                decimal totalTax1 = decimal.Parse(dtNewAirPrice.Rows[adtChdInfCount]["Taxes"].ToString().Remove(0, 3).ToString());
                                if (passengerType == "ADT")
                                {
                                    adtTotFare = totalPrice1 + totalTax1;
                                }
                                else if (passengerType == "CNN")
                                {
                                    chdTotFare = totalPrice1 + totalTax1;
                                }
                                else if (passengerType == "INF")
                                {
                                    infTotFare = totalPrice1 + totalTax1;
                                }
                            }
                            catch (System.Exception)
                            {
                            }

                            adtChdInfCount++;
                        }
                        //To get the Hrs and Minutes for the total flight travel time
                        decimal onTC = 0, onTD = 0, orTC = 0, orTD = 0; depTravelTime = 0;
                        // First need to SUM all the flight time of the departure flights -- 15/10/2019
                        for (int y = 0; y < dtDepartFlight.Rows.Count; y++)
                        {
                            depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[y]["FlightTime"].ToString());
                        }
                        // Calculate the departure travel time after complete the sum of the DEP Travel time
                        if (depTravelTime > 0)
                        {
                            // The hours are truncated and the minutes are the remainder. For
                            // example, 135 minutes gives 2.25 hours, so onTC is 2 and onTD is 15.
                            double onlineDuration = depTravelTime / 60.0;
                            onTC = decimal.Parse((Math.Truncate(onlineDuration).ToString()));
                            onTD = depTravelTime % 60;
                        }

                        depTravelTime = 0;

                        // Same split for the return direction. A one-way search has no return
                        // times, so orTC and orTD stay zero and the packed return time is 0.00.
                        if (retTravelTime > 0)
                        {
                            double orDuration = retTravelTime / 60.0;
                            orTC = decimal.Parse((Math.Truncate(orDuration).ToString()));
                            orTD = retTravelTime % 60;
                        }
                        retTravelTime = 0;

                        // The duration is packed as hours, a dot, then two-digit minutes. For
                        // example, 125 minutes gives 2 and 5, so the markup lookup receives 2.05.
                        decimal onlineTravelTime = Convert.ToDecimal(onTC.ToString() + "." + onTD.ToString("00"));
                        decimal orTravelTime = Convert.ToDecimal(orTC.ToString() + "." + orTD.ToString("00"));

                        // Stop counts for the markup lookup, taken as segments minus one; a
                        // one-way search passes -1 for the return.
                        int depFlInitVal = dtDepartFlight.Rows.Count - 1;
                        int retFlInitVal = dtReturnFlight.Rows.Count - 1;
                        //to get markup amt airline wise
                        totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, carrierValue, cabinCode, adtCount, chdCount, infCount, departDt, returnDt, onlineTravelTime, orTravelTime, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(), countryStr, adtTotFare, chdTotFare, infTotFare, depFlInitVal, retFlInitVal, departBookingCode, returnBookingCode, null,null,null);

                        // When the stored fare applies, offlineTot is the offline price for every
                        // passenger, for example an adult fare of 200 for two adults and a child
                        // fare of 150 for one child gives 550.
                        decimal offlineTot = 0;

                        //GETTING offline amount
                        if (!isOnlineFare)
                        {
                            offlineTot = adtOfflineFare * adtCount;
                        }
                        //END
                        //for itiary we will not show the markup amt
                        offlineAddonAmt = adtMarkup * adtCount; //Offline addon for AIF
                        if (Chd != "0")
                        {
                            offlineAddonAmt += chdMarkup * chdCount; //Offline addon for AIF
                            if (!isOnlineFare)
                            {
                                offlineTot += chdOfflineFare * chdCount;
                            }
                        }
                        if (Inf != "0")
                        {
                            offlineAddonAmt += infMarkup * infCount; //Offline addon for AIF
                            if (!isOnlineFare)
                            {
                                offlineTot += infOfflineFare * infCount;
                            }
                        }
                        // The shown total is the service's TotalPrice plus the whole markup, for
                        // example 640.00 plus 25 gives 665.00; minMasStr carries the same figure
                        // to the writer.
                        momondoTotAmt = (decimal.Parse(dtAirPricingSolution.Rows[a]["TotalPrice"].ToString()) + offlineAddonAmt).ToString();
                        string minMasStr = (decimal.Parse(dtAirPricingSolution.Rows[a]["TotalPrice"].ToString()) + offlineAddonAmt).ToString();

                        // A stored fare is kept only when it is not dearer than the marked-up
                        // service price: against a total of 665.00, an offline total of 550 keeps
                        // the stored fare, while 700 sets isOnlineFare back to true.
                        if (offlineTot > decimal.Parse(momondoTotAmt))
                        {
                            isOnlineFare = true;
                        }

                        // The index attribute tells the sources apart: "tp_" plus the solution id
                        // for a service price, "db_" plus id+1000 for a service itinerary priced
                        // with a stored fare, and "db_" plus id+2000 for every itinerary of a
                        // permitted-carrier search. For example solution 7 gives "tp_7", "db_1007"
                        // or "db_2007".
                        if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                        {
                            if (isOnlineFare)
                                indexIdStr = "tp_" + AirPriceSolId;
                            else
                                indexIdStr = "db_" + (int.Parse(AirPriceSolId) + 1000).ToString();
                        }
                        else    // to get the response from the offline fare search
                        {
                            indexIdStr = "db_" + (int.Parse(AirPriceSolId) + 2000).ToString();
                        }

                        objXmlPaxTextWriter.WriteStartElement("ItineraryDetails");
                        objXmlPaxTextWriter.WriteAttributeString("index", indexIdStr);
                        // Service prices are written per type without the currency prefix, with
                        // the markup as MiscFees. Pricing info rows are picked by position: adult
                        // at 0, child at 1, and infant at 2 when children travel or at 1 when they
                        // do not, so the rows must come in adult, child, infant order.
                        if (isOnlineFare)
                        {
                            objXmlPaxTextWriter.WriteStartElement("AdtCount");
                            objXmlPaxTextWriter.WriteString(Adt);
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("AdtBaseFare");
                            // In this branch the shown and the Row base fare are both the
                            // service's value; the stored-fare branch fills them with the offline
                            // fare.
                            objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("RowAdtBaseFare");
                            objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("AdtTaxFees");
                            objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3).ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("AdtMiscFees");
                            objXmlPaxTextWriter.WriteString(adtMarkup.ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            if (Chd != "0")
                            {
                                objXmlPaxTextWriter.WriteStartElement("ChdCount");
                                objXmlPaxTextWriter.WriteString(Chd);
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdBaseFare");
                                objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("RowChdBaseFare");
                                objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdTaxFees");
                                objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdMiscFees");
                                objXmlPaxTextWriter.WriteString(chdMarkup.ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            else
                            {
                                // A type with no passengers still gets empty Count, BaseFare,
                                // TaxFees and MiscFees elements, so readers find the same element
                                // names whichever counts were searched.
                                objXmlPaxTextWriter.WriteStartElement("ChdCount");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdBaseFare");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdTaxFees");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdMiscFees");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            if (Inf != "0")
                            {
                                objXmlPaxTextWriter.WriteStartElement("InfCount");
                                objXmlPaxTextWriter.WriteString(Inf);
                                objXmlPaxTextWriter.WriteEndElement();
                                if (Chd != "0")
                                {
                                    objXmlPaxTextWriter.WriteStartElement("InfBaseFare");
                                    objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    objXmlPaxTextWriter.WriteEndElement();
                                    objXmlPaxTextWriter.WriteStartElement("RowInfBaseFare");
                                    objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    objXmlPaxTextWriter.WriteEndElement();
                                    objXmlPaxTextWriter.WriteStartElement("InfTaxFees");
                                    objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3).ToString());
                                    objXmlPaxTextWriter.WriteEndElement();
                                }
                                else
                                {
                                    objXmlPaxTextWriter.WriteStartElement("InfBaseFare");
                                    objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    objXmlPaxTextWriter.WriteEndElement();
                                    objXmlPaxTextWriter.WriteStartElement("RowInfBaseFare");
                                    objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    objXmlPaxTextWriter.WriteEndElement();
                                    objXmlPaxTextWriter.WriteStartElement("InfTaxFees");
                                    objXmlPaxTextWriter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                                    objXmlPaxTextWriter.WriteEndElement();
                                }
                                objXmlPaxTextWriter.WriteStartElement("InfMiscFees");
                                objXmlPaxTextWriter.WriteString(infMarkup.ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            else
                            {
                                objXmlPaxTextWriter.WriteStartElement("InfCount");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("InfBaseFare");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("InfTaxFees");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("InfMiscFees");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            // Youth elements are written empty in this branch only; the
                            // stored-fare branch has none.
                            objXmlPaxTextWriter.WriteStartElement("YthCount");
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("YthBaseFare");
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("YthTaxFees");
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("YthMiscFees");
                            objXmlPaxTextWriter.WriteEndElement();
                            // TotAmount and TotAmountMarkup both carry the marked-up total,
                            // RowTotAmount the service's own total, and markupAmt their
                            // difference, for example 665.00 less 640.00 gives 25.00.
                            objXmlPaxTextWriter.WriteStartElement("TotAmount");
                            objXmlPaxTextWriter.WriteString(minMasStr);
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("RowTotAmount");
                            objXmlPaxTextWriter.WriteString(dtAirPricingSolution.Rows[a]["TotalPrice"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("TotAmountMarkup");
                            objXmlPaxTextWriter.WriteString(minMasStr);
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("markupAmt");
                            objXmlPaxTextWriter.WriteString((decimal.Parse(minMasStr) - decimal.Parse(dtAirPricingSolution.Rows[a]["TotalPrice"].ToString())).ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                        }
                        else //while offline fare is not same online fare
                        {
                            // With a stored fare each type's base fare is the offline
                            // per-passenger fare, taxes and misc fees are "0.00", and
                            // offlineAddonAmt is rebuilt as the offline sum over all passengers,
                            // so the markup computed earlier is not part of this price.
                            objXmlPaxTextWriter.WriteStartElement("AdtCount");
                            objXmlPaxTextWriter.WriteString(Adt);
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("AdtBaseFare");
                            objXmlPaxTextWriter.WriteString(adtOfflineFare.ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("RowAdtBaseFare");
                            objXmlPaxTextWriter.WriteString(adtOfflineFare.ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("AdtTaxFees");
                            objXmlPaxTextWriter.WriteString("0.00");
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("AdtMiscFees");
                            objXmlPaxTextWriter.WriteString("0.00");
                            objXmlPaxTextWriter.WriteEndElement();
                            offlineAddonAmt = adtOfflineFare * adtCount; //Offline addon for AIF
                            if (Chd != "0")
                            {
                                objXmlPaxTextWriter.WriteStartElement("ChdCount");
                                objXmlPaxTextWriter.WriteString(Chd);
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdBaseFare");
                                objXmlPaxTextWriter.WriteString(chdOfflineFare.ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("RowChdBaseFare");
                                objXmlPaxTextWriter.WriteString(chdOfflineFare.ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdTaxFees");
                                objXmlPaxTextWriter.WriteString("0.00");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdMiscFees");
                                objXmlPaxTextWriter.WriteString("0.00");
                                objXmlPaxTextWriter.WriteEndElement();
                                offlineAddonAmt += chdOfflineFare * chdCount; //Offline addon for AIF
                            }
                            else
                            {
                                objXmlPaxTextWriter.WriteStartElement("ChdCount");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdBaseFare");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdTaxFees");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("ChdMiscFees");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            if (Inf != "0")
                            {
                                objXmlPaxTextWriter.WriteStartElement("InfCount");
                                objXmlPaxTextWriter.WriteString(Inf);
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("InfBaseFare");
                                objXmlPaxTextWriter.WriteString(infOfflineFare.ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("RowInfBaseFare");
                                objXmlPaxTextWriter.WriteString(infOfflineFare.ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("InfTaxFees");
                                objXmlPaxTextWriter.WriteString("0.00");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("InfMiscFees");
                                objXmlPaxTextWriter.WriteString("0.00");
                                objXmlPaxTextWriter.WriteEndElement();
                                offlineAddonAmt += infOfflineFare * infCount; //Offline addon for AIF
                            }
                            else
                            {
                                objXmlPaxTextWriter.WriteStartElement("InfCount");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("InfBaseFare");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("InfTaxFees");
                                objXmlPaxTextWriter.WriteEndElement();
                                objXmlPaxTextWriter.WriteStartElement("InfMiscFees");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            // All three totals carry the offline sum, and markupAmt is zero
                            // because the value is subtracted from itself.
                            momondoTotAmt = offlineAddonAmt.ToString();
                            objXmlPaxTextWriter.WriteStartElement("TotAmount");
                            objXmlPaxTextWriter.WriteString(offlineAddonAmt.ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("RowTotAmount");
                            objXmlPaxTextWriter.WriteString(offlineAddonAmt.ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("TotAmountMarkup");
                            objXmlPaxTextWriter.WriteString(offlineAddonAmt.ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("markupAmt");
                            objXmlPaxTextWriter.WriteString((offlineAddonAmt - offlineAddonAmt).ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                        }

                        // The itinerary's headline carrier is the first departure segment's, after
                        // BindSegmentRefDetails sorted departures by departure time.
                        momondoAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();
                        objXmlPaxTextWriter.WriteStartElement("AirlineCode");
                        objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("DepartAirlineCode");
                        objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        // The first departure FlightDetails row's carrier name is fetched and
                        // cached before the name element reads it from the cache.
                        if (!airlineCodeStr.Contains(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()))
                        {
                            htAirLineName.Add(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()));
                            airlineCodeStr = airlineCodeStr + dtDepartFlight_Segment.Rows[0]["Carrier"].ToString() + ",";
                        }
                        objXmlPaxTextWriter.WriteStartElement("DepartAirlineName");
                        objXmlPaxTextWriter.WriteString(htAirLineName[dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        // Direction summary values come from dtDepartFlight_Segment: the stop
                        // count is its row count minus one, so a technical stop inside a segment
                        // counts too, and origin and destination come from its first and last
                        // rows.
                        objXmlPaxTextWriter.WriteStartElement("DepartStopCount");
                        objXmlPaxTextWriter.WriteString((dtDepartFlight_Segment.Rows.Count - 1).ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("DepartDepCityCode");
                        objXmlPaxTextWriter.WriteString(dtDepartFlight_Segment.Rows[0]["Origin"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("DepartArrCityCode");
                        objXmlPaxTextWriter.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["Destination"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("DepartDepDate");
                        // Dates in this summary are the raw timestamp strings of the response,
                        // while the per-segment rows below write a reformatted time and date.
                        objXmlPaxTextWriter.WriteString(dtDepartFlight_Segment.Rows[0]["DepartureTime"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("DepartArrDate");
                        objXmlPaxTextWriter.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["ArrivalTime"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("Equipment");
                        objXmlPaxTextWriter.WriteString(dtDepartFlight_Segment.Rows[0]["Equipment"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("DepartBookingCode");
                        objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[0]["BookingCode"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();

                        string arrivalDt = "";
                        // Consider SUM of travel time
                        depTravelTime = 0;
                        // Counters restart for each itinerary; layOverDepart counts down from the
                        // number of segments, so a layover is measured only while another segment
                        // follows.
                        layOverDepart = dtDepartFlight.Rows.Count;
                        colorStr = "";
                        depLayOverTime = 0;
                        depLayOverMinutes = 0;
                        // The loop runs over dtDepartFlight rows and reads only that table, because
                        // dtDepartFlight_Segment has one row per FlightDetails, two for a segment
                        // with a technical stop.
                        for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                        {
                            // Names for each segment's carrier, origin and destination are fetched
                            // into the caches before the row elements read them by code.
                            if (!airlineCodeStr.Contains(dtDepartFlight.Rows[i]["Carrier"].ToString()))
                            {
                                htAirLineName.Add(dtDepartFlight.Rows[i]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight.Rows[i]["Carrier"].ToString()));
                                airlineCodeStr = airlineCodeStr + dtDepartFlight.Rows[i]["Carrier"].ToString() + ",";
                            }

                            if (!airportCodeStr.Contains(dtDepartFlight.Rows[i]["Origin"].ToString()))
                            {
                                htAirportName.Add(dtDepartFlight.Rows[i]["Origin"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[i]["Origin"].ToString()));
                                airportCodeStr = airportCodeStr + dtDepartFlight.Rows[i]["Origin"].ToString() + ",";
                            }

                            if (!airportCodeStr.Contains(dtDepartFlight.Rows[i]["Destination"].ToString()))
                            {
                                htAirportName.Add(dtDepartFlight.Rows[i]["Destination"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[i]["Destination"].ToString()));
                                airportCodeStr = airportCodeStr + dtDepartFlight.Rows[i]["Destination"].ToString() + ",";
                            }


                            objXmlPaxTextWriter.WriteStartElement("DepartPaxRow");
                            objXmlPaxTextWriter.WriteAttributeString("Id", i.ToString());
                            objXmlPaxTextWriter.WriteStartElement("DepartAirlineCode");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Carrier"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartAirlineName");
                            objXmlPaxTextWriter.WriteString(htAirLineName[dtDepartFlight.Rows[i]["Carrier"].ToString()].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartDepCityName");
                            objXmlPaxTextWriter.WriteString(htAirportName[dtDepartFlight.Rows[i]["Origin"].ToString()].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartDepCityCode");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Origin"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();

                            // DateTimeOffset.Parse keeps the offset given in the response, so the
                            // time and date written are the local ones shown there, for example a
                            // departure stamped 08:15 at any offset is written as 08:15; the date
                            // uses English short day and month names.
                            DateTimeOffset depflTime = DateTimeOffset.Parse(dtDepartFlight.Rows[i]["DepartureTime"].ToString());
                            objXmlPaxTextWriter.WriteStartElement("DepartDepTime");
                            objXmlPaxTextWriter.WriteString(depflTime.ToString("HH:mm"));
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartDepDate");
                            objXmlPaxTextWriter.WriteString(depflTime.ToString("ddd, dd MMM yyyy"));
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartDepFlightno");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["FlightNumber"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartArrCityName");
                            objXmlPaxTextWriter.WriteString(htAirportName[dtDepartFlight.Rows[i]["Destination"].ToString()].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartArrCityCode");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Destination"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();

                            DateTimeOffset arrivalTime = DateTimeOffset.Parse(dtDepartFlight.Rows[i]["ArrivalTime"].ToString());
                            objXmlPaxTextWriter.WriteStartElement("DepartArrTime");
                            objXmlPaxTextWriter.WriteString(arrivalTime.ToString("HH:mm"));
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartArrDate");
                            objXmlPaxTextWriter.WriteString(arrivalTime.ToString("ddd, dd MMM yyyy"));
                            objXmlPaxTextWriter.WriteEndElement();
                            // Terminal values were copied from the segment's FlightDetails rows
                            // and come out empty when the response gives no terminal.
                            if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                            {
                                objXmlPaxTextWriter.WriteStartElement("OriginTerminal");
                                objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["OriginTerminal"].ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            else
                            {
                                objXmlPaxTextWriter.WriteStartElement("OriginTerminal");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                            {
                                objXmlPaxTextWriter.WriteStartElement("DestinationTerminal");
                                objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["DestinationTerminal"].ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            else
                            {
                                objXmlPaxTextWriter.WriteStartElement("DestinationTerminal");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            objXmlPaxTextWriter.WriteStartElement("TravelTime");
                            // TravelTime is the segment's FlightTime as given, in minutes; only
                            // the direction total is turned into hours and minutes.
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["FlightTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Equipment");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Equipment"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteEndElement();
                            //calculate the depature total travel time
                            depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[i]["FlightTime"].ToString());
                            // The gap is measured from this segment's arrival to the next one's
                            // departure; subtracting DateTimeOffset values counts elapsed time, so
                            // a connection between different offsets is measured in real time.
                            // Whole days become hours, for example a gap of 1 day 2 hours 15
                            // minutes adds 26 hours and 15 minutes.
                            if (layOverDepart > 1)
                            {
                                DateTimeOffset arrivalTime1 = DateTimeOffset.Parse(dtDepartFlight.Rows[i]["ArrivalTime"].ToString());
                                DateTimeOffset departureTime1 = DateTimeOffset.Parse(dtDepartFlight.Rows[i + 1]["DepartureTime"].ToString());
                                day = 0; hours = 0; minutes = 0;

                                TimeSpan diff = departureTime1.Subtract(arrivalTime1);
                                day = ((TimeSpan)(diff)).Days;
                                if (day > 0)
                                {
                                    hours = (((int)day) * 24) + ((TimeSpan)(diff)).Hours;
                                }
                                else
                                {
                                    hours = ((TimeSpan)(diff)).Hours;
                                }

                                //new to add days and hrs
                                depLayOverTime = hours + depLayOverTime;

                                minutes = ((TimeSpan)(diff)).Minutes;
                                depLayOverMinutes = minutes + depLayOverMinutes;

                            }
                            layOverDepart = layOverDepart - 1;

                        }
                        try
                        {
                            string minutesSTr;

                            // Leftover minutes of 60 or more are moved into hours: 90 minutes
                            // gives 1.5 hours, so one hour is added to depLayOverTime and 30
                            // minutes remain.
                            if (depLayOverMinutes >= 60)
                            {
                                double layOverInHours = depLayOverMinutes / 60.0;
                                decimal wholeLayOverHours = decimal.Parse(Math.Truncate(layOverInHours).ToString());

                                decimal layOverHourFraction = decimal.Parse(layOverInHours.ToString()) - wholeLayOverHours;
                                decimal leftLayOverMinutes = Math.Floor(layOverHourFraction * 60);
                                minutesSTr = Math.Round(leftLayOverMinutes, 2).ToString();

                                depLayOverTime = (int)wholeLayOverHours + depLayOverTime;
                            }
                            else
                            {
                                minutesSTr = depLayOverMinutes.ToString();
                            }

                            // The total is packed as hours, a dot and the minutes, then banded: up
                            // to 4 gives "1", above 4 up to 8 gives "2", anything longer "3". For
                            // example 3 hours 30 gives 3.30 and "1", 6 hours 15 gives 6.15 and
                            // "2". A total of less than one whole hour always gives "1".
                            if (depLayOverTime != 0)
                            {
                                decimal oDuration = decimal.Parse(depLayOverTime.ToString() + "." + minutesSTr.ToString());
                                if (oDuration <= 4)
                                    colorStr = "1";
                                else if (oDuration > 4 && oDuration <= 8)
                                    colorStr = "2";
                                else
                                    colorStr = "3";
                            }
                            else
                                colorStr = "1";

                        }
                        catch (Exception ex)
                        {
                            exceptionHandler.WriteAPIError(ex.StackTrace);
                        }

                        // A non-stop departure always gets band "1", whatever the layover code
                        // above set.
                        if (dtDepartFlight.Rows.Count > 1)
                        {
                            objXmlPaxTextWriter.WriteStartElement("DepStopDurationColor");
                            objXmlPaxTextWriter.WriteString(colorStr);
                            objXmlPaxTextWriter.WriteEndElement();
                        }
                        else
                        {
                            objXmlPaxTextWriter.WriteStartElement("DepStopDurationColor");
                            objXmlPaxTextWriter.WriteString("1");
                            objXmlPaxTextWriter.WriteEndElement();
                        }

                        // depTravelTime now holds the departure sum rebuilt in the row loop and is
                        // written as whole hours and minutes, for example 245 minutes gives "4h
                        // 5m"; zero gives "0h 0m".
                        if (depTravelTime > 0)
                        {
                            double dDuration = depTravelTime / 60.0;
                            decimal dDurHr = decimal.Parse((Math.Truncate(dDuration).ToString()));

                            decimal dDurMinutes = depTravelTime % 60;

                            objXmlPaxTextWriter.WriteStartElement("DepartDuration");
                            objXmlPaxTextWriter.WriteString(dDurHr.ToString() + "h " + dDurMinutes.ToString() + "m");
                            objXmlPaxTextWriter.WriteEndElement();
                        }
                        else {
                            objXmlPaxTextWriter.WriteStartElement("DepartDuration");
                            objXmlPaxTextWriter.WriteString("0h 0m");
                            objXmlPaxTextWriter.WriteEndElement();
                        }


                        //Return
                        arrivalDt = "";

                        // Consider SUM of travel time
                        retTravelTime = 0;
                        colorStr = "";
                        retLayOverTime = 0;
                        retLayOverMinutes = 0;
                        // The return direction repeats the departure steps with its own counters.
                        // A one-way search has no return rows, so this loop does nothing and the
                        // return summary further down is skipped.
                        layOverReturn = dtReturnFlight.Rows.Count;
                        for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                        {
                            if (!airlineCodeStr.Contains(dtReturnFlight.Rows[i]["Carrier"].ToString()))
                            {
                                htAirLineName.Add(dtReturnFlight.Rows[i]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtReturnFlight.Rows[i]["Carrier"].ToString()));
                                airlineCodeStr = airlineCodeStr + dtReturnFlight.Rows[i]["Carrier"].ToString() + ",";
                            }

                            if (!airportCodeStr.Contains(dtReturnFlight.Rows[i]["Origin"].ToString()))
                            {
                                htAirportName.Add(dtReturnFlight.Rows[i]["Origin"].ToString(), commonFunction.GetAirportName(dtReturnFlight.Rows[i]["Origin"].ToString()));
                                airportCodeStr = airportCodeStr + dtReturnFlight.Rows[i]["Origin"].ToString() + ",";
                            }

                            if (!airportCodeStr.Contains(dtReturnFlight.Rows[i]["Destination"].ToString()))
                            {
                                htAirportName.Add(dtReturnFlight.Rows[i]["Destination"].ToString(), commonFunction.GetAirportName(dtReturnFlight.Rows[i]["Destination"].ToString()));
                                airportCodeStr = airportCodeStr + dtReturnFlight.Rows[i]["Destination"].ToString() + ",";
                            }

                            objXmlPaxTextWriter.WriteStartElement("ReturnPaxRow");
                            objXmlPaxTextWriter.WriteAttributeString("Id", i.ToString());

                            objXmlPaxTextWriter.WriteStartElement("ReturnAirlineCode");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Carrier"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnAirlineName");
                            objXmlPaxTextWriter.WriteString(htAirLineName[dtReturnFlight.Rows[i]["Carrier"].ToString()].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnDepCityName");
                            objXmlPaxTextWriter.WriteString(htAirportName[dtReturnFlight.Rows[i]["Origin"].ToString()].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnDepCityCode");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Origin"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();

                            DateTimeOffset depflTime = DateTimeOffset.Parse(dtReturnFlight.Rows[i]["DepartureTime"].ToString());
                            objXmlPaxTextWriter.WriteStartElement("ReturnDepTime");
                            objXmlPaxTextWriter.WriteString(depflTime.ToString("HH:mm"));
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnDepDate");
                            objXmlPaxTextWriter.WriteString(depflTime.ToString("ddd, dd MMM yyyy"));
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnDepFlightno");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["FlightNumber"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnArrCityName");
                            objXmlPaxTextWriter.WriteString(htAirportName[dtReturnFlight.Rows[i]["Destination"].ToString()].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnArrCityCode");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Destination"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            DateTimeOffset arrivalTime = DateTimeOffset.Parse(dtReturnFlight.Rows[i]["ArrivalTime"].ToString());
                            objXmlPaxTextWriter.WriteStartElement("ReturnArrTime");
                            objXmlPaxTextWriter.WriteString(arrivalTime.ToString("HH:mm"));
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnArrDate");
                            objXmlPaxTextWriter.WriteString(arrivalTime.ToString("ddd, dd MMM yyyy"));
                            objXmlPaxTextWriter.WriteEndElement();

                            if (dtReturnFlight.Columns.Contains("OriginTerminal"))
                            {
                                objXmlPaxTextWriter.WriteStartElement("OriginTerminal");
                                objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["OriginTerminal"].ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            else
                            {
                                objXmlPaxTextWriter.WriteStartElement("OriginTerminal");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            if (dtReturnFlight.Columns.Contains("DestinationTerminal"))
                            {
                                objXmlPaxTextWriter.WriteStartElement("DestinationTerminal");
                                objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["DestinationTerminal"].ToString());
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            else
                            {
                                objXmlPaxTextWriter.WriteStartElement("DestinationTerminal");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            objXmlPaxTextWriter.WriteStartElement("TravelTime");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["FlightTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Equipment");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Equipment"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteEndElement();

                            //calculate the return total travel time
                            retTravelTime = retTravelTime + int.Parse(dtReturnFlight.Rows[i]["FlightTime"].ToString());


                            if (layOverReturn > 1)
                            {
                                DateTimeOffset arrivalTime1 = DateTimeOffset.Parse(dtReturnFlight.Rows[i]["ArrivalTime"].ToString());
                                DateTimeOffset departureTime1 = DateTimeOffset.Parse(dtReturnFlight.Rows[i + 1]["DepartureTime"].ToString());
                                day = 0; hours = 0; minutes = 0;

                                TimeSpan diff = departureTime1.Subtract(arrivalTime1);
                                day = ((TimeSpan)(diff)).Days;
                                if (day > 0)
                                {
                                    hours = (((int)day) * 24) + ((TimeSpan)(diff)).Hours;
                                }
                                else
                                {
                                    hours = ((TimeSpan)(diff)).Hours;
                                }

                                //new to add days and hrs
                                retLayOverTime = hours + retLayOverTime;

                                minutes = ((TimeSpan)(diff)).Minutes;
                                retLayOverMinutes = minutes + retLayOverMinutes;

                            }
                            layOverReturn = layOverReturn - 1;

                        }

                        try
                        {
                            // The leftover minutes are held as an int here, and an exception in
                            // this block is dropped without logging, unlike the departure side.
                            int retMinutes;

                            if (retLayOverMinutes >= 60)
                            {
                                double layOverInHours = retLayOverMinutes / 60.0;
                                decimal wholeLayOverHours = decimal.Parse(Math.Truncate(layOverInHours).ToString());

                                decimal layOverHourFraction = decimal.Parse(layOverInHours.ToString()) - wholeLayOverHours;
                                decimal leftLayOverMinutes = Math.Floor(layOverHourFraction * 60);
                                retMinutes = int.Parse(Math.Round(leftLayOverMinutes, 2).ToString());

                                retLayOverTime = (int)wholeLayOverHours + retLayOverTime;
                            }
                            else
                                retMinutes = retLayOverMinutes;

                            if (retLayOverTime != 0)
                            {
                                decimal rDuration = decimal.Parse(retLayOverTime.ToString() + "." + retMinutes.ToString());
                                if (rDuration <= 4)
                                    colorStr = "1";
                                else if (rDuration > 4 && rDuration <= 8)
                                    colorStr = "2";
                                else
                                    colorStr = "3";
                            }
                            else
                                colorStr = "1";

                        }
                        catch (Exception) { }
                        // Return band, summary fields and duration are written only when there are
                        // return rows, so a one-way itinerary carries none of these elements.
                        if (dtReturnFlight.Rows.Count > 0)
                        {
                            if (dtReturnFlight.Rows.Count > 1)
                            {
                                objXmlPaxTextWriter.WriteStartElement("RetStopDurationColor");
                                objXmlPaxTextWriter.WriteString(colorStr);
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            else
                            {
                                objXmlPaxTextWriter.WriteStartElement("RetStopDurationColor");
                                objXmlPaxTextWriter.WriteString("1");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            objXmlPaxTextWriter.WriteStartElement("ReturnAirlineName");
                            // The return name comes from the cache the return loop has just filled
                            // for that carrier.
                            objXmlPaxTextWriter.WriteString(htAirLineName[dtReturnFlight_Segment.Rows[0]["Carrier"].ToString()].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnAirlineCode");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight_Segment.Rows[0]["Carrier"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnStopCount");
                            objXmlPaxTextWriter.WriteString((dtReturnFlight_Segment.Rows.Count - 1).ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnDepCityCode");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight_Segment.Rows[0]["Origin"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnArrCityCode");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight_Segment.Rows[dtReturnFlight_Segment.Rows.Count - 1]["Destination"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            // Unlike the departure summary, the return dates and booking code come
                            // from dtReturnFlight rather than the FlightDetails rows.
                            objXmlPaxTextWriter.WriteStartElement("ReturnDepDate");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[0]["DepartureTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ReturnArrDate");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[dtReturnFlight.Rows.Count - 1]["ArrivalTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();

                            objXmlPaxTextWriter.WriteStartElement("ReturnBookingCode");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[0]["BookingCode"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();

                            if (retTravelTime > 0)
                            {
                                double retDuration = retTravelTime / 60.0;
                                decimal retDurHr = decimal.Parse((Math.Truncate(retDuration).ToString()));

                                decimal dDurMinutes = retTravelTime % 60;

                                objXmlPaxTextWriter.WriteStartElement("ReturnDuration");
                                objXmlPaxTextWriter.WriteString(retDurHr.ToString() + "h " + dDurMinutes.ToString() + "m");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                            else {
                                objXmlPaxTextWriter.WriteStartElement("ReturnDuration");
                                objXmlPaxTextWriter.WriteString("0h 0m");
                                objXmlPaxTextWriter.WriteEndElement();
                            }
                        }
                        int returnCount = dtReturnFlight.Rows.Count;


                        // MiscDetails repeats each segment's raw response values per direction,
                        // keyed by the same position Id as the row elements, and ends with the
                        // fare rule fields.
                        objXmlPaxTextWriter.WriteComment("Misc Details");
                        objXmlPaxTextWriter.WriteStartElement("MiscDetails");
                        #region DepartMiscDetails
                        for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                        {
                            objXmlPaxTextWriter.WriteStartElement("DepartMiscDetails");
                            objXmlPaxTextWriter.WriteAttributeString("Id", i.ToString());

                            objXmlPaxTextWriter.WriteStartElement("Key");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Key"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Group");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Group"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartureTime");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["DepartureTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ArrivalTime");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["ArrivalTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("FlightTime");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["FlightTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Distance");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Distance"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ETicketability");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["ETicketability"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Equipment");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Equipment"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ChangeOfPlane");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["ChangeOfPlane"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ParticipantLevel");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["ParticipantLevel"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("OptionalServicesIndicator");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["OptionalServicesIndicator"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("AvailabilitySource");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["AvailabilitySource"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("BookingCounts");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["BookingCounts"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("BookingCode");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["BookingCode"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Origin");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Origin"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Destination");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Destination"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Carrier");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["Carrier"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("FlightNumber");
                            objXmlPaxTextWriter.WriteString(dtDepartFlight.Rows[i]["FlightNumber"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteEndElement();

                        }
                        #endregion

                        #region ReturnMiscDetails
                        for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                        {
                            objXmlPaxTextWriter.WriteStartElement("ReturnMiscDetails");
                            objXmlPaxTextWriter.WriteAttributeString("Id", i.ToString());

                            objXmlPaxTextWriter.WriteStartElement("Key");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Key"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Group");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Group"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("DepartureTime");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["DepartureTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ArrivalTime");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["ArrivalTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("FlightTime");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["FlightTime"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Distance");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Distance"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ETicketability");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["ETicketability"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Equipment");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Equipment"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ChangeOfPlane");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["ChangeOfPlane"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("ParticipantLevel");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["ParticipantLevel"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("OptionalServicesIndicator");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["OptionalServicesIndicator"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("AvailabilitySource");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["AvailabilitySource"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("BookingCounts");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["BookingCounts"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("BookingCode");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["BookingCode"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Origin");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Origin"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Destination");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Destination"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("Carrier");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["Carrier"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteStartElement("FlightNumber");
                            objXmlPaxTextWriter.WriteString(dtReturnFlight.Rows[i]["FlightNumber"].ToString());
                            objXmlPaxTextWriter.WriteEndElement();
                            objXmlPaxTextWriter.WriteEndElement();

                        }
                        #endregion


                        objXmlPaxTextWriter.WriteStartElement("FareRuleKey");
                        // Only the first distinct fare rule row is written, so an itinerary priced
                        // on several fares shows just that row's key, reference, type and basis.
                        objXmlPaxTextWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("FareInfoRef");
                        objXmlPaxTextWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("FareType");
                        objXmlPaxTextWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteStartElement("FareBasis");
                        objXmlPaxTextWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareBasis"].ToString());
                        objXmlPaxTextWriter.WriteEndElement();
                        // The first end closes MiscDetails and the second the ItineraryDetails
                        // element opened for this pricing solution.
                        objXmlPaxTextWriter.WriteEndElement();
                        objXmlPaxTextWriter.WriteEndElement();
                    }
                }
                #endregion
                // Closes the MasterDetails root after the last solution; Close flushes the writer
                // and releases the file.
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteEndDocument();
                objXmlPaxTextWriter.Close();
                // Callers receive only this success marker; the itineraries exist only in the file
                // just written.
                momondoFinalMaster = "<Success></Success>";
            }
            // Abandon ends the ASP.NET session, and the "airine" airline list that GetMaster_tp
            // stored there goes with it.
            System.Web.HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (System.Exception ex)
        {
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + ex.StackTrace);
            if (objXmlPaxTextWriter != null)
                objXmlPaxTextWriter.Close();
            momondoFinalMaster = "";
            return false;
        }
    }
    // Get the online fare departure and return flights details
    void BindFlightDetails(string AirPriceSolId)
    {
        // Fills the per-itinerary tables for one pricing solution: its journeys, its pricing infos
        // with an added PassengerType column, and the booking infos of those pricing infos, then
        // calls BindSegmentRefDetails and, if the itinerary is still visible, BindFareInfoRule.
        // Matching compares the generated _Id columns as strings. An exception is logged and
        // leaves the tables as far as they were built.
        try
        {
            dtNewJouney = dtJourney.Clone();
            if (!object.Equals(dtJourney, null))
            {
                for (int i = 0; i <= dtJourney.Rows.Count - 1; i++)
                {
                    if (dtJourney.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId) dtNewJouney.ImportRow(dtJourney.Rows[i]);
                }
            }
            // PassengerType is added as a text column and filled from the PassengerType table,
            // because ReadXml keeps the passenger code in a child table linked by
            // AirPricingInfo_Id rather than on the pricing info row.
            dtNewAirPrice = dtAirPriceInfo.Clone();
            dtNewAirPrice.Columns.Add("PassengerType");
            int airPriceCount = 0;
            if (!object.Equals(dtAirPriceInfo, null))
            {
                for (int i = 0; i < dtAirPriceInfo.Rows.Count; i++)
                {
                    if (dtAirPriceInfo.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                    {
                        dtNewAirPrice.ImportRow(dtAirPriceInfo.Rows[i]);

                        #region Getting the Passenger Types
                        try
                        {
                            // airPriceCount is the index of the row just imported, since rows are
                            // only added in this branch. Field<int> fits the Int32 _Id columns
                            // ReadXml generates; when several PassengerType rows share a pricing
                            // info the first code wins, and none makes First throw, which is
                            // logged and leaves the type empty.
                            string PassengerType = dtPassengerType.AsEnumerable().Where(r => r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString())).Select(r => r.Field<string>("Code")).First();
                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = PassengerType;
                        }
                        catch (Exception ex)
                        {
                            exceptionHandler.WriteApplicationError(ex.StackTrace);
                        }
                        airPriceCount++;
                        #endregion
                    }
                }

            }

            // Gathers the booking infos of every pricing info of this solution, so a segment
            // priced for several passenger types appears once per type.
            dtBookingInfoClone = dtBookingInfo.Clone();
            for (int adtChdInfCount = 0; adtChdInfCount < dtNewAirPrice.Rows.Count; adtChdInfCount++)
            {
                for (int i = 0; i < dtBookingInfo.Rows.Count; i++)
                {
                    if (dtNewAirPrice.Rows[adtChdInfCount]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[i]["AirPricingInfo_Id"].ToString())
                        dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[i]);
                }
            }

            BindSegmentRefDetails();
            if (isFareVisible)
                BindFareInfoRule();

        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }
    // Get the flights details in departure and return order
    private void BindSegmentRefDetails()
    {
        // Splits the solution's segments into departure and return tables sorted by departure
        // time, copies booking codes onto them, applies the same-carrier and codeshare checks that
        // can clear isFareVisible, and for visible itineraries builds the FlightDetails tables and
        // copies terminals. It reads dtNewJouney and dtBookingInfoClone, so BindFlightDetails must
        // fill those first.
        try
        {
            isFareVisible = true;
            dtNewAirSegmentRef = dtAirSegmentRef.Clone();
            // References are taken journey by journey and segments are then looked up by Key in
            // that order, so dtNewAirSeg holds the segments of every direction of the solution.
            for (int i = 0; i < dtNewJouney.Rows.Count; i++)
            {
                for (int j = 0; j < dtAirSegmentRef.Rows.Count; j++)
                {
                    if (dtAirSegmentRef.Rows[j]["Journey_Id"].ToString() == dtNewJouney.Rows[i]["Journey_Id"].ToString())
                        dtNewAirSegmentRef.ImportRow(dtAirSegmentRef.Rows[j]);
                }
            }
            dtNewAirSeg = dtAirSegment.Clone();
            for (int i = 0; i < dtNewAirSegmentRef.Rows.Count; i++)
            {
                for (int j = 0; j < dtAirSegment.Rows.Count; j++)
                {
                    if (dtAirSegment.Rows[j]["Key"].ToString() == dtNewAirSegmentRef.Rows[i]["Key"].ToString())
                        dtNewAirSeg.ImportRow(dtAirSegment.Rows[j]);
                }
            }
            dtDepartFlight = dtNewAirSeg.Clone();
            dtReturnFlight = dtNewAirSeg.Clone();

            // check the AirlineCode is same for all segment
            string airlineCode = "";
            int checkExclusSameAirlineCode = 0;
            int segIndex = 0;
            // segIndex stays at zero: each pass moves the first row into a direction table and
            // removes it, so the loop ends when dtNewAirSeg is empty. The first pass records the
            // first segment's carrier, and with isSameAirline "1" any later carrier that differs
            // clears isFareVisible, for example carriers XX, XX, YY hide the itinerary.
            while (segIndex < dtNewAirSeg.Rows.Count)
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
                    //  This similar airlines needs only in RT and MC
                    try
                    {
                        // A missing isSameAirline setting throws inside this try and is ignored,
                        // which leaves the same-carrier check off.
                        if (System.Configuration.ConfigurationManager.AppSettings["isSameAirline"].ToString() == "1")
                        {
                            if (checkExclusSameAirlineCode == 0)
                                airlineCode = dtNewAirSeg.Rows[0]["Carrier"].ToString();  // set the default airline carrier code

                            if (airlineCode != dtNewAirSeg.Rows[segIndex]["Carrier"].ToString())   // if different we dont need that itinerary
                                isFareVisible = false;
                        }
                    }
                    catch
                    {
                    }
                    // Group "0" holds departure segments; every other group value goes to the
                    // return table.
                    if (dtNewAirSeg.Rows[segIndex]["Group"].ToString() == "0")// 0 means departure flights details
                    {
                        dtDepartFlight.ImportRow(dtNewAirSeg.Rows[segIndex]);
                        dtNewAirSeg.Rows.RemoveAt(segIndex);
                        dtNewAirSeg.AcceptChanges();
                    }
                    else //1 means Return flights details
                    {
                        dtReturnFlight.ImportRow(dtNewAirSeg.Rows[segIndex]);
                        dtNewAirSeg.Rows.RemoveAt(segIndex);
                        dtNewAirSeg.AcceptChanges();
                    }
                }

                checkExclusSameAirlineCode++;
            }

            DataView dv = dtDepartFlight.DefaultView;
            // The sort runs on the text column ReadXml produced, so segments follow the order of
            // their timestamp strings.
            dv.Sort = "DepartureTime asc"; // Sort the departflight details based on the deparuture Time
            dtDepartFlight = dv.ToTable();
            DataView dv1 = dtReturnFlight.DefaultView;
            dv1.Sort = "DepartureTime asc"; // Sort the Returnflight details based on the Return departflight Time
            dtReturnFlight = dv1.ToTable();
            // BookingCounts is added empty and only copied into MiscDetails; BookingCode is filled
            // from the booking infos just below.
            dtDepartFlight.Columns.Add("BookingCounts");
            dtReturnFlight.Columns.Add("BookingCounts");
            dtDepartFlight.Columns.Add("BookingCode");
            dtReturnFlight.Columns.Add("BookingCode");

            #region Taking the flight booking code and AirSegment Key
            for (int i = 0; i < dtDepartFlight.Rows.Count; i++) // it bind the bookingcode for departure flights
            {
                if (isFareVisible)
                {
                    // When several booking infos point at the same segment, one per passenger
                    // type, the code of the last one is kept.
                    for (int j = 0; j < dtBookingInfoClone.Rows.Count; j++)
                    {
                        if (dtDepartFlight.Rows[i]["Key"].ToString() == dtBookingInfoClone.Rows[j]["SegmentRef"].ToString())
                        {
                            dtDepartFlight.Rows[i]["BookingCode"] = dtBookingInfoClone.Rows[j]["BookingCode"].ToString();
                            dtDepartFlight.AcceptChanges();
                        }
                    }
                    // With CodeShareDisabled "1", a departure segment is hidden when a codeshare
                    // rule for its carrier lists the operating carrier of a CodeshareInfo row that
                    // belongs to this segment and that operating carrier differs from the
                    // segment's carrier. For each CodeshareInfo row only the first matching rule
                    // is tested, because both outcomes break out of the rule loop.
                    if (System.Configuration.ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1") // Codeshare is set as true means continue else simply reject those itineary
                    {
                        // Need to check the codeshare section and bind the Codeshare information and check whether it is same airline carrier else return false another check whether this itineary supplier permitted in our uapi
                        if (dtBookingCodeInfo != null && dtBookingCodeInfo.Rows.Count > 0)
                        {
                            for (int j = 0; j <= dtBookingCodeInfo.Rows.Count - 1; j++)
                            {
                                if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                {
                                    for (int k = 0; k < dtAirlineCodeShare.Rows.Count; k++)
                                    {
                                        if (dtAirlineCodeShare.Rows[k]["airlineCode"].ToString().Equals(dtDepartFlight.Rows[i]["Carrier"].ToString()) && dtAirlineCodeShare.Rows[k]["airlineCode_codeShare"].ToString().Contains(dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString()))
                                        {
                                            if (dtBookingCodeInfo.Rows[j]["AirSegment_Id"].ToString() == dtDepartFlight.Rows[i]["AirSegment_Id"].ToString() && dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString() != dtDepartFlight.Rows[i]["Carrier"].ToString())  // Client_TP(FD,FDC,EP,TP) <> Fare_Type(EP) and Codeshare Is Disable(False)
                                            {
                                                isFareVisible = false;
                                                break;
                                            }
                                            break;
                                        }
                                    }

                                }
                            }
                        }
                    }

                }
            }
            if (isFareVisible)//if the flight details AirlineCode Same then Check For Return
            {
                // Return segments are checked only if the departures kept the itinerary visible.
                // Their booking codes are copied only while it is still visible, but the codeshare
                // test runs for every return segment.
                for (int i = 0; i < dtReturnFlight.Rows.Count; i++)// it bind the bookingcode for return flights
                {
                    if (isFareVisible)
                    {
                        for (int j = 0; j < dtBookingInfoClone.Rows.Count; j++)
                        {
                            if (dtReturnFlight.Rows[i]["Key"].ToString() == dtBookingInfoClone.Rows[j]["SegmentRef"].ToString())
                            {
                                dtReturnFlight.Rows[i]["BookingCode"] = dtBookingInfoClone.Rows[j]["BookingCode"].ToString();
                                dtReturnFlight.AcceptChanges();
                            }
                        }
                    }

                    if (System.Configuration.ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1")
                    {
                        // Need to check the codeshare section and bind the Codeshare information and check whether it is same airline carrier else return false another check whether this itineary supplier permitted in our uapi
                        if (dtBookingCodeInfo != null && dtBookingCodeInfo.Rows.Count > 0)
                        {
                            for (int j = 0; j <= dtBookingCodeInfo.Rows.Count - 1; j++)
                            {
                                if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                {
                                    for (int k = 0; k < dtAirlineCodeShare.Rows.Count; k++)
                                    {
                                        if (dtAirlineCodeShare.Rows[k]["airlineCode"].ToString().Equals(dtReturnFlight.Rows[i]["Carrier"].ToString()) && dtAirlineCodeShare.Rows[k]["airlineCode_codeShare"].ToString().Contains(dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString()))
                                        {
                                            if (dtBookingCodeInfo.Rows[j]["AirSegment_Id"].ToString() == dtReturnFlight.Rows[i]["AirSegment_Id"].ToString() && dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString() != dtReturnFlight.Rows[i]["Carrier"].ToString())  // Client_TP(FD,FDC,EP,TP) <> Fare_Type(EP) and Codeshare Is Disable(False)
                                            {
                                                isFareVisible = false;
                                                break;
                                            }
                                            break;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            #endregion

            // Filter the departureFlight and ReturnFlights The Flights Details is based on the departure time
            if (isFareVisible)
            {
                // Each segment's FlightDetails rows are found through FlightDetailsRef on
                // AirSegment_Id and copied with the segment's flight number and carrier; m and n
                // index the rows just imported, because these tables grow only here.
                dtDepartFlight_Segment = dtFlightDetails.Clone();
                dtReturnFlight_Segment = dtFlightDetails.Clone();
                dtDepartFlight.Columns.Add("OriginTerminal");
                dtDepartFlight.Columns.Add("DestinationTerminal");
                dtReturnFlight.Columns.Add("OriginTerminal");
                dtReturnFlight.Columns.Add("DestinationTerminal");
                dtDepartFlight_Segment.Columns.Add("FlightNumber");
                dtReturnFlight_Segment.Columns.Add("FlightNumber");
                dtDepartFlight_Segment.Columns.Add("Carrier");
                dtReturnFlight_Segment.Columns.Add("Carrier");
                int m = 0, n = 0;

                // To get Departure flights segment details
                for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                {
                    for (int j = 0; j < dtFlightDetailsRef.Rows.Count; j++)
                    {
                        if (dtFlightDetailsRef.Rows[j]["AirSegment_Id"].ToString() == dtDepartFlight.Rows[i]["AirSegment_Id"].ToString())
                        {
                            for (int k = 0; k < dtFlightDetails.Rows.Count; k++)
                            {
                                if (dtFlightDetails.Rows[k]["Key"].ToString() == dtFlightDetailsRef.Rows[j]["Key"].ToString())
                                {
                                    dtDepartFlight_Segment.ImportRow(dtFlightDetails.Rows[k]);
                                    dtDepartFlight_Segment.Rows[m]["FlightNumber"] = dtDepartFlight.Rows[i]["FlightNumber"].ToString();
                                    dtDepartFlight_Segment.Rows[m]["Carrier"] = dtDepartFlight.Rows[i]["Carrier"].ToString();

                                    // Terminals are copied back onto the segment row, so with more
                                    // than one FlightDetails entry under a segment the last one's
                                    // terminals remain.
                                    if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                    {
                                        dtDepartFlight.Rows[i]["OriginTerminal"] = dtDepartFlight_Segment.Rows[m]["OriginTerminal"];
                                    }
                                    if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                    {
                                        dtDepartFlight.Rows[i]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[m]["DestinationTerminal"];
                                    }

                                    m++;
                                }
                            }
                        }
                    }
                }
                // To get Return flights segment details
                for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                {
                    for (int j = 0; j < dtFlightDetailsRef.Rows.Count; j++)
                    {
                        if (dtFlightDetailsRef.Rows[j]["AirSegment_Id"].ToString() == dtReturnFlight.Rows[i]["AirSegment_Id"].ToString())
                        {
                            for (int k = 0; k < dtFlightDetails.Rows.Count; k++)
                            {
                                if (dtFlightDetails.Rows[k]["Key"].ToString() == dtFlightDetailsRef.Rows[j]["Key"].ToString())
                                {
                                    dtReturnFlight_Segment.ImportRow(dtFlightDetails.Rows[k]);
                                    dtReturnFlight_Segment.Rows[n]["FlightNumber"] = dtReturnFlight.Rows[i]["FlightNumber"].ToString();
                                    dtReturnFlight_Segment.Rows[n]["Carrier"] = dtReturnFlight.Rows[i]["Carrier"].ToString();

                                    if (dtReturnFlight_Segment.Columns.Contains("OriginTerminal"))
                                    {
                                        dtReturnFlight.Rows[i]["OriginTerminal"] = dtReturnFlight_Segment.Rows[n]["OriginTerminal"];
                                    }
                                    if (dtReturnFlight_Segment.Columns.Contains("DestinationTerminal"))
                                    {
                                        dtReturnFlight.Rows[i]["DestinationTerminal"] = dtReturnFlight_Segment.Rows[n]["DestinationTerminal"];
                                    }

                                    n++;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }
    //Get the fare calculation rule
    private void BindFareInfoRule()
    {
        // Builds dtNewFareRuleKeyInfo for the current solution from the fare references of its
        // pricing infos, the FareRuleKey rows pointing at them, and a fare type and fare basis per
        // row taken from FareInfo. getMasterAirDetails then reduces it to distinct rows and reads
        // the first. Exceptions in the fare-type part are dropped silently, others are logged.
        try
        {
            dtNewFareInfoRef = dtFareInfoRef.Clone();
            // Getting Fare info for specfic pricing solution id and air priceinfo id
            for (int i = 0; i < dtNewAirPrice.Rows.Count; i++)
            {
                for (int j = 0; j < dtFareInfoRef.Rows.Count; j++)
                {
                    if (dtFareInfoRef.Rows[j]["AirPricingInfo_Id"].ToString() == dtNewAirPrice.Rows[i]["AirPricingInfo_Id"].ToString())
                        dtNewFareInfoRef.ImportRow(dtFareInfoRef.Rows[j]);
                }
            }
            // A fresh table replaces the previous solution's; ImportRow copies only values whose
            // column names exist here, so other FareRuleKey columns are dropped.
            dtNewFareRuleKeyInfo = new DataTable();
            dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareBasis", typeof(string));

            // To get the fare rules code and checksum text like (SLPUS08WBR)

            for (int i = 0; i < dtNewFareInfoRef.Rows.Count; i++)
            {
                for (int j = 0; j < dtFareRuleKey.Rows.Count; j++)
                {
                    // The reference row's key column is read as "key"; when no column has that
                    // exact name, DataColumnCollection falls back to a case-insensitive match.
                    if (dtFareRuleKey.Rows[j]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                    {
                        dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[j]);
                        dtNewFareRuleKeyInfo.AcceptChanges();
                    }
                }
            }
            // To get the fare type, basis, is this a private fare
            try
            {
                dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(string));
                // Rule key row i is paired with fare reference row i, so this needs one rule key
                // per reference in the same order. PrivateFare equal to "PrivateFare" gives
                // PrivateFaresOnly, and any other value or a missing column gives PublicFaresOnly.
                for (int i = 0; i < dtNewFareRuleKeyInfo.Rows.Count; i++)
                {
                    for (int j = 0; j < dtFareInfo.Rows.Count; j++)
                    {
                        if (dtFareInfo.Rows[j]["Key"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                        {
                            if (dtFareInfo.Columns.Contains("PrivateFare"))
                            {
                                if (dtFareInfo.Rows[j]["PrivateFare"].ToString() == "PrivateFare")
                                    dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PrivateFaresOnly";
                                else
                                    dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PublicFaresOnly";
                            }
                            else
                                dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PublicFaresOnly";
                            dtNewFareRuleKeyInfo.Rows[i]["FareBasis"] = dtFareInfo.Rows[j]["FareBasis"].ToString();
                        }
                    }
                }
            }
            catch (System.Exception) { }
        }
        catch (System.Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }

    }
    /// <summary>
    /// Writes MasterAirDetails_DB_OFF.xml from the stored-fare itineraries for the route, date,
    /// cabin, account and journey type, if there are any. It returns the momondoFinalMaster field,
    /// which that write does not set: it holds whatever getMasterAirDetails last left on this
    /// instance, null on a new instance, or an empty string after an exception while writing.
    /// </summary>
    public string GetAirlineResponse(string DepartCode, string ArrivalCode, string DepartDate, string returndate, string cabinCode, int adtcount, int chdcount, int infcount, string marketingMediaTPMasterXml, string journeyType, string xmlpath, string AccountNo)
    {
        momondoMasterXmlStr = "";
        System.Collections.Hashtable ht = new System.Collections.Hashtable();
        System.Data.DataTable dtofflineDBfare = new System.Data.DataTable();
        System.Data.DataTable dtofflineDBfare_Itinerary = new System.Data.DataTable();

        dtofflineDBfare_Itinerary = offlineToOnline.GetDetailsOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, AccountNo, journeyType);
        ht = System.Web.HttpContext.Current.Session["airine"] as System.Collections.Hashtable;
        try
        {
            if (!object.Equals(dtofflineDBfare_Itinerary, null))
            {
                if (dtofflineDBfare_Itinerary.Rows.Count > 0)
                    getMasterOffline_ItineraryXML(dtofflineDBfare_Itinerary, DepartDate, returndate, adtcount.ToString(), chdcount.ToString(), infcount.ToString(), xmlpath);
            }

        }
        catch (System.Exception)
        {
            momondoFinalMaster = "";
        }
        return momondoFinalMaster;
    }

    /// <summary>
    /// Writes one ItineraryDetails per stored row under a MasterAirDetails root, with up to two
    /// legs per direction read from numbered columns, d_ for departure and a_ for return. Fares are
    /// multiplied by the passenger counts, so each base fare is a total for its type, unlike the
    /// per-passenger values of the service file, and taxes and misc fees are zero. Name elements
    /// repeat the codes, and dates come from the search dates plus each leg's day count.
    /// </summary>
    private void getMasterOffline_ItineraryXML(System.Data.DataTable dtofflineDBfare_Itinerary, string DepartDate, string returndate, string Adt, string Chd, string Inf, string xmlpathStr)
    {
        DateTime d1 = new System.DateTime(), dD1 = new DateTime();
        System.Xml.XmlTextWriter objXmlPaxTextWriter = new System.Xml.XmlTextWriter(xmlpathStr + "/MasterAirDetails_DB_OFF.xml", null);
        objXmlPaxTextWriter.Formatting = System.Xml.Formatting.Indented;
        objXmlPaxTextWriter.WriteStartDocument();
        objXmlPaxTextWriter.WriteStartElement("MasterAirDetails");
        for (int i = 0; i < dtofflineDBfare_Itinerary.Rows.Count; i++)
        {
            decimal totalFare = 0;
            // For example a stored adult fare of 120.00 for two adults gives AdtBaseFare 240.00
            // and starts totalFare at 240.00.
            decimal adtFare = decimal.Parse(dtofflineDBfare_Itinerary.Rows[i]["Fare"].ToString()) * int.Parse(Adt);

            objXmlPaxTextWriter.WriteStartElement("ItineraryDetails");
            // Stored itineraries are indexed "na_" plus their offer id, apart from the tp_ and db_
            // indexes of the service file.
            objXmlPaxTextWriter.WriteAttributeString("index", "na_" + dtofflineDBfare_Itinerary.Rows[i]["Offer ID"].ToString());

            objXmlPaxTextWriter.WriteStartElement("AdtCount");
            objXmlPaxTextWriter.WriteString(Adt);
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("AdtBaseFare");
            objXmlPaxTextWriter.WriteString(adtFare.ToString());
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("AdtTaxFees");
            objXmlPaxTextWriter.WriteString("0.00");
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("AdtMiscFees");
            objXmlPaxTextWriter.WriteString("0.00");
            objXmlPaxTextWriter.WriteEndElement();
            totalFare = adtFare;
            if (Chd != "0")
            {
                // Child and infant fares follow the same rule; for example a child fare of 90.00
                // for one child adds 90.00, making the total 330.00.
                decimal chdFare = decimal.Parse(dtofflineDBfare_Itinerary.Rows[i]["ChdFare"].ToString()) * int.Parse(Chd);
                objXmlPaxTextWriter.WriteStartElement("ChdCount");
                objXmlPaxTextWriter.WriteString(Chd);
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("ChdBaseFare");
                objXmlPaxTextWriter.WriteString(chdFare.ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("ChdTaxFees");
                objXmlPaxTextWriter.WriteString("0.00");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("ChdMiscFees");
                objXmlPaxTextWriter.WriteString("0.00");
                objXmlPaxTextWriter.WriteEndElement();
                totalFare = totalFare + chdFare;
            }
            else
            {
                objXmlPaxTextWriter.WriteStartElement("ChdCount");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("ChdBaseFare");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("ChdTaxFees");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("ChdMiscFees");
                objXmlPaxTextWriter.WriteEndElement();
            }
            if (Inf != "0")
            {
                decimal infFare = decimal.Parse(dtofflineDBfare_Itinerary.Rows[i]["InfFare"].ToString()) * int.Parse(Inf);
                objXmlPaxTextWriter.WriteStartElement("InfCount");
                objXmlPaxTextWriter.WriteString(Inf);
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("InfBaseFare");
                objXmlPaxTextWriter.WriteString(infFare.ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("InfTaxFees");
                objXmlPaxTextWriter.WriteString("0.00");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("InfMiscFees");
                objXmlPaxTextWriter.WriteString("0.00");
                objXmlPaxTextWriter.WriteEndElement();
                totalFare = totalFare + infFare;
            }
            else
            {
                objXmlPaxTextWriter.WriteStartElement("InfCount");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("InfBaseFare");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("InfTaxFees");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("InfMiscFees");
                objXmlPaxTextWriter.WriteEndElement();
            }

            objXmlPaxTextWriter.WriteStartElement("TotAmount");
            objXmlPaxTextWriter.WriteString(totalFare.ToString());
            objXmlPaxTextWriter.WriteEndElement();

            objXmlPaxTextWriter.WriteStartElement("AirlineCode");
            objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["Airline Code"].ToString().Trim());
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("AirlineName");
            objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["Airline Code"].ToString().Trim());
            objXmlPaxTextWriter.WriteEndElement();
            // A direction shows one stop when its second leg's airline column is filled and none
            // otherwise, matching the two legs per direction written below.
            string StopCount = "", retStopCount = "";
            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString()))
                StopCount = "1";
            else
                StopCount = "0";

            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString()))
                retStopCount = "1";
            else
                retStopCount = "0";

            objXmlPaxTextWriter.WriteStartElement("DepartStopCount");
            objXmlPaxTextWriter.WriteString(StopCount);
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("DepartAirlineCode");
            objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim());
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("DepartAirlineName");
            objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim());
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("DepartDepDate");
            // Convert.ToDateTime reads the search date with the en-GB culture from the
            // constructor, so day-first strings are read as such; the format writes a short day
            // name, a comma without a space, the day, short month and year.
            objXmlPaxTextWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", System.Convert.ToDateTime(DepartDate)));
            objXmlPaxTextWriter.WriteEndElement();
            d1 = System.Convert.ToDateTime(DepartDate).AddDays(1);

            objXmlPaxTextWriter.WriteStartElement("ReturnStopCount");
            objXmlPaxTextWriter.WriteString(retStopCount);
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("ReturnAirlineCode");
            objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim());
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("ReturnAirlineName");
            objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim());
            objXmlPaxTextWriter.WriteEndElement();

            // Each leg arrives on its departure date plus its day count, a blank count being zero,
            // and the second leg departs on the first leg's arrival date. For example a first-leg
            // count of 1 and a second-leg count of 0 put both dates of the second leg one day
            // after the search date.
            int dCount = 0;
            DateTime depFrom = System.Convert.ToDateTime(DepartDate);
            if (dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_0"].ToString() != "")
                dCount = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_0"].ToString());

            DateTime depTo = depFrom.AddDays(dCount);

            d1 = depTo.AddDays(2);

            // Times are written as stored and the city and airline name elements repeat the codes,
            // since nothing is looked up here; terminals and travel time stay empty.
            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString()))
            {
                objXmlPaxTextWriter.WriteStartElement("DepartPaxRow");
                objXmlPaxTextWriter.WriteAttributeString("Id", 0.ToString());
                objXmlPaxTextWriter.WriteStartElement("DepartAirlineCode");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartAirlineName");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepCityName");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_0"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepCityCode");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_0"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepTime");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_departTime_0"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepDate");
                objXmlPaxTextWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", System.Convert.ToDateTime(depFrom)));
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepFlightno");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_flightNumber_0"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartArrCityName");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_0"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartArrCityCode");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_0"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartArrTime");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_arrivalTime_0"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartArrDate");
                objXmlPaxTextWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", System.Convert.ToDateTime(depTo)));
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("OriginTerminal");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DestinationTerminal");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("TravelTime");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteEndElement();
            }
            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString()))
            {
                int dCount1 = 0;
                if (dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_1"].ToString() != "")
                    dCount1 = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_1"].ToString());

                DateTime depFrom1 = depTo;
                DateTime depTo1 = depFrom1.AddDays(dCount1);

                d1 = depTo1.AddDays(2);
                objXmlPaxTextWriter.WriteStartElement("DepartPaxRow");
                objXmlPaxTextWriter.WriteAttributeString("Id", 1.ToString());
                objXmlPaxTextWriter.WriteStartElement("DepartAirlineCode");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString().Trim());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartAirlineName");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString().Trim());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepCityName");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_1"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepCityCode");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_1"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepTime");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_departTime_1"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepDate");
                objXmlPaxTextWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", System.Convert.ToDateTime(depFrom1)));
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartDepFlightno");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_flightNumber_1"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartArrCityName");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_1"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartArrCityCode");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_1"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartArrTime");
                objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_arrivalTime_1"].ToString());
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DepartArrDate");
                objXmlPaxTextWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", System.Convert.ToDateTime(depTo1)));
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("OriginTerminal");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("DestinationTerminal");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteStartElement("TravelTime");
                objXmlPaxTextWriter.WriteEndElement();
                objXmlPaxTextWriter.WriteEndElement();
            }

            // Stored itineraries always get departure band "1" and an empty duration.
            objXmlPaxTextWriter.WriteStartElement("DepStopDurationColor");
            objXmlPaxTextWriter.WriteString("1");
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("DepartDuration");
            objXmlPaxTextWriter.WriteEndElement();

            // Return legs are written only for rows whose own jType is "R", dated from the search
            // return date in the same way as the departure legs; the return stop count and airline
            // above are written for every row.
            if (dtofflineDBfare_Itinerary.Rows[i]["jType"].ToString().Equals("R"))
            {
                int rCount = 0;
                DateTime retFrom = System.Convert.ToDateTime(returndate);
                if (dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_0"].ToString() != "")
                    rCount = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_0"].ToString());

                DateTime retTo = retFrom.AddDays(rCount);

                if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString()))
                {
                    objXmlPaxTextWriter.WriteStartElement("ReturnPaxRow");
                    objXmlPaxTextWriter.WriteAttributeString("Id", 0.ToString());

                    objXmlPaxTextWriter.WriteStartElement("ReturnAirlineCode");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnAirlineName");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepCityName");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_0"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepCityCode");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_0"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepTime");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_departTime_0"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepDate");
                    objXmlPaxTextWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", System.Convert.ToDateTime(retFrom)));
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepFlightno");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_flightNumber_0"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnArrCityName");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_0"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnArrCityCode");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_0"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnArrTime");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_arrivalTime_0"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnArrDate");
                    objXmlPaxTextWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", System.Convert.ToDateTime(retTo)));
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("OriginTerminal");
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("DestinationTerminal");
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("TravelTime");
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteEndElement();
                }
                if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString()))
                {
                    int rCount1 = 0;
                    DateTime retFrom1 = retTo;
                    if (dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_1"].ToString() != "")
                        rCount1 = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_1"].ToString());

                    DateTime retTo1 = retFrom1.AddDays(rCount1);

                    objXmlPaxTextWriter.WriteStartElement("ReturnPaxRow");
                    objXmlPaxTextWriter.WriteAttributeString("Id", 1.ToString());

                    objXmlPaxTextWriter.WriteStartElement("ReturnAirlineCode");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString().Trim());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnAirlineName");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString().Trim());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepCityName");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_1"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepCityCode");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_1"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepTime");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_departTime_1"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepDate");
                    objXmlPaxTextWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", System.Convert.ToDateTime(retFrom1)));
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnDepFlightno");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_flightNumber_1"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnArrCityName");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_1"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnArrCityCode");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_1"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnArrTime");
                    objXmlPaxTextWriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_arrivalTime_1"].ToString());
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("ReturnArrDate");
                    objXmlPaxTextWriter.WriteString(string.Format("{0:ddd,dd MMM yyyy}", System.Convert.ToDateTime(retTo1)));
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("OriginTerminal");
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("DestinationTerminal");
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteStartElement("TravelTime");
                    objXmlPaxTextWriter.WriteEndElement();
                    objXmlPaxTextWriter.WriteEndElement();
                }
            }

            // The closing elements mirror the layout of the service file with empty values, and
            // the last end closes this ItineraryDetails.
            objXmlPaxTextWriter.WriteStartElement("ReturnDuration");
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("MiscDetails");
            objXmlPaxTextWriter.WriteStartElement("SessionID");
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("AirlineIndex");
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("FareType");
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteStartElement("FareType");
            objXmlPaxTextWriter.WriteEndElement();
            objXmlPaxTextWriter.WriteEndElement();
        }
        objXmlPaxTextWriter.WriteEndElement();
        objXmlPaxTextWriter.WriteEndDocument();
        objXmlPaxTextWriter.Close();
    }

    /// <summary>
    /// Returns the type of the first destination whose code starts with prefixText, ignoring case,
    /// or failing that of the first whose name contains it, read from
    /// xmlfiles/Destination/&lt;first letter&gt;.xml mapped from the current request path. For
    /// example "lon" loads L.xml. With no match, it returns the DestinationStr of the first entry
    /// whose code starts with "NORESULT" in the same file; when none exists either, FirstOrDefault
    /// gives null and ToString throws.
    /// </summary>
    public string GetTypeList(string prefixText)
    {
        // Only destinations filed under the prefix's first letter are searched, for names as well
        // as codes; an empty prefix makes Substring throw.
        string destination = prefixText.Substring(0, 1).Trim().ToUpper();
        XElement xGroup = XElement.Load(System.Web.HttpContext.Current.Server.MapPath("xmlfiles/Destination/" + destination + ".xml"));
        var city = from x in
                       xGroup.Elements("Destination")
                   where x.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper())
                   select x.Element("type").Value;
        var country = from x in
                          xGroup.Elements("Destination")
                      where x.Element("DestinationName").Value.ToUpper().Contains(prefixText.ToUpper())
                      select x.Element("type").Value;
        var name = city.Concat(country);
        // Any enumerates the concatenated queries only to test for a match; FirstOrDefault below
        // runs them again to take the first value.
        if (name.Any())
        { }
        else { prefixText = "NORESULT"; name = from noRes in xGroup.Elements("Destination") where noRes.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper()) select noRes.Element("DestinationStr").Value; }
        return name.FirstOrDefault().ToString();
    }
}
