/*
 * Runs a live flight search through the Travelport Universal API connection, caches the response
 * XML under xmlPath, and turns each priced solution into an ItineraryDetails entry in a
 * MasterAirDetails_TP file while appending a flat <flight> entry to a feed string. GetMaster_tp
 * drives the search. getMasterAirDetails reads the response into a DataSet and, for each solution,
 * calls BindFlightDetails, which in turn calls BindSegmentRefDetails and BindFareInfoRule to
 * narrow shared DataTable fields and set isFareVisible. GetAirlineResponse builds feed entries and
 * a MasterAirDetails_DB_OFF file from stored offline fares, using the carrier list that
 * GetMaster_tp left in session. Almost all state lives in instance fields, so the order of calls
 * on one instance matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

using Travelport.UniversalApi.Connection.CSharp;
using System.Web;
using zenvoTo;

/// <summary>
/// Instance fields carry values between methods and between calls: tables, passenger counts, cabin
/// strings, markups and the feed string are overwritten or appended as each method runs, so a
/// method's output depends on which methods ran before it on the same instance.
/// </summary>
public class TP_MasterXmlFunction
{

    // TravelPort Connection details //
    Travelport.UniversalApi.Connection.CSharp.Connection tpConnection = new Travelport.UniversalApi.Connection.CSharp.Connection();
    private string xmlPath;
    /// <summary>
    /// Receives stack traces from caught exceptions. Several catch blocks in this class log and
    /// continue, and a few swallow the exception, so a missing row or table often shows up only in
    /// this log and as a hidden or skipped solution.
    /// </summary>
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    /// <summary>
    /// Called in GetMaster_tp on every search attempt with the search criteria, both carrier lists
    /// and xmlNameSuffix, just before the request document is loaded from the _Rq file that uses
    /// the same journey type and suffix.
    /// </summary>
    TravelPortCompressResult TravelCompress = new TravelPortCompressResult();

    // ////////////////////////////// //

    string Arr, Depart, depDate, retDate, jType;
    /// <summary>
    /// cabinClassCode holds the request code (BIZ, ECO, FST or FLX) and cabinClassStr the matching
    /// word. Both are written into feed entries by createMomondoMasterXml, and GetAirlineResponse
    /// reassigns them for each offline row it processes.
    /// </summary>
    string classCode, cabinClassCode, cabinClassStr = "", Adt, Chd, Inf;    
    /// <summary>
    /// Replaced on every getMasterAirDetails call with a new DataSet read from the cached search
    /// response file.
    /// </summary>
    System.Data.DataSet dataset = new System.Data.DataSet();
    System.Data.DataTable dt = new System.Data.DataTable();
    /// <summary>
    /// Fields at this level point at the DataSet tables of the current response;
    /// getMasterAirDetails assigns them by element name. DataSet.Tables returns null for a name the
    /// response did not contain, so a reply without, for example, Connection elements leaves that
    /// field null.
    /// </summary>
    System.Data.DataTable dtAirPricingSolution = new System.Data.DataTable();
    System.Data.DataTable dtJourney = new System.Data.DataTable();
    System.Data.DataTable dtFareInfo = new System.Data.DataTable();
    System.Data.DataTable dtAirSegment = new System.Data.DataTable();
    System.Data.DataTable dtFlightDetails = new System.Data.DataTable();
    System.Data.DataTable dtFlightDetailsRef = new System.Data.DataTable();
    System.Data.DataTable dtAirPriceInfo = new System.Data.DataTable();
    System.Data.DataTable dtAirSegmentRef = new System.Data.DataTable();

    /// <summary>
    /// The dtNew* tables and the depart and return tables below hold the subset of rows for a
    /// single AirPricingSolution. BindFlightDetails and the methods it calls rebuild them for each
    /// solution before getMasterAirDetails reads them, so they are only meaningful right after that
    /// call.
    /// </summary>
    System.Data.DataTable dtNewJouney = new System.Data.DataTable();
    System.Data.DataTable dtNewAirSegmentRef = new System.Data.DataTable();
    System.Data.DataTable dtNewAirSeg = new System.Data.DataTable();
    /// <summary>
    /// dtDepartFlight holds AirSegment rows whose Group is "0" and dtReturnFlight rows of any other
    /// group. Each is sorted by DepartureTime and given extra booking and terminal columns in
    /// BindSegmentRefDetails.
    /// </summary>
    System.Data.DataTable dtDepartFlight = new System.Data.DataTable();
    System.Data.DataTable dtReturnFlight = new System.Data.DataTable();
    System.Data.DataTable dtFareInfoRef = new System.Data.DataTable();
    System.Data.DataTable dtFareRuleKey = new System.Data.DataTable();
    System.Data.DataTable dtNewFareInfoRef = new System.Data.DataTable();
    System.Data.DataTable dtNewAirPrice = new System.Data.DataTable();
    System.Data.DataTable dtNewFareRuleKeyInfo = new System.Data.DataTable();
    System.Data.DataTable dtBookingCodeInfo = new System.Data.DataTable();
    System.Data.DataTable dtConnection = new System.Data.DataTable();
    /// <summary>
    /// Copy of the AirPricingSolution schema with TotalPrice, BasePrice and Taxes typed as decimal.
    /// Rows are imported into it after their three-character prefix is removed.
    /// </summary>
    System.Data.DataTable dtPricingSolutionClone = new System.Data.DataTable();
    System.Data.DataTable dtBookingInfo = new System.Data.DataTable();
    System.Data.DataTable dtBookingInfoClone = new System.Data.DataTable();
    System.Data.DataTable dtTaxInfo = new System.Data.DataTable();

    string miscCharges = "0.00";
    /// <summary>
    /// FlightDetails rows that belong to the departing and returning segments, in segment order.
    /// Each row is stamped with its segment's FlightNumber and Carrier. getMasterAirDetails uses
    /// them for the summary airline, stop count, endpoints and dates.
    /// </summary>
    System.Data.DataTable dtDepartFlight_Segment = new System.Data.DataTable();
    System.Data.DataTable dtReturnFlight_Segment = new System.Data.DataTable();


    /// <summary>
    /// Copies of the search arguments, kept so that the markup and offline-fare calls in
    /// getMasterAirDetails can read them; websiteId is the account number as text.
    /// </summary>
    string departCode, arrivalCode, departDt, websiteId;
    /// <summary>
    /// returnDt starts empty and is set by GetMaster_tp. DepartType and ReturnType are the
    /// destination types that GetTypeList finds for the two airport or city codes.
    /// </summary>
    string returnDt = "", countryStr, cabinCode, DepartType, ReturnType;
    int rowCount;
    /// <summary>
    /// Result that GetMaster_tp returns: a feed string, a fault text, or null when no search was
    /// made.
    /// </summary>
    string flightBookingRes = "";

    System.Data.DataSet dsMasterAirDetails = new System.Data.DataSet();
    /// <summary>
    /// momondoFinalMaster receives the accumulated feed string. momondoMasterXmlStr is appended to
    /// by createMomondoMasterXml and reset only in GetAirlineResponse; on a new instance it starts
    /// null, and C# string concatenation treats null as empty.
    /// </summary>
    private string momondoTotAmt, momondoAirlineCode, momondoFinalMaster;
    private string feeStr, currencyCode, momondoMasterXmlStr;
    /// <summary>
    /// landingUrl is the base URL from settings. landingWebsiteId is the websiteId=&lt;account&gt;
    /// pair that starts the query string before encryption. landingUrlStr is the base URL followed
    /// by the encrypted text.
    /// </summary>
    string landingUrl, landingUrlStr, landingWebsiteId;
    string encryptUrlStr;
    string userHitStr;
    /// <summary>
    /// Encrypts the landing query string in createMomondoMasterXml.
    /// </summary>
    private Core.Common.Encrypt encrypt = new Core.Common.Encrypt();
    /// <summary>
    /// Summed FlightTime values in minutes. getMasterAirDetails resets and recomputes them more
    /// than once per solution: first for the markup call, then for the displayed durations.
    /// </summary>
    int depTravelTime = 0;
    int retTravelTime = 0;
    /// <summary>
    /// Per-passenger markups filled by ref from getTotalMarkupWithMarkupType. They are multiplied
    /// by the passenger counts to form the markup added to a solution's total price.
    /// </summary>
    decimal adtMarkup = 0, chdMarkup = 0, infMarkup = 0, totalMarkup = 0;
    int adtCount = 0, chdCount = 0, infCount = 0;
    /// <summary>
    /// Either empty or "_OFF". It is appended to every response, request and master file name, so
    /// the permitted-carrier search reads and writes its own set of files. GetMaster_tp sets it but
    /// never clears it, so once set it stays on the instance.
    /// </summary>
    string xmlNameSuffix = "";
    Markup_Function markup_function = new Markup_Function();
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    CommonFunction commonFunction = new CommonFunction();

    /// <summary>
    /// Per-passenger fares from the offline source. ConvertOffline_Online fills them by ref in
    /// getMasterAirDetails, and GetAirlineResponse reads them from the stored offline rows.
    /// </summary>
    decimal adtOfflineFare = 0, chdOfflineFare = 0, infOfflineFare = 0;
    /// <summary>
    /// True when the live fare is written. ConvertOffline_Online can set it false, and
    /// getMasterAirDetails forces it back to true when the offline total is higher than the
    /// marked-up live total.
    /// </summary>
    bool isOnlineFare = true;    
    /// <summary>
    /// Base plus taxes per passenger type for the current solution. Only the markup call reads
    /// these values.
    /// </summary>
    decimal adtTotFare = 0, chdTotFare = 0, infTotFare = 0;
    /// <summary>
    /// Read from the tpUrl, tpGdsProvider and tpTargetBranch settings in the constructor.
    /// </summary>
    string gdsProvider, tpUri, targetBranch;
    /// <summary>
    /// The ItineraryDetails index and the indexId in the landing URL. Its prefix shows the fare
    /// source: tp_ for a live fare, db_ for a stored offline fare, and na_ for entries built in
    /// GetAirlineResponse.
    /// </summary>
    string indexIdStr = "";
    /// <summary>
    /// Codeshare rules and carrier pairs loaded through MarkupHelper for the account and route.
    /// BindSegmentRefDetails uses them to hide solutions.
    /// </summary>
    System.Data.DataTable dtAirlineCodeShare = new System.Data.DataTable();
    System.Data.DataTable dtInOutAirlineMaster = new System.Data.DataTable();
    /// <summary>
    /// PassengerType rows from the response, used to label each AirPricingInfo row with its
    /// passenger Code.
    /// </summary>
    System.Data.DataTable dtPassengerType = new System.Data.DataTable();
    /// <summary>
    /// Whether the current solution may be written. BindSegmentRefDetails resets it to true, and
    /// each filter there can set it to false.
    /// </summary>
    bool isFareVisible = true;

    public TP_MasterXmlFunction()
    {
        // Sets en-GB on the current thread. Every later parse or format that names no culture
        // follows these rules: Convert.ToDateTime reads dates day first, decimals use a point, and
        // day and month names come out in English.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        CultureInfo m_defaultCultureInfo = new CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = m_defaultCultureInfo;
        System.Threading.Thread.CurrentThread.CurrentUICulture = m_defaultCultureInfo;

        // Each of these settings must exist. ToString on the null returned for a missing key
        // throws, and the constructor fails.
        tpUri = System.Configuration.ConfigurationManager.AppSettings["tpUrl"].ToString();

        gdsProvider = System.Configuration.ConfigurationManager.AppSettings["tpGdsProvider"].ToString();
        targetBranch = System.Configuration.ConfigurationManager.AppSettings["tpTargetBranch"].ToString();

        // The Uri must be set before any SendRequest call in GetMaster_tp.
        tpConnection.Uri = new Uri(tpUri.ToString());
    }

    /// <summary>
    /// Returns the feed string for a live search, a fault text, or null. It stores the arguments in
    /// fields, works out cabin and carrier limits, then either reuses a cached response file or
    /// sends a search, retrying once on a null or fault reply. isonlyPermittedCarrier null limits
    /// the search by the account's carriers; true switches to the _OFF files and a fetched carrier
    /// list; false applies neither limit.
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier = null)
    {
        // These fields are read later by getMasterAirDetails and by the markup and offline-fare
        // calls, so they must be set before it runs.
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        websiteId = accountNo.ToString();
        departDt = DepartDate;
        adtCount = AdtCount;
        chdCount = ChdCount;
        infCount = Infcount;
        returnDt = ReturnDate;

        // GetTypeList takes the first character of the code, so empty codes are skipped. A skipped
        // code leaves the type field with whatever value an earlier call left.
        if (!string.IsNullOrEmpty(DepartCode))
        {
            DepartType = GetTypeList(DepartCode);
        }
        if (!string.IsNullOrEmpty(ArrivalCode))
        {
            ReturnType = GetTypeList(ArrivalCode);
        }
        cabinClassCode = cabinClass;
        landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo.ToString();
        userHitStr = userHit;

        currencyCode = System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString();
        // Maps the request cabin code to two values: the word used in the search and the feed, and
        // the one-letter code used by the offline and markup lookups. Any other code leaves
        // cabinClassStr and cabinCode as they were.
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

        // permittedCarriers is filled only in permitted-carrier mode, and aifgroupwisepermitted
        // only when the flag is null. Both are passed to the search builder on every attempt.
        List<string> permittedCarriers = null;
        List<string> aifgroupwisepermitted = null;
        if (isonlyPermittedCarrier != null)
        {
            // Permitted mode: the _OFF suffix is set, and the carrier list for route, date, cabin
            // code and account is fetched.
            if (isonlyPermittedCarrier == true)
            {
                xmlNameSuffix = "_OFF";
                permittedCarriers = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
                // Stores the carriers in session keyed by their position, so a list A, B becomes
                // {0: A, 1: B}. GetAirlineResponse walks these keys to pick offline rows for each
                // carrier. Nothing is stored when the list is null.
                Hashtable htairline = new Hashtable();
                if (!object.Equals(permittedCarriers, null))
                {
                    for (int i = 0; i < permittedCarriers.Count(); i++)
                    {
                        htairline.Add(i, permittedCarriers[i]);
                    }
                    HttpContext.Current.Session["airine"] = htairline;
                }
            }
        }
        else
        {
            aifgroupwisepermitted = offlineToOnline.FindListOfAirlinesCode(accountNo, departCode, arrivalCode);
        }
        // A saved response for this journey type and suffix counts as a cache hit. In that case no
        // request is sent and the file is parsed again.
        bool xmlfileexists = false;
        if (File.Exists(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml"))
            xmlfileexists = true;

        // Searches only when no cached file exists and either the mode is not permitted-carrier or
        // a carrier list was found. Permitted mode with no list and no file falls through to the
        // null result.
        if ((isonlyPermittedCarrier != true || !object.Equals(permittedCarriers, null)) && !xmlfileexists)
        {
            // re counts failed attempts. The first null or fault reply sets it to 1 and the loop
            // runs again; the second ends the loop. At most two requests are sent, and any
            // non-fault reply stops after one parse.
            int re = 0;
            while (true)
            {
                // Runs on every attempt with the same arguments. The next step reads the request
                // document from the _Rq file named with the same journey type and suffix.
                TravelCompress.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinClassStr, AdtCount, ChdCount, Infcount, journeyType, xmlPath, DepartType, ReturnType, permittedCarriers, aifgroupwisepermitted, xmlNameSuffix, null, false, accountNo, null, null);

                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                // This Load sits outside any try block, so a missing or malformed request file
                // throws out of GetMaster_tp to its caller.
                document.Load(xmlPath + "/01_1P_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");

                // A null reply sets the fault text. The first time it loops again through
                // continue; the second time it breaks with that text as the result.
                System.Xml.XmlDocument xMLResponse = tpConnection.SendRequest(document);

                if (object.Equals(xMLResponse, null))
                {
                    flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                    if (re == 0)
                    {
                        re++;
                    }
                    else
                    {
                        break;
                    }
                    continue;
                }

                // A SOAP fault is recognized by the faultcode tag in the reply text. The reply is
                // saved, read back, and its faultstring text becomes the result unless the next
                // attempt succeeds.
                if (xMLResponse.InnerXml.ToString().Contains("<faultcode>"))
                {
                    xMLResponse.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                    XmlDocument doc = new XmlDocument();
                    doc.Load(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                    XmlNode errnode = doc.SelectSingleNode("//faultstring");
                    flightBookingRes = errnode.InnerText;
                    if (re == 0)
                    {
                        re++;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // Saving under the _res name creates the file that the cache check looks for,
                    // and getMasterAirDetails reads this same file back.
                    xMLResponse.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                    try
                    {
                        string marketingMediaMasterXmlGet = marketingMedia.ToString();
                        // getMasterAirDetails returns false after logging an exception. An empty
                        // feed string is also turned into the fault text, so callers only ever see
                        // feed content, a fault text or null.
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
                    // Any non-fault reply ends the loop here, whether the parse succeeded or not.
                    break;
                }
            }
        }
        else if (xmlfileexists == true)
        {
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
        {
            // Permitted mode found no carriers and nothing is cached, so no search is made and the
            // caller gets null.
            flightBookingRes = null;
        }
        return flightBookingRes;
    }

    /// <summary>
    /// Reads the saved search response and writes MasterAirDetails_TP plus the suffix as XML, with
    /// one ItineraryDetails per visible AirPricingSolution, while appending feed entries;
    /// momondoFinalMaster receives the accumulated feed string. It returns true when the whole run
    /// completes. On an exception it logs, closes the writer if it was opened, and returns false
    /// with an empty feed string.
    /// </summary>
    private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        XmlTextWriter xmlwriter1 = null;
        try
        {
            // DataSet.ReadXml infers one table per repeated element and links nested elements
            // through generated <Parent>_Id columns, such as AirPricingSolution_Id on Journey
            // rows. Every join in the Bind methods relies on these generated columns.
            dataset = new System.Data.DataSet();
            momondoFinalMaster = "";
            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");
            if (!object.Equals(dataset, null))
            {
                MarkupHelper markupHelper = new MarkupHelper();
                // Loaded once per response, before the per-solution loop, because
                // BindSegmentRefDetails reads both tables for every solution.
                dtAirlineCodeShare = markupHelper.GetAirlineCodeShare(accountNo, departCode, arrivalCode);
                dtInOutAirlineMaster = markupHelper.GetInOutAirlineMaster(accountNo);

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
                // Clone copies only the schema. Changing a column's DataType is allowed here
                // because the clone has no rows yet.
                dtPricingSolutionClone = dtAirPricingSolution.Clone();

                dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);
                foreach (DataRow item in dtAirPricingSolution.Rows)
                {
                    // Remove(0, 3) drops the first three characters, so a value like "ABC512.40"
                    // becomes "512.40". Prices read from the response elsewhere in this class are
                    // cut the same way before parsing.
                    string totalAmt = item["TotalPrice"].ToString().Remove(0, 3);
                    string baseAmt = item["BasePrice"].ToString().Remove(0, 3);
                    string taxAmt = item["Taxes"].ToString().Remove(0, 3);

                    item["TotalPrice"] = totalAmt;
                    item["BasePrice"] = baseAmt;
                    item["Taxes"] = taxAmt;

                    // The stripped text is written back into the source row first, so ImportRow
                    // copies plain numbers into the decimal columns of the clone.
                    dtPricingSolutionClone.ImportRow(item);
                }
                // The clone's default view has no sort or filter, so this is a same-order copy of
                // the typed table. It replaces the original for the loop below.
                dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();
                // Overwrites the master file on each call. With a null encoding the writer
                // produces UTF-8.
                xmlwriter1 = new XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                xmlwriter1.Formatting = Formatting.Indented;
                xmlwriter1.WriteStartDocument();
                xmlwriter1.WriteStartElement("MasterDetails");

                // getCountryName's result is split on hyphens and the second piece kept, so
                // "AA-BB" gives "BB"; an empty result becomes "0". The value goes to the markup
                // call as the country.
                countryStr = markup_function.getCountryName(arrivalCode);
                if (countryStr != "")
                {
                    countryStr = countryStr.Split('-')[1].ToString();
                }
                else
                    countryStr = "0";

                // One pass per priced solution. The offline flag and fares, the feed total, the
                // carrier and the index are reset first, so nothing carries over from the previous
                // solution.
                for (int j = 0; j < dtAirPricingSolution.Rows.Count; j++)
                {
                    isOnlineFare = true;
                    adtOfflineFare = 0; chdOfflineFare = 0; infOfflineFare = 0;
                    momondoTotAmt = "";
                    momondoAirlineCode = ""; indexIdStr = "";

                    string AirPriceSolId = dtAirPricingSolution.Rows[j]["AirPricingSolution_Id"].ToString();
                    // Rebuilds all per-solution tables and decides isFareVisible. A hidden
                    // solution is skipped entirely and adds nothing to the file or the feed.
                    BindFlightDetails(AirPriceSolId);

                    if (isFareVisible)
                    {
                        // Stops are departing segments minus one, so two departing segments give
                        // "1". Row 0 supplies the carrier and booking code passed to the offline
                        // and markup checks.
                        string TotalStop = (dtDepartFlight.Rows.Count - 1).ToString();
                        string carrier = dtDepartFlight.Rows[0]["Carrier"].ToString();
                        string bookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();
                        string returnBookingCode = null;

                        // The return time summed here only feeds retDuration for the markup call;
                        // it is zeroed again once that value is formed.
                        retTravelTime = 0;
                        if (!object.Equals(dtReturnFlight, null))
                        {
                            for (int ret = 0; ret < dtReturnFlight.Rows.Count; ret++)
                            {
                                // FlightTime is read as whole minutes per segment. int.Parse
                                // throws on an empty or non-numeric value, and the method's outer
                                // catch turns that into a false return.
                                retTravelTime += int.Parse(dtReturnFlight.Rows[ret]["FlightTime"].ToString());
                            }
                            if (!object.Equals(dtReturnFlight, null) && dtReturnFlight.Rows.Count > 0)
                                returnBookingCode = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                        }

                        // ShowOfflineFare must be "true" or "false" for bool.Parse. When it is on,
                        // the offline check receives the first carrier and stop count of each leg
                        // and fills the three offline fares by ref. For a one-way search the
                        // return carrier is empty and the count is "0".
                        if (bool.Parse(System.Configuration.ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                        {
                            string returnCarrier = "";
                            string retCount = "0";
                            if (jType == "R")
                            {
                                returnCarrier = dtReturnFlight.Rows[0]["Carrier"].ToString();
                                retCount = (dtReturnFlight.Rows.Count - 1).ToString();
                            }

                            CheckOffline_OnlineFare db = new CheckOffline_OnlineFare();
                            isOnlineFare = db.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, carrier, int.Parse(TotalStop), ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, returnCarrier, int.Parse(retCount), accountNo, bookingCode, returnBookingCode, returnDt, xmlPath);
                        }
                        // Keeps only distinct rows over the four columns, so rows that repeat all
                        // four values collapse to one. Row 0 of this table supplies the fare type
                        // and fare fields used below.
                        dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, "FareRuleKey_Text", "FareInfoRef", "FareType", "FareBasis");

                        // Gives each passenger code its own base-plus-tax total. A row that fails
                        // to parse is skipped without logging and leaves that type's value from
                        // earlier.
                        for (int k = 0; k < dtNewAirPrice.Rows.Count; k++)
                        {
                            try
                            {
                                string adtChdInf = dtNewAirPrice.Rows[k]["PassengerType"].ToString();
                                decimal baseAmt = decimal.Parse(dtNewAirPrice.Rows[k]["BasePrice"].ToString().Remove(0, 3).ToString());
                                decimal taxAmt = decimal.Parse(dtNewAirPrice.Rows[k]["Taxes"].ToString().Remove(0, 3).ToString());

                                if (adtChdInf == "ADT")
                                {
                                    adtTotFare = baseAmt + taxAmt;
                                }
                                else if (adtChdInf == "CNN")
                                {
                                    chdTotFare = baseAmt + taxAmt;
                                }
                                else if (adtChdInf == "INF")
                                {
                                    infTotFare = baseAmt + taxAmt;
                                }
                            }
                            catch (Exception ex)
                            {

                            }

                        }

                        // hours1/minutes1 and hh2/mm2 hold whole hours and leftover minutes. A leg
                        // with zero minutes leaves both at 0.
                        decimal hh2 = 0, mm2 = 0, hours1 = 0, minutes1 = 0;
                        depTravelTime = 0;
                        for (int dep = 0; dep < dtDepartFlight.Rows.Count; dep++)
                        {
                            depTravelTime += int.Parse(dtDepartFlight.Rows[dep]["FlightTime"].ToString());
                        }
                        if (depTravelTime > 0)
                        {
                            // This converts minutes into an "hours.minutes" decimal. For example,
                            // 135 minutes gives 2 hours and the remaining 15 minutes, and
                            // depDuration becomes 2.15. The result is not 2.25.
                            double total_minutes1 = (depTravelTime) / 60.0;
                            hours1 = decimal.Parse(Math.Truncate(total_minutes1).ToString());
                            minutes1 = depTravelTime % 60;
                        }
                        // depTravelTime is cleared once hours and minutes are taken, so the
                        // display loop further down can sum it again from zero.
                        depTravelTime = 0;
                        if (retTravelTime > 0)
                        {
                            double total_minutes2 = (retTravelTime) / 60.0;
                            hh2 = decimal.Parse(Math.Truncate(total_minutes2).ToString());
                            mm2 = retTravelTime % 60;


                        }
                        retTravelTime = 0;
                        // The duration is built by joining the hours and the two-digit minutes as
                        // text. For 2 h 5 m the result is 2.05. This is the form
                        // getTotalMarkupWithMarkupType receives.
                        decimal depDuration = Convert.ToDecimal(hours1.ToString() + "." + minutes1.ToString("00"));
                        // With no return segments both parts are 0, so retDuration becomes 0.00.
                        decimal retDuration = Convert.ToDecimal(hh2.ToString() + "." + mm2.ToString("00"));

                        // Segment count minus one for each leg; with no return segments the return
                        // value is -1.
                        int tpFareCount = dtDepartFlight.Rows.Count - 1;
                        int tpRetFareCount = dtReturnFlight.Rows.Count - 1;
                        // Returns the total markup and fills adtMarkup, chdMarkup and infMarkup by
                        // ref. The fare type comes from the first fare rule row. DataRow lookups
                        // by name ignore case when there is no exact match, so "fareType" finds
                        // the FareType column.
                        totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, carrier, cabinCode, adtCount, chdCount, infCount, departDt, returnDt, depDuration, retDuration, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(), countryStr, adtTotFare, chdTotFare, infTotFare, tpFareCount, tpRetFareCount, bookingCode, returnBookingCode, null, null, null);
                        decimal offlineTotalPriceTP = 0;

                        // Offline total for the whole booking: each per-passenger offline fare
                        // times its count, added only for the types present.
                        if (!isOnlineFare)
                        {
                            offlineTotalPriceTP = adtOfflineFare * adtCount;
                        }

                        // Markup for the whole booking. With adtMarkup 5 for 2 adults and
                        // chdMarkup 3 for 1 child, totalFare is 13.
                        decimal totalFare = adtMarkup * adtCount;
                        // Chd and Inf are the string parameters, so this compares with the text
                        // "0", not with the count fields.
                        if (Chd != "0")
                        {
                            totalFare += chdMarkup * chdCount;
                            if (!isOnlineFare)
                            {
                                offlineTotalPriceTP += chdOfflineFare * chdCount;
                            }
                        }
                        if (Inf != "0")
                        {
                            totalFare += infMarkup * infCount;
                            if (!isOnlineFare)
                            {
                                offlineTotalPriceTP += infOfflineFare * infCount;
                            }
                        }

                        // The feed total and the written total are the response TotalPrice plus
                        // the booking markup: 500.00 plus 13 gives 513.00.
                        momondoTotAmt = (decimal.Parse(dtAirPricingSolution.Rows[j]["TotalPrice"].ToString()) + totalFare).ToString();
                        string markupTotalAmt = (decimal.Parse(dtAirPricingSolution.Rows[j]["TotalPrice"].ToString()) + totalFare).ToString();
                        // The offline fare survives only if it does not exceed the marked-up live
                        // total. An offline 520 against 513 switches back to the live fare; an
                        // offline 510 keeps the offline one.
                        if (offlineTotalPriceTP > decimal.Parse(momondoTotAmt))
                        {
                            isOnlineFare = true;
                        }

                        // Load the index ID based on AirPricingSolution_Id and the fare source
                        if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                        {
                            // For solution Id 7 this gives tp_7 for a live fare, db_1007 for an
                            // offline fare, and db_2007 in _OFF mode. int.Parse works because
                            // ReadXml generates numeric Ids.
                            if (isOnlineFare)
                                indexIdStr = "tp_" + AirPriceSolId;
                            else
                                indexIdStr = "db_" + (int.Parse(AirPriceSolId) + 1000).ToString();
                        }
                        else
                        {
                            indexIdStr = "db_" + (int.Parse(AirPriceSolId) + 2000).ToString();
                        }

                        xmlwriter1.WriteStartElement("ItineraryDetails");
                        xmlwriter1.WriteAttributeString("index", indexIdStr);
                        // Live fare branch. Per-passenger base and tax come from the solution's
                        // AirPricingInfo rows in response order: adult at row 0, child at row 1,
                        // and infant at row 2, or at row 1 when there is no child.
                        if (isOnlineFare)
                        {
                            xmlwriter1.WriteStartElement("AdtCount");
                            xmlwriter1.WriteString(Adt);
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("AdtBaseFare");
                            // Each Row* element repeats the unmarked base fare beside the fare
                            // element.
                            xmlwriter1.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("RowAdtBaseFare");
                            xmlwriter1.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("AdtTaxFees");
                            xmlwriter1.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3).ToString());
                            xmlwriter1.WriteEndElement();
                            // The per-adult markup is written as the adult misc fee; child and
                            // infant markups follow the same pattern.
                            string adtMarkupStr = adtMarkup.ToString();
                            xmlwriter1.WriteStartElement("AdtMiscFees");
                            xmlwriter1.WriteString(adtMarkupStr);
                            xmlwriter1.WriteEndElement();

                            // With no children, empty child elements are still written, so every
                            // ItineraryDetails carries the same element names.
                            if (Chd != "0")
                            {
                                xmlwriter1.WriteStartElement("ChdCount");
                                xmlwriter1.WriteString(Chd);
                                xmlwriter1.WriteEndElement();

                                xmlwriter1.WriteStartElement("ChdBaseFare");
                                xmlwriter1.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("RowChdBaseFare");
                                xmlwriter1.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("ChdTaxFees");
                                xmlwriter1.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                                xmlwriter1.WriteEndElement();
                                string chdMarkupStr = chdMarkup.ToString();
                                xmlwriter1.WriteStartElement("ChdMiscFees");
                                xmlwriter1.WriteString(chdMarkupStr);
                                xmlwriter1.WriteEndElement();
                            }
                            else
                            {
                                xmlwriter1.WriteStartElement("ChdCount");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("ChdBaseFare");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("ChdTaxFees");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("ChdMiscFees");
                                xmlwriter1.WriteEndElement();
                            }
                            if (Inf != "0")
                            {
                                xmlwriter1.WriteStartElement("InfCount");
                                xmlwriter1.WriteString(Inf);
                                xmlwriter1.WriteEndElement();

                                // The infant's row index depends on whether a child row comes
                                // before it.
                                if (Chd != "0")
                                {
                                    xmlwriter1.WriteStartElement("InfBaseFare");
                                    xmlwriter1.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    xmlwriter1.WriteEndElement();
                                    xmlwriter1.WriteStartElement("RowInfBaseFare");
                                    xmlwriter1.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    xmlwriter1.WriteEndElement();
                                    xmlwriter1.WriteStartElement("InfTaxFees");
                                    xmlwriter1.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3).ToString());
                                    xmlwriter1.WriteEndElement();
                                }
                                else
                                {
                                    xmlwriter1.WriteStartElement("InfBaseFare");
                                    xmlwriter1.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    xmlwriter1.WriteEndElement();
                                    xmlwriter1.WriteStartElement("RowInfBaseFare");
                                    xmlwriter1.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    xmlwriter1.WriteEndElement();
                                    xmlwriter1.WriteStartElement("InfTaxFees");
                                    xmlwriter1.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                                    xmlwriter1.WriteEndElement();
                                }
                                string infMarkupStr = infMarkup.ToString();
                                xmlwriter1.WriteStartElement("InfMiscFees");
                                xmlwriter1.WriteString(infMarkupStr);
                                xmlwriter1.WriteEndElement();
                            }
                            else
                            {
                                xmlwriter1.WriteStartElement("InfCount");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("InfBaseFare");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("InfTaxFees");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("InfMiscFees");
                                xmlwriter1.WriteEndElement();
                            }
                            // Youth elements are always written empty.
                            xmlwriter1.WriteStartElement("YthCount");
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("YthBaseFare");
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("YthTaxFees");
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("YthMiscFees");
                            xmlwriter1.WriteEndElement();
                            // TotAmount and TotAmountMarkup carry the marked-up total,
                            // RowTotAmount the response total, and markupAmt their difference,
                            // which equals totalFare.
                            xmlwriter1.WriteStartElement("TotAmount");
                            xmlwriter1.WriteString(markupTotalAmt);
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("RowTotAmount");
                            xmlwriter1.WriteString(dtAirPricingSolution.Rows[j]["TotalPrice"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("TotAmountMarkup");
                            xmlwriter1.WriteString(markupTotalAmt);
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("markupAmt");
                            xmlwriter1.WriteString((decimal.Parse(markupTotalAmt) - decimal.Parse(dtAirPricingSolution.Rows[j]["TotalPrice"].ToString())).ToString());
                            xmlwriter1.WriteEndElement();
                        }
                        else // Writing offline fare
                        {
                            // Offline fare branch. The base fare is the stored per-passenger fare,
                            // taxes and misc fees are zero, and totalFare is rebuilt as offline
                            // fares times counts without markup, so markupAmt comes out as 0.
                            xmlwriter1.WriteStartElement("AdtCount");
                            xmlwriter1.WriteString(Adt);
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("AdtBaseFare");
                            xmlwriter1.WriteString(adtOfflineFare.ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("RowAdtBaseFare");
                            xmlwriter1.WriteString(adtOfflineFare.ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("AdtTaxFees");
                            xmlwriter1.WriteString("0.00");
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("AdtMiscFees");
                            xmlwriter1.WriteString("0.00");
                            xmlwriter1.WriteEndElement();
                            // totalFare is reused here and from this point holds the offline
                            // booking total, not the markup.
                            totalFare = adtOfflineFare * adtCount;

                            if (Chd != "0")
                            {
                                xmlwriter1.WriteStartElement("ChdCount");
                                xmlwriter1.WriteString(Chd);
                                xmlwriter1.WriteEndElement();

                                xmlwriter1.WriteStartElement("ChdBaseFare");
                                xmlwriter1.WriteString(chdOfflineFare.ToString());
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("RowChdBaseFare");
                                xmlwriter1.WriteString(chdOfflineFare.ToString());
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("ChdTaxFees");
                                xmlwriter1.WriteString("0.00");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("ChdMiscFees");
                                xmlwriter1.WriteString("0.00");
                                xmlwriter1.WriteEndElement();

                                totalFare = totalFare + chdOfflineFare * chdCount;
                            }
                            else
                            {
                                xmlwriter1.WriteStartElement("ChdCount");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("ChdBaseFare");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("ChdTaxFees");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("ChdMiscFees");
                                xmlwriter1.WriteEndElement();
                            }
                            if (Inf != "0")
                            {
                                xmlwriter1.WriteStartElement("InfCount");
                                xmlwriter1.WriteString(Inf);
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("InfBaseFare");
                                xmlwriter1.WriteString(infOfflineFare.ToString());
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("RowInfBaseFare");
                                xmlwriter1.WriteString(infOfflineFare.ToString());
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("InfTaxFees");
                                xmlwriter1.WriteString("0.00");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("InfMiscFees");
                                xmlwriter1.WriteString("0.00");
                                xmlwriter1.WriteEndElement();

                                totalFare = totalFare + infOfflineFare * infCount;
                            }
                            else
                            {
                                xmlwriter1.WriteStartElement("InfCount");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("InfBaseFare");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("InfTaxFees");
                                xmlwriter1.WriteEndElement();
                                xmlwriter1.WriteStartElement("InfMiscFees");
                                xmlwriter1.WriteEndElement();
                            }
                            // The feed total for this solution becomes the offline total, which
                            // the threshold check and feed entry use.
                            momondoTotAmt = totalFare.ToString();

                            xmlwriter1.WriteStartElement("TotAmount");
                            xmlwriter1.WriteString(totalFare.ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("RowTotAmount");
                            xmlwriter1.WriteString(totalFare.ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("TotAmountMarkup");
                            xmlwriter1.WriteString(totalFare.ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("markupAmt");
                            xmlwriter1.WriteString((totalFare - totalFare).ToString());
                            xmlwriter1.WriteEndElement();
                        }

                        // The first departing segment's carrier is the marketing airline of the
                        // feed entry.
                        momondoAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();

                        xmlwriter1.WriteStartElement("AirlineCode");
                        xmlwriter1.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                        xmlwriter1.WriteEndElement();

                        xmlwriter1.WriteStartElement("DepartAirlineCode");
                        xmlwriter1.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                        xmlwriter1.WriteEndElement();
                        // Summary values come from the FlightDetails rows: first origin and
                        // departure time, last destination and arrival time. The stop count counts
                        // FlightDetails rows, so a single segment with two FlightDetails rows
                        // counts as one stop.
                        xmlwriter1.WriteStartElement("DepartAirlineName");
                        xmlwriter1.WriteString(commonFunction.GetAirlineCode(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()));
                        xmlwriter1.WriteEndElement();
                        xmlwriter1.WriteStartElement("DepartStopCount");
                        xmlwriter1.WriteString((dtDepartFlight_Segment.Rows.Count - 1).ToString());
                        xmlwriter1.WriteEndElement();
                        xmlwriter1.WriteStartElement("DepartDepCityCode");
                        xmlwriter1.WriteString(dtDepartFlight_Segment.Rows[0]["Origin"].ToString());
                        xmlwriter1.WriteEndElement();
                        xmlwriter1.WriteStartElement("DepartArrCityCode");
                        xmlwriter1.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["Destination"].ToString());
                        xmlwriter1.WriteEndElement();

                        xmlwriter1.WriteStartElement("DepartDepDate");
                        xmlwriter1.WriteString(dtDepartFlight_Segment.Rows[0]["DepartureTime"].ToString());
                        xmlwriter1.WriteEndElement();
                        xmlwriter1.WriteStartElement("DepartArrDate");
                        xmlwriter1.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["ArrivalTime"].ToString());
                        xmlwriter1.WriteEndElement();

                        xmlwriter1.WriteStartElement("Equipment");
                        xmlwriter1.WriteString(dtDepartFlight_Segment.Rows[0]["Equipment"].ToString());
                        xmlwriter1.WriteEndElement();

                        xmlwriter1.WriteStartElement("DepartBookingCode");
                        xmlwriter1.WriteString(dtDepartFlight.Rows[0]["BookingCode"].ToString());
                        xmlwriter1.WriteEndElement();

                        // Leg strings for the feed entry, built up while the per-segment rows are
                        // written.
                        string momondoDepSegmentStr = "", momondoRetSegmentStr = "";

                        // Summed again from the rows below to produce the displayed duration.
                        depTravelTime = 0;

                        // One DepartPaxRow per departing segment, in departure-time order. Names
                        // come from commonFunction lookups, and times are formatted from the
                        // segment's timestamp.
                        for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                        {
                            xmlwriter1.WriteStartElement("DepartPaxRow");
                            xmlwriter1.WriteAttributeString("Id", i.ToString());
                            xmlwriter1.WriteStartElement("DepartAirlineCode");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Carrier"].ToString());
                            xmlwriter1.WriteEndElement();

                            string depAirlineName = commonFunction.GetAirlineCode(dtDepartFlight.Rows[i]["Carrier"].ToString());
                            xmlwriter1.WriteStartElement("DepartAirlineName");
                            xmlwriter1.WriteString(depAirlineName);
                            xmlwriter1.WriteEndElement();
                            string depCityCodeName = commonFunction.GetAirportName(dtDepartFlight.Rows[i]["Origin"].ToString());
                            xmlwriter1.WriteStartElement("DepartDepCityName");
                            xmlwriter1.WriteString(depCityCodeName);
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("DepartDepCityCode");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Origin"].ToString());
                            xmlwriter1.WriteEndElement();

                            // DateTimeOffset keeps the offset given in the text, so HH:mm shows
                            // the clock time written in the response, with no conversion to server
                            // time.
                            DateTimeOffset depDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[i]["DepartureTime"].ToString());
                            xmlwriter1.WriteStartElement("DepartDepTime");
                            xmlwriter1.WriteString(depDateTime.ToString("HH:mm"));
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("DepartDepDate");
                            xmlwriter1.WriteString(depDateTime.ToString("ddd, dd MMM yyyy"));
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("DepartDepFlightno");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["FlightNumber"].ToString());
                            xmlwriter1.WriteEndElement();
                            string arrCityName = commonFunction.GetAirportName(dtDepartFlight.Rows[i]["Destination"].ToString());
                            xmlwriter1.WriteStartElement("DepartArrCityName");
                            xmlwriter1.WriteString(arrCityName);
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("DepartArrCityCode");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Destination"].ToString());
                            xmlwriter1.WriteEndElement();

                            DateTimeOffset arrDateTime = DateTimeOffset.Parse(dtDepartFlight.Rows[i]["ArrivalTime"].ToString());
                            xmlwriter1.WriteStartElement("DepartArrTime");
                            xmlwriter1.WriteString(arrDateTime.ToString("HH:mm"));
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("DepartArrDate");
                            xmlwriter1.WriteString(arrDateTime.ToString("ddd, dd MMM yyyy"));
                            xmlwriter1.WriteEndElement();

                            // The terminal columns exist only after the visible branch of
                            // BindSegmentRefDetails, and a missing terminal value is written as an
                            // empty string.
                            if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                            {
                                xmlwriter1.WriteStartElement("OriginTerminal");
                                xmlwriter1.WriteString(dtDepartFlight.Rows[i]["OriginTerminal"].ToString());
                                xmlwriter1.WriteEndElement();
                            }
                            else
                            {
                                xmlwriter1.WriteStartElement("OriginTerminal");
                                xmlwriter1.WriteEndElement();
                            }

                            if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                            {
                                xmlwriter1.WriteStartElement("DestinationTerminal");
                                xmlwriter1.WriteString(dtDepartFlight.Rows[i]["DestinationTerminal"].ToString());
                                xmlwriter1.WriteEndElement();
                            }
                            else
                            {
                                xmlwriter1.WriteStartElement("DestinationTerminal");
                                xmlwriter1.WriteEndElement();
                            }
                            xmlwriter1.WriteStartElement("TravelTime");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["FlightTime"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("Equipment");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Equipment"].ToString());
                            xmlwriter1.WriteEndElement();


                            xmlwriter1.WriteEndElement();

                            depTravelTime += int.Parse(dtDepartFlight.Rows[i]["FlightTime"].ToString());
                            // Appends one leg element. Departing legs take fareBasis from the
                            // first fare rule row; returning legs take it from the last.
                            momondoDepSegmentStr += "<leg><operatingAirline>" + dtDepartFlight.Rows[i]["Carrier"].ToString() + "</operatingAirline><flightNumber>" + dtDepartFlight.Rows[i]["FlightNumber"].ToString() + "</flightNumber><origin>" + dtDepartFlight.Rows[i]["Origin"].ToString() + "</origin><departureDate>" + depDateTime.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + depDateTime.ToString("HH:mm").Trim() + "</departureTime><destination>" + dtDepartFlight.Rows[i]["Destination"].ToString() + "</destination><arrivalDate>" + arrDateTime.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + arrDateTime.ToString("HH:mm") + "</arrivalTime><equipment>" + dtDepartFlight.Rows[i]["Equipment"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin><fareBasis>" + dtNewFareRuleKeyInfo.AsEnumerable().Select(x => x.Field<string>("FareBasis")).FirstOrDefault() + "</fareBasis></leg>";
                        }
                        // The displayed form has no padding, so 125 minutes gives "2h 5m"; the
                        // markup call gets the 2.05 form instead.
                        if (depTravelTime > 0)
                        {
                            double total_minutes1 = (depTravelTime) / 60.0;
                            hours1 = decimal.Parse(Math.Truncate(total_minutes1).ToString());
                            minutes1 = depTravelTime % 60;

                            xmlwriter1.WriteStartElement("DepartDuration");
                            xmlwriter1.WriteString(hours1.ToString() + "h " + minutes1.ToString() + "m");
                            xmlwriter1.WriteEndElement();
                        }
                        else
                        {
                            xmlwriter1.WriteStartElement("DepartDuration");
                            xmlwriter1.WriteString("0h 0m");
                            xmlwriter1.WriteEndElement();
                        }

                        // Cleared so the return rows below can sum the displayed return duration.
                        retTravelTime = 0;

                        momondoRetSegmentStr = "";
                        // Same per-segment output for returning segments. For a one-way solution
                        // the table is empty and nothing is written.
                        for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                        {
                            xmlwriter1.WriteStartElement("ReturnPaxRow");
                            xmlwriter1.WriteAttributeString("Id", i.ToString());
                            xmlwriter1.WriteStartElement("ReturnAirlineCode");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Carrier"].ToString());
                            xmlwriter1.WriteEndElement();

                            string retAirLineName = commonFunction.GetAirlineCode(dtReturnFlight.Rows[i]["Carrier"].ToString());
                            xmlwriter1.WriteStartElement("ReturnAirlineName");
                            xmlwriter1.WriteString(retAirLineName);
                            xmlwriter1.WriteEndElement();
                            string retDepCityName = commonFunction.GetAirportName(dtReturnFlight.Rows[i]["Origin"].ToString());
                            xmlwriter1.WriteStartElement("ReturnDepCityName");
                            xmlwriter1.WriteString(retDepCityName);
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("ReturnDepCityCode");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Origin"].ToString());
                            xmlwriter1.WriteEndElement();

                            DateTimeOffset depDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[i]["DepartureTime"].ToString());
                            xmlwriter1.WriteStartElement("ReturnDepTime");
                            xmlwriter1.WriteString(depDateTime.ToString("HH:mm"));
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("ReturnDepDate");
                            xmlwriter1.WriteString(depDateTime.ToString("ddd, dd MMM yyyy"));
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ReturnDepFlightno");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["FlightNumber"].ToString());
                            xmlwriter1.WriteEndElement();
                            string retArrCityName = commonFunction.GetAirportName(dtReturnFlight.Rows[i]["Destination"].ToString());
                            xmlwriter1.WriteStartElement("ReturnArrCityName");
                            xmlwriter1.WriteString(retArrCityName);
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ReturnArrCityCode");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Destination"].ToString());
                            xmlwriter1.WriteEndElement();

                            DateTimeOffset arrDateTime = DateTimeOffset.Parse(dtReturnFlight.Rows[i]["ArrivalTime"].ToString());
                            xmlwriter1.WriteStartElement("ReturnArrTime");
                            xmlwriter1.WriteString(arrDateTime.ToString("HH:mm"));
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("ReturnArrDate");
                            xmlwriter1.WriteString(arrDateTime.ToString("ddd, dd MMM yyyy"));
                            xmlwriter1.WriteEndElement();

                            if (dtReturnFlight.Columns.Contains("OriginTerminal"))
                            {
                                xmlwriter1.WriteStartElement("OriginTerminal");
                                xmlwriter1.WriteString(dtReturnFlight.Rows[i]["OriginTerminal"].ToString());
                                xmlwriter1.WriteEndElement();
                            }
                            else
                            {
                                xmlwriter1.WriteStartElement("OriginTerminal");
                                xmlwriter1.WriteEndElement();
                            }

                            if (dtReturnFlight.Columns.Contains("DestinationTerminal"))
                            {
                                xmlwriter1.WriteStartElement("DestinationTerminal");
                                xmlwriter1.WriteString(dtReturnFlight.Rows[i]["DestinationTerminal"].ToString());
                                xmlwriter1.WriteEndElement();
                            }
                            else
                            {
                                xmlwriter1.WriteStartElement("DestinationTerminal");
                                xmlwriter1.WriteEndElement();
                            }
                            xmlwriter1.WriteStartElement("TravelTime");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["FlightTime"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("Equipment");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Equipment"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteEndElement();
                            retTravelTime += int.Parse(dtReturnFlight.Rows[i]["FlightTime"].ToString());
                            momondoRetSegmentStr += "<leg><operatingAirline>" + dtReturnFlight.Rows[i]["Carrier"].ToString() + "</operatingAirline><flightNumber>" + dtReturnFlight.Rows[i]["FlightNumber"].ToString() + "</flightNumber><origin>" + dtReturnFlight.Rows[i]["Origin"].ToString() + "</origin><departureDate>" + depDateTime.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + depDateTime.ToString("HH:mm").Trim() + "</departureTime><destination>" + dtReturnFlight.Rows[i]["Destination"].ToString() + "</destination><arrivalDate>" + arrDateTime.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + arrDateTime.ToString("HH:mm") + "</arrivalTime><equipment>" + dtReturnFlight.Rows[i]["Equipment"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin><fareBasis>" + dtNewFareRuleKeyInfo.AsEnumerable().Select(x => x.Field<string>("FareBasis")).LastOrDefault() + "</fareBasis></leg>";
                        }
                        // The return summary is written only when returning segments exist, and it
                        // follows the per-segment rows.
                        if (dtReturnFlight.Rows.Count > 0)
                        {
                            xmlwriter1.WriteStartElement("ReturnAirlineName");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[0]["Carrier"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("ReturnAirlineCode");
                            xmlwriter1.WriteString(commonFunction.GetAirlineCode(dtReturnFlight_Segment.Rows[0]["Carrier"].ToString()));
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("ReturnStopCount");
                            xmlwriter1.WriteString((dtReturnFlight_Segment.Rows.Count - 1).ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("ReturnDepCityCode");
                            xmlwriter1.WriteString(dtReturnFlight_Segment.Rows[0]["Origin"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("ReturnArrCityCode");
                            xmlwriter1.WriteString(dtReturnFlight_Segment.Rows[dtReturnFlight_Segment.Rows.Count - 1]["Destination"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ReturnDepDate");
                            // Here the dates are the raw timestamps from the first and last return
                            // segment rows, not formatted text.
                            xmlwriter1.WriteString(dtReturnFlight.Rows[0]["DepartureTime"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("ReturnArrDate");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[dtReturnFlight.Rows.Count - 1]["ArrivalTime"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("ReturnBookingCode");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[0]["BookingCode"].ToString());
                            xmlwriter1.WriteEndElement();

                            if (retTravelTime > 0)
                            {
                                double total_minutes2 = (retTravelTime) / 60.0;
                                hh2 = decimal.Parse(Math.Truncate(total_minutes2).ToString());
                                mm2 = retTravelTime % 60;

                                xmlwriter1.WriteStartElement("ReturnDuration");
                                xmlwriter1.WriteString(hh2.ToString() + "h " + mm2.ToString() + "m");
                                xmlwriter1.WriteEndElement();
                            }
                            else
                            {
                                xmlwriter1.WriteStartElement("ReturnDuration");
                                xmlwriter1.WriteString("0h 0m");
                                xmlwriter1.WriteEndElement();
                            }
                        }

                        // MiscDetails holds raw values for each segment: key, group, times,
                        // distance and availability data. After both segment lists it also takes
                        // the fare rule key, fare reference, fare type and fare basis from the
                        // first fare rule row before it is closed.
                        xmlwriter1.WriteComment("Misc Details");
                        xmlwriter1.WriteStartElement("MiscDetails");
                        for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                        {
                            xmlwriter1.WriteStartElement("DepartMiscDetails");
                            xmlwriter1.WriteAttributeString("Id", i.ToString());

                            xmlwriter1.WriteStartElement("Key");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Key"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("Group");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Group"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("DepartureTime");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["DepartureTime"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ArrivalTime");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["ArrivalTime"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("FlightTime");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["FlightTime"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("Distance");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Distance"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ETicketability");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["ETicketability"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("Equipment");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Equipment"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ChangeOfPlane");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["ChangeOfPlane"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ParticipantLevel");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["ParticipantLevel"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("OptionalServicesIndicator");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["OptionalServicesIndicator"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("AvailabilitySource");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["AvailabilitySource"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("BookingCounts");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["BookingCounts"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("BookingCode");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["BookingCode"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("Origin");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Origin"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("Destination");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Destination"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("Carrier");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["Carrier"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("FlightNumber");
                            xmlwriter1.WriteString(dtDepartFlight.Rows[i]["FlightNumber"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteEndElement();

                        }

                        for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                        {
                            xmlwriter1.WriteStartElement("ReturnMiscDetails");
                            xmlwriter1.WriteAttributeString("Id", i.ToString());

                            xmlwriter1.WriteStartElement("Key");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Key"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("Group");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Group"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("DepartureTime");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["DepartureTime"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ArrivalTime");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["ArrivalTime"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("FlightTime");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["FlightTime"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("Distance");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Distance"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ETicketability");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["ETicketability"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("Equipment");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Equipment"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ChangeOfPlane");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["ChangeOfPlane"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("ParticipantLevel");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["ParticipantLevel"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("OptionalServicesIndicator");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["OptionalServicesIndicator"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("AvailabilitySource");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["AvailabilitySource"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("BookingCounts");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["BookingCounts"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteStartElement("BookingCode");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["BookingCode"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("Origin");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Origin"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("Destination");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Destination"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("Carrier");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["Carrier"].ToString());
                            xmlwriter1.WriteEndElement();
                            xmlwriter1.WriteStartElement("FlightNumber");
                            xmlwriter1.WriteString(dtReturnFlight.Rows[i]["FlightNumber"].ToString());
                            xmlwriter1.WriteEndElement();

                            xmlwriter1.WriteEndElement();

                        }

                        xmlwriter1.WriteStartElement("FareRuleKey");
                        xmlwriter1.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                        xmlwriter1.WriteEndElement();
                        xmlwriter1.WriteStartElement("FareInfoRef");
                        xmlwriter1.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                        xmlwriter1.WriteEndElement();
                        xmlwriter1.WriteStartElement("FareType");
                        xmlwriter1.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                        xmlwriter1.WriteEndElement();
                        xmlwriter1.WriteStartElement("FareBasis");
                        xmlwriter1.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareBasis"].ToString());
                        xmlwriter1.WriteEndElement();
                        // Closes MiscDetails. BrandName and UpSellBrandName follow, empty, still
                        // inside ItineraryDetails.
                        xmlwriter1.WriteEndElement();

                        xmlwriter1.WriteStartElement("BrandName");
                        xmlwriter1.WriteEndElement();

                        xmlwriter1.WriteStartElement("UpSellBrandName");
                        xmlwriter1.WriteEndElement();
                        // Closes this solution's ItineraryDetails.
                        xmlwriter1.WriteEndElement();


                        // Only totals above 80 go into the feed string, though the entry is
                        // already in the master file either way. On the offline branch
                        // momondoTotAmt holds the offline total.
                        if (Convert.ToDecimal(momondoTotAmt) > 80)
                        {
                            var marketingMediaXmlfunc = marketingMediaMasterXmlGet;
                            createMomondoMasterXml(momondoDepSegmentStr, momondoRetSegmentStr, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMediaXmlfunc, arrivalCode);
                        }
                    }
                }
                // Closes MasterDetails and the document, so the file holds only the visible
                // solutions.
                xmlwriter1.WriteEndElement();
                xmlwriter1.WriteEndDocument();
                xmlwriter1.Close();

                // The returned value is the accumulated feed string, not the file content.
                momondoFinalMaster = momondoMasterXmlStr;
            }
            // Abandons the session after a successful parse. In ASP.NET an abandoned session's
            // values remain readable until the current request ends.
            HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception momondoFlightException)
        {
            // Logs the user-hit text together with the stack trace, closes the writer so the file
            // is released, and returns false with an empty feed string; GetMaster_tp turns this
            // into the fault text.
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + momondoFlightException.StackTrace);
            if (xmlwriter1 != null)
                xmlwriter1.Close();
            momondoFinalMaster = "";
            return false;
        }
    }

    /// <summary>
    /// Narrows the response tables to one AirPricingSolution: its Journey rows, its AirPricingInfo
    /// rows labelled with a passenger code, and the BookingInfo rows of those pricing infos.
    /// BindSegmentRefDetails then rebuilds the segment tables, and BindFareInfoRule the fare rule
    /// table when the solution is visible. Any exception is logged and leaves the tables partly
    /// rebuilt.
    /// </summary>
    private void BindFlightDetails(string AirPriceSolId)
    {
        try
        {
            // Clone gives an empty table with the same columns, ready for ImportRow.
            dtNewJouney = dtJourney.Clone();


            //filter Journey
            if (!object.Equals(dtJourney, null))
            {
                for (int i = 0; i <= dtJourney.Rows.Count - 1; i++)
                {
                    if (dtJourney.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                        dtNewJouney.ImportRow(dtJourney.Rows[i]);
                }
            }
            dtNewAirPrice = dtAirPriceInfo.Clone();
            // Extra column for the passenger Code found in the PassengerType table.
            dtNewAirPrice.Columns.Add("PassengerType");
            // airPriceCount is the index of the row just imported, since ImportRow appends. It
            // keeps the code lookup on the same row that was just added.
            int airPriceCount = 0;
            if (!object.Equals(dtAirPriceInfo, null))
            {
                for (int i = 0; i < dtAirPriceInfo.Rows.Count; i++)
                {
                    if (dtAirPriceInfo.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                    {
                        dtNewAirPrice.ImportRow(dtAirPriceInfo.Rows[i]);
                        try
                        {
                            // Takes the first PassengerType Code whose AirPricingInfo_Id matches.
                            // With no match First throws, the error is logged, and the row keeps
                            // an empty code that the price loop then ignores.
                            string adtChdInf = (from r in dtPassengerType.AsEnumerable()
                                                where r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString())
                                                select r.Field<string>("Code")).First();
                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = adtChdInf;
                        }
                        catch (Exception ex)
                        {
                            exceptionHandler.WriteApplicationError(ex.StackTrace);
                        }

                        airPriceCount++;
                    }
                }
            }
            // BookingInfo rows for every pricing info of the solution. A BookingInfo row is
            // imported once for each pricing info it matches.
            dtBookingInfoClone = dtBookingInfo.Clone();
            for (int i = 0; i < dtNewAirPrice.Rows.Count; i++)
            {
                for (int j = 0; j < dtBookingInfo.Rows.Count; j++)
                {
                    if (dtNewAirPrice.Rows[i]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[j]["AirPricingInfo_Id"].ToString())
                        dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[j]);
                }
            }
            BindSegmentRefDetails();

            // Runs after BindSegmentRefDetails, which resets isFareVisible for this solution and
            // may set it to false.
            if (isFareVisible)
                BindFareInfoRule(); // to get the fare rule key
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }

    /// <summary>
    /// Builds the solution's departing and returning segment tables and decides whether the
    /// solution may be shown. Journeys lead to AirSegmentRef rows by Journey_Id, and those lead to
    /// AirSegment rows by Key. Segments are split by Group, get booking codes, and pass the
    /// same-airline, carrier-pair and codeshare checks. For a visible solution, FlightDetails rows
    /// and terminals are attached.
    /// </summary>
    private void BindSegmentRefDetails()
    {
        try
        {
            // Every solution starts visible; only the checks in this call can hide it.
            isFareVisible = true;
            // A segment reference is imported once per journey it belongs to.
            dtNewAirSegmentRef = dtAirSegmentRef.Clone();
            for (int i = 0; i <= dtNewJouney.Rows.Count - 1; i++)
            {
                for (int j = 0; j <= dtAirSegmentRef.Rows.Count - 1; j++)
                {
                    if (dtAirSegmentRef.Rows[j]["Journey_Id"].ToString() == dtNewJouney.Rows[i]["Journey_Id"].ToString())
                        dtNewAirSegmentRef.ImportRow(dtAirSegmentRef.Rows[j]);
                }
            }

            //filter AirSegment
            dtNewAirSeg = dtAirSegment.Clone();


            for (int i = 0; i <= dtNewAirSegmentRef.Rows.Count - 1; i++)
            {
                for (int j = 0; j <= dtAirSegment.Rows.Count - 1; j++)
                {
                    if (dtAirSegment.Rows[j]["Key"].ToString() == dtNewAirSegmentRef.Rows[i]["Key"].ToString())
                        dtNewAirSeg.ImportRow(dtAirSegment.Rows[j]);
                }
            }
            // Empty tables with the segment columns, filled by the loop below.
            dtDepartFlight = dtNewAirSeg.Clone();
            dtReturnFlight = dtNewAirSeg.Clone();

            string carrierFilter = "";
            long countSeg = 0;

            // i never advances. Each pass moves row 0 into the depart or return table and removes
            // it, so the loop ends when the table is empty. countSeg counts passes, so countSeg 0
            // marks the first segment.
            for (int i = 0; i < dtNewAirSeg.Rows.Count; )
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
                    try
                    {
                        // With isSameJourneyAirline set to "1", the first segment's carrier is
                        // recorded, and any later segment with a different carrier hides the
                        // solution. Errors here are ignored.
                        if (System.Configuration.ConfigurationManager.AppSettings["isSameJourneyAirline"] != null)
                        {
                            if (System.Configuration.ConfigurationManager.AppSettings["isSameJourneyAirline"].ToString() == "1")
                            {
                                if (countSeg == 0) carrierFilter = dtNewAirSeg.Rows[0]["Carrier"].ToString();
                                if (carrierFilter != dtNewAirSeg.Rows[i]["Carrier"].ToString()) isFareVisible = false;
                            }
                        }
                    }
                    catch { }
                    // Group "0" is the outbound leg; any other group value goes to the return
                    // table.
                    if (dtNewAirSeg.Rows[i]["Group"].ToString() == "0")
                    {
                        dtDepartFlight.ImportRow(dtNewAirSeg.Rows[i]);

                        dtNewAirSeg.Rows.RemoveAt(i);
                        dtNewAirSeg.AcceptChanges();
                    }
                    else
                    {
                        dtReturnFlight.ImportRow(dtNewAirSeg.Rows[i]);

                        dtNewAirSeg.Rows.RemoveAt(i);
                        dtNewAirSeg.AcceptChanges();
                    }
                }
                countSeg++;
            }
            // DepartureTime is text after ReadXml, so the sort is by string. Timestamps in one
            // format and offset therefore sort in time order.
            DataView dv = dtDepartFlight.DefaultView;
            dv.Sort = "DepartureTime asc";
            dtDepartFlight = dv.ToTable();

            DataView dv2 = dtReturnFlight.DefaultView;
            dv2.Sort = "DepartureTime asc";
            dtReturnFlight = dv2.ToTable();

            // filter seat when seats are restricted
            try
            {
                // Carrier-pair check, for round trips only. A stored pair whose departAirlineCode
                // contains the first outbound carrier and whose returnAirlineCode contains the
                // first return carrier hides the solution. Contains is a substring test, so a
                // stored "AA,BB" matches "BB". CopyToDataTable throws on an empty sequence, and
                // the empty catch treats that as no restriction.
                if (dtReturnFlight.Rows.Count > 0)
                {
                    DataTable dtSeatValidation = dtInOutAirlineMaster.AsEnumerable().Where(x => x.Field<string>("departAirlineCode").Contains(dtDepartFlight.Rows[0]["Carrier"].ToString())).CopyToDataTable();

                    if (dtSeatValidation != null && dtSeatValidation.Rows.Count > 0)
                    {
                        DataRow drSeatValidation = dtSeatValidation.AsEnumerable().Where(x => x.Field<string>("returnAirlineCode").Contains(dtReturnFlight.Rows[0]["Carrier"].ToString())).FirstOrDefault();

                        if (drSeatValidation != null)
                        {
                            isFareVisible = false;
                        }
                    }
                }
            }
            catch (Exception) { }
            // Added after sorting because the sort produced new tables. BookingCode is filled
            // below; BookingCounts is not filled here.
            dtDepartFlight.Columns.Add("BookingCounts");
            dtReturnFlight.Columns.Add("BookingCounts");
            dtDepartFlight.Columns.Add("BookingCode");
            dtReturnFlight.Columns.Add("BookingCode");

            // For each outbound segment while the solution is visible, the booking code comes from
            // the BookingInfo row whose SegmentRef equals the segment Key. When several rows
            // match, the last one wins.
            for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
            {
                if (isFareVisible)
                {
                    for (int j = 0; j < dtBookingInfoClone.Rows.Count; j++)
                    {
                        if (dtDepartFlight.Rows[i]["Key"].ToString() == dtBookingInfoClone.Rows[j]["SegmentRef"].ToString())
                        {
                            dtDepartFlight.Rows[i]["BookingCode"] = dtBookingInfoClone.Rows[j]["BookingCode"].ToString();
                            dtDepartFlight.AcceptChanges();
                        }
                    }


                    // With CodeShareDisabled set to "1", a segment hides the solution when its
                    // carrier has a rule listing the CodeshareInfo OperatingCarrier, that info row
                    // belongs to this segment, and the operating carrier differs. Both breaks
                    // leave only the rule loop, so the first rule that lists the operating carrier
                    // ends the rule search for that info row.
                    if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1")
                    {
                        if (dtBookingCodeInfo != null && dtBookingCodeInfo.Rows.Count > 0)
                        {
                            for (int j = 0; j <= dtBookingCodeInfo.Rows.Count - 1; j++)
                            {
                                if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                {
                                    for (int k = 0; k < dtAirlineCodeShare.Rows.Count; k++)
                                    {
                                        if (dtAirlineCodeShare.Rows[k]["airlineCode"].ToString().Equals(dtDepartFlight.Rows[i]["Carrier"].ToString()))
                                        {
                                            if (dtAirlineCodeShare.Rows[k]["airlineCode_codeShare"].ToString().Contains(dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString()))
                                            {
                                                if (dtBookingCodeInfo.Rows[j]["AirSegment_Id"].ToString() == dtDepartFlight.Rows[i]["AirSegment_Id"].ToString())
                                                {
                                                    if (dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString() != dtDepartFlight.Rows[i]["Carrier"].ToString())
                                                    {
                                                        isFareVisible = false;
                                                        break;
                                                    }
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
            }
            // Return segments get the same booking-code and codeshare handling, skipped entirely
            // once the outbound checks have hidden the solution.
            if (isFareVisible)
            {

                // Return filter Seat
                for (int i = 0; i < dtReturnFlight.Rows.Count; i++)
                {
                    // Within this loop only the booking-code copy depends on isFareVisible; the
                    // codeshare check runs for every return segment.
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

                    if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1")
                    {
                        if (dtBookingCodeInfo != null && dtBookingCodeInfo.Rows.Count > 0)
                        {
                            for (int j = 0; j <= dtBookingCodeInfo.Rows.Count - 1; j++)
                            {
                                if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                {
                                    for (int k = 0; k < dtAirlineCodeShare.Rows.Count; k++)
                                    {
                                        if (dtAirlineCodeShare.Rows[k]["airlineCode"].ToString().Equals(dtReturnFlight.Rows[i]["Carrier"].ToString()))
                                        {
                                            if (dtAirlineCodeShare.Rows[k]["airlineCode_codeShare"].ToString().Contains(dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString()))
                                            {
                                                if (dtBookingCodeInfo.Rows[j]["AirSegment_Id"].ToString() == dtReturnFlight.Rows[i]["AirSegment_Id"].ToString())
                                                {
                                                    if (dtBookingCodeInfo.Rows[j]["OperatingCarrier"].ToString() != dtReturnFlight.Rows[i]["Carrier"].ToString())
                                                    {
                                                        isFareVisible = false;
                                                        break;
                                                    }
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


            }

            //Binding Flight details for Optional seat and terminal
            if (isFareVisible)
            {
                // Fresh FlightDetails clones, so both counters below start at the first row of
                // each table.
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

                int departCountSeg = 0;
                int returnCountSeg = 0;
                // Joins each segment to FlightDetailsRef by AirSegment_Id and then to
                // FlightDetails by Key. departCountSeg indexes the row just appended, which is
                // stamped with the segment's flight number and carrier. Its terminals, when
                // present, are copied back to the segment row.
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
                                    dtDepartFlight_Segment.Rows[departCountSeg]["FlightNumber"] = dtDepartFlight.Rows[i]["FlightNumber"].ToString();
                                    dtDepartFlight_Segment.Rows[departCountSeg]["Carrier"] = dtDepartFlight.Rows[i]["Carrier"].ToString();

                                    if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                    {
                                        dtDepartFlight.Rows[i]["OriginTerminal"] = dtDepartFlight_Segment.Rows[departCountSeg]["OriginTerminal"];
                                    }
                                    if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                    {
                                        dtDepartFlight.Rows[i]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[departCountSeg]["DestinationTerminal"];
                                    }
                                    departCountSeg++;
                                }

                            }
                        }
                    }
                }
                // The same join for return segments, with returnCountSeg indexing the appended
                // rows.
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
                                    dtReturnFlight_Segment.Rows[returnCountSeg]["FlightNumber"] = dtReturnFlight.Rows[i]["FlightNumber"].ToString();
                                    dtReturnFlight_Segment.Rows[returnCountSeg]["Carrier"] = dtReturnFlight.Rows[i]["Carrier"].ToString();
                                    if (dtReturnFlight_Segment.Columns.Contains("OriginTerminal"))
                                    {
                                        dtReturnFlight.Rows[i]["OriginTerminal"] = dtReturnFlight_Segment.Rows[returnCountSeg]["OriginTerminal"];
                                    }
                                    if (dtReturnFlight_Segment.Columns.Contains("DestinationTerminal"))
                                    {
                                        dtReturnFlight.Rows[i]["DestinationTerminal"] = dtReturnFlight_Segment.Rows[returnCountSeg]["DestinationTerminal"];
                                    }
                                    returnCountSeg++;
                                }

                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }

    /// <summary>
    /// Builds dtNewFareRuleKeyInfo for the solution. It collects the FareInfoRef rows of the
    /// solution's pricing infos and the FareRuleKey rows that point at those references, then adds
    /// to each a FareType and FareBasis from FareInfo. Errors in the fare type step are ignored;
    /// others are logged.
    /// </summary>
    private void BindFareInfoRule()
    {
        try
        {
            // A reference row is imported once for each pricing info that owns it.
            dtNewFareInfoRef = dtFareInfoRef.Clone();
            for (int i = 0; i < dtNewAirPrice.Rows.Count; i++)
            {
                for (int j = 0; j < dtFareInfoRef.Rows.Count; j++)
                {
                    if (dtFareInfoRef.Rows[j]["AirPricingInfo_Id"].ToString() == dtNewAirPrice.Rows[i]["AirPricingInfo_Id"].ToString())
                        dtNewFareInfoRef.ImportRow(dtFareInfoRef.Rows[j]);
                }
            }
            // A new table with a fixed column set, replaced on every call.
            dtNewFareRuleKeyInfo = new System.Data.DataTable();
            dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareBasis", typeof(string));
            for (int i = 0; i < dtNewFareInfoRef.Rows.Count; i++)
            {
                for (int j = 0; j < dtFareRuleKey.Rows.Count; j++)
                {
                    // Matches FareRuleKey.FareInfoRef against the reference row's key.
                    if (dtFareRuleKey.Rows[j]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                    {
                        dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[j]);
                        dtNewFareRuleKeyInfo.AcceptChanges();
                    }
                }
            }
            // Filter fare type and fare basis
            try
            {
                dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(string));
                // Row i of the rule table is paired with row i of the reference table, which
                // assumes one rule row per reference, in the same order.
                for (int i = 0; i < dtNewFareRuleKeyInfo.Rows.Count; i++)
                {
                    for (int j = 0; j < dtFareInfo.Rows.Count; j++)
                    {
                        if (dtFareInfo.Rows[j]["Key"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                        {
                            if (dtFareInfo.Columns.Contains("PrivateFare"))
                            {
                                // A PrivateFare value of "PrivateFare" gives PrivateFaresOnly. Any
                                // other value, or no such column, gives PublicFaresOnly.
                                if (dtFareInfo.Rows[j]["PrivateFare"].ToString() == "PrivateFare")
                                    dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PrivateFaresOnly";
                                else
                                    dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PublicFaresOnly";
                            }
                            else
                                dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PublicFaresOnly";

                            // The fare basis from the matched FareInfo row fills the leg fareBasis
                            // in the feed and the FareBasis element in MiscDetails.
                            dtNewFareRuleKeyInfo.Rows[i]["FareBasis"] = dtFareInfo.Rows[j]["FareBasis"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }

        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }

    /// <summary>
    /// Appends one &lt;flight&gt; entry to momondoMasterXmlStr with price, currency, cabin code,
    /// card fees, landing URL, marketing airline, and one segment element per leg string. The
    /// return segment is added only when its string is not empty. It reads cabinClassStr,
    /// cabinClassCode, currencyCode, userHitStr and the landing fields, so callers must set these
    /// first.
    /// </summary>
    private void createMomondoMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
    {
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";

        // feeStr is cleared just above because getFeesString appends to it and returns the same
        // field.
        feeStr = getFeesString(momondoTotAmt);
        // The query carries website, user hit, index, cabin word and destination, and is encrypted
        // before being joined to the landing URL base.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;

        // Media "IM" adds the companyLogo setting as an img element at the start of the entry.
        if (marketingMediaXmlfunc.ToString() == "IM")
        {
            momondoMasterXmlStr += "<flight><img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinClassCode + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
        }
        else
        {
            momondoMasterXmlStr += "<flight><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinClassCode + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
        }

        // A one-way entry has a single segment element.
        if (momondoRetSegmentStr != "")
            momondoMasterXmlStr += "<segment>" + momondoRetSegmentStr + "</segment></flight>";
        else
            momondoMasterXmlStr += "</flight>";

    }

    /// <summary>
    /// Builds one fee element per card type from the cardType setting, a comma list of name-percent
    /// pairs. Each fee is the percent of the total rounded to two places, capped at cardMaxCharge:
    /// "Card-2.5" on a total of 400 gives 10.00, and with cardMaxCharge 8 the text 8 is written
    /// instead. It appends to feeStr and returns it.
    /// </summary>
    private string getFeesString(string momondoTotAmt)
    {
        string[] cardTypeArr = System.Configuration.ConfigurationManager.AppSettings["cardType"].ToString().Split(',');
        for (int i = 0; i < cardTypeArr.Length; i++)
        {
            // Each entry needs a "-" followed by a number; the part before the hyphen is the
            // payment name.
            string[] maxSplitArr = cardTypeArr[i].Split('-');
            // Math.Round rounds a midpoint to the even digit by default, so 0.125 becomes 0.12.
            string splitValue = Math.Round(((decimal.Parse(maxSplitArr[1].ToString()) / 100) * decimal.Parse(momondoTotAmt.ToString())), 2).ToString();
            if (decimal.Parse(splitValue) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
                feeStr += "<fee><paymentName>" + maxSplitArr[0].ToString() + "</paymentName><amount>" + splitValue + "</amount></fee>";
            else
                feeStr += "<fee><paymentName>" + maxSplitArr[0].ToString() + "</paymentName><amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";
        }

        return feeStr;
    }

    /// <summary>
    /// Builds feed entries from stored offline fares for the carriers GetMaster_tp left in session,
    /// then writes MasterAirDetails_DB_OFF.xml for every fetched row. The feed string is reset
    /// first, so the result holds only these entries. Any exception yields an empty string.
    /// </summary>
    public string GetAirlineResponse(string DepartCode, string ArrivalCode, string DepartDate, string returndate, string cabinCode, int adtcount, int chdcount, int infcount, string marketingMediaTPMasterXml, string journeyType, string xmlpath, string AccountNo, string userHit = null)
    {
        landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + AccountNo.ToString();
        momondoMasterXmlStr = "";
        userHitStr = userHit;

        currencyCode = System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString();

        System.Data.DataTable dtAirlineDetails = new System.Data.DataTable();
        System.Data.DataTable dtAirlineDetailsOnlineOffline = new System.Data.DataTable();

        // Stored offline itineraries for route, date, cabin, account and journey type. Each row
        // holds up to two outbound legs in d_*_0 and d_*_1 columns and two return legs in a_*_0
        // and a_*_1 columns.
        dtAirlineDetailsOnlineOffline = offlineToOnline.GetDetailsOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, AccountNo, journeyType);
        Hashtable htairline = new Hashtable();

        // The Hashtable stored by GetMaster_tp in permitted mode. When it is missing and rows
        // exist, the loop below throws and the catch returns an empty string.
        htairline = HttpContext.Current.Session["airine"] as Hashtable;

        try
        {
            if (!object.Equals(dtAirlineDetailsOnlineOffline, null))
            {
                if (dtAirlineDetailsOnlineOffline.Rows.Count > 0)
                {
                    // Hashtable enumeration order is not insertion order, so carriers may be
                    // processed in any order.
                    foreach (var key in htairline.Keys)
                    {
                        string itineraryONWARD = "";
                        string itineraryFEEDBACK = "";
                        var dtrowAirlineDetails = from s in dtAirlineDetailsOnlineOffline.AsEnumerable()
                                              where s.Field<string>("Airline Code") == htairline[key].ToString()
                                              select s;

                        // When a carrier has no stored rows, dtAirlineDetails is emptied, so
                        // nothing is emitted under this key.
                        if (dtrowAirlineDetails.Any())
                        {
                            dtAirlineDetails = dtrowAirlineDetails.CopyToDataTable();
                        }
                        else
                        {
                            dtAirlineDetails = dtAirlineDetailsOnlineOffline.Clone();
                        }
                        if (dtAirlineDetails.Rows.Count > 0)
                        {
                            for (int recordCount = 0; recordCount < dtAirlineDetails.Rows.Count; recordCount++)
                            {
                                itineraryONWARD = "";
                                itineraryFEEDBACK = "";

                                // The row's one-letter cabin sets the cabin fields that
                                // createMomondoMasterXml reads. Any other letter leaves the values
                                // from the previous row.
                                cabinCode = dtAirlineDetails.Rows[recordCount]["Cabin Class Code"].ToString();
                                if (cabinCode == "J")
                                {
                                    cabinClassStr = "Business";
                                    cabinClassCode = "BIZ";
                                }
                                else if (cabinCode == "Y")
                                {
                                    cabinClassStr = "Economy";
                                    cabinClassCode = "ECO";
                                }
                                else if (cabinCode == "F")
                                {
                                    cabinClassStr = "First";
                                    cabinClassCode = "FST";
                                }

                                else if (cabinCode == "P")
                                {
                                    cabinClassStr = "PremiumEconomy";
                                    cabinClassCode = "FLX";
                                }

                                //onward itinerary
                                DateTime tpDepartDate = Convert.ToDateTime(DepartDate);

                                // Day offsets move dates forward. With d_dayCount_0 = 0 and
                                // d_dayCount_1 = 1, leg 0 departs and arrives on the search date,
                                // and leg 1 departs that day and arrives the next. An empty offset
                                // counts as 0.
                                int dCount = 0;
                                if (dtAirlineDetails.Rows[recordCount]["d_dayCount_0"].ToString() != "")
                                    dCount = int.Parse(dtAirlineDetails.Rows[recordCount]["d_dayCount_0"].ToString());

                                DateTime departDate = tpDepartDate.AddDays(dCount);
                                DateTime bookingDate = departDate.AddDays(2);

                                itineraryONWARD += "<leg><operatingAirline>" + dtAirlineDetails.Rows[recordCount]["d_airline_0"].ToString() + "</operatingAirline><flightNumber>" + dtAirlineDetails.Rows[recordCount]["d_flightNumber_0"].ToString() + "</flightNumber><origin>" + dtAirlineDetails.Rows[recordCount]["d_origin_0"].ToString() + "</origin><departureDate>" + tpDepartDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtAirlineDetails.Rows[recordCount]["d_departTime_0"].ToString().Trim() + "</departureTime><destination>" + dtAirlineDetails.Rows[recordCount]["d_destination_0"].ToString() + "</destination><arrivalDate>" + departDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtAirlineDetails.Rows[recordCount]["d_arrivalTime_0"].ToString() + "</arrivalTime><equipment>" + dtAirlineDetails.Rows[recordCount]["d_equipment_0"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";


                                // A missing value comes back as DBNull, which is not null, so the
                                // empty-text check is what decides whether a second leg is added.
                                if (!object.Equals(dtAirlineDetails.Rows[recordCount]["d_airline_1"], null))
                                {
                                    if (dtAirlineDetails.Rows[recordCount]["d_airline_1"].ToString() != "")
                                    {
                                        int dCount1 = 0;
                                        if (dtAirlineDetails.Rows[recordCount]["d_dayCount_1"].ToString() != "")
                                            dCount1 = int.Parse(dtAirlineDetails.Rows[recordCount]["d_dayCount_1"].ToString());

                                        DateTime tpDepartDate1 = departDate;
                                        DateTime departDate1 = tpDepartDate1.AddDays(dCount1);
                                        bookingDate = departDate1.AddDays(2);

                                        itineraryONWARD += "<leg><operatingAirline>" + dtAirlineDetails.Rows[recordCount]["d_airline_1"].ToString() + "</operatingAirline><flightNumber>" + dtAirlineDetails.Rows[recordCount]["d_flightNumber_1"].ToString() + "</flightNumber><origin>" + dtAirlineDetails.Rows[recordCount]["d_origin_1"].ToString() + "</origin><departureDate>" + tpDepartDate1.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtAirlineDetails.Rows[recordCount]["d_departTime_1"].ToString().Trim() + "</departureTime><destination>" + dtAirlineDetails.Rows[recordCount]["d_destination_1"].ToString() + "</destination><arrivalDate>" + departDate1.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtAirlineDetails.Rows[recordCount]["d_arrivalTime_1"].ToString() + "</arrivalTime><equipment>" + dtAirlineDetails.Rows[recordCount]["d_equipment_1"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";

                                    }
                                }

                                // for return itinerary
                                if (journeyType == "R")
                                {
                                    // Return legs start from returndate and use a_dayCount_0 and
                                    // a_dayCount_1 in the same way.
                                    int aCount0 = 0;
                                    DateTime tpArrDate = Convert.ToDateTime(returndate);
                                    if (dtAirlineDetails.Rows[recordCount]["a_dayCount_0"].ToString() != "")
                                        aCount0 = int.Parse(dtAirlineDetails.Rows[recordCount]["a_dayCount_0"].ToString());

                                    DateTime arrDate0 = tpArrDate.AddDays(aCount0);

                                    itineraryFEEDBACK += "<leg><operatingAirline>" + dtAirlineDetails.Rows[recordCount]["a_airline_0"].ToString() + "</operatingAirline><flightNumber>" + dtAirlineDetails.Rows[recordCount]["a_flightNumber_0"].ToString() + "</flightNumber><origin>" + dtAirlineDetails.Rows[recordCount]["a_origin_0"].ToString() + "</origin><departureDate>" + tpArrDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtAirlineDetails.Rows[recordCount]["a_departTime_0"].ToString().Trim() + "</departureTime><destination>" + dtAirlineDetails.Rows[recordCount]["a_destination_0"].ToString() + "</destination><arrivalDate>" + arrDate0.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtAirlineDetails.Rows[recordCount]["a_arrivalTime_0"].ToString().Trim() + "</arrivalTime><equipment>" + dtAirlineDetails.Rows[recordCount]["a_equipment_0"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";

                                    if (!object.Equals(dtAirlineDetails.Rows[recordCount]["a_airline_1"], null))
                                    {
                                        if (dtAirlineDetails.Rows[recordCount]["a_airline_1"].ToString() != "")
                                        {
                                            int aCount = 0;
                                            DateTime arrDt = arrDate0;
                                            if (dtAirlineDetails.Rows[recordCount]["a_dayCount_1"].ToString() != "")
                                                aCount = int.Parse(dtAirlineDetails.Rows[recordCount]["a_dayCount_1"].ToString());

                                            DateTime arrDate1 = arrDt.AddDays(aCount);
                                            itineraryFEEDBACK += "<leg><operatingAirline>" + dtAirlineDetails.Rows[recordCount]["a_airline_1"].ToString() + "</operatingAirline><flightNumber>" + dtAirlineDetails.Rows[recordCount]["a_flightNumber_1"].ToString() + "</flightNumber><origin>" + dtAirlineDetails.Rows[recordCount]["a_origin_1"].ToString() + "</origin><departureDate>" + arrDt.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtAirlineDetails.Rows[recordCount]["a_departTime_1"].ToString().Trim() + "</departureTime><destination>" + dtAirlineDetails.Rows[recordCount]["a_destination_1"].ToString() + "</destination><arrivalDate>" + arrDate1.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtAirlineDetails.Rows[recordCount]["a_arrivalTime_1"].ToString().Trim() + "</arrivalTime><equipment>" + dtAirlineDetails.Rows[recordCount]["a_equipment_1"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin></leg>";

                                        }
                                    }
                                }
                                // cabinCode here is the parameter and is cleared after use. The
                                // count fields are set from the arguments for the totals below.
                                cabinCode = "";
                                adtCount = adtcount;
                                chdCount = chdcount;
                                infCount = infcount;
                                // Stored fares are per passenger and must convert to decimal; a
                                // bad value throws into the outer catch.
                                adtOfflineFare = Convert.ToDecimal(dtAirlineDetails.Rows[recordCount]["Fare"].ToString());
                                chdOfflineFare = Convert.ToDecimal(dtAirlineDetails.Rows[recordCount]["ChdFare"].ToString());
                                infOfflineFare = Convert.ToDecimal(dtAirlineDetails.Rows[recordCount]["InfFare"].ToString());
                                string airlineCode = dtAirlineDetails.Rows[recordCount]["Airline Code"].ToString();
                                string departureDate = Convert.ToDateTime(DepartDate).ToString("dd/MM/yyyy");
                                countryStr = markup_function.getCountryName(arrivalCode);
                                if (countryStr != "")
                                {
                                    countryStr = countryStr.Split('-')[1].ToString();
                                }
                                else
                                    countryStr = "0";
                                // Markups are zeroed, so the entry total is offline fares times
                                // counts: Fare 200 for 2 adults plus ChdFare 150 for 1 child gives
                                // 550.
                                adtMarkup = 0; chdMarkup = 0; infMarkup = 0;
                                string offerCount = dtAirlineDetails.Rows[recordCount]["Offer ID"].ToString();
                                decimal totalFare = adtMarkup + adtOfflineFare * adtCount;
                                if (chdCount > 0)
                                {
                                    totalFare = totalFare + chdMarkup + chdOfflineFare * chdCount;
                                }
                                if (infCount > 0)
                                {
                                    totalFare = totalFare + infMarkup + infOfflineFare * infCount;
                                }

                                // int.Parse normalises the offer number, so "007" gives index
                                // na_7. A non-numeric Offer ID throws and ends the run through the
                                // catch.
                                indexIdStr = "na_" + int.Parse(offerCount).ToString();
                                createMomondoMasterXml(itineraryONWARD, itineraryFEEDBACK, totalFare.ToString(), airlineCode, indexIdStr, marketingMediaTPMasterXml, ArrivalCode);
                            }
                        }
                    }
                }
            }

            momondoFinalMaster = momondoMasterXmlStr;
            // The file is written from the full fetched table, including carriers absent from the
            // session list.
            if (dtAirlineDetailsOnlineOffline.Rows.Count > 0)
                getMasterOffline_ItineraryXML(dtAirlineDetailsOnlineOffline, DepartDate, returndate, adtcount.ToString(), chdcount.ToString(), infCount.ToString(), xmlpath);
        }
        catch (Exception er)
        {
            momondoFinalMaster = "";
        }

        return momondoFinalMaster;
    }

    /// <summary>
    /// Writes MasterAirDetails_DB_OFF.xml with one ItineraryDetails per stored offline row. It uses
    /// the element layout of the live master file, with taxes and fees at 0.00, empty terminals and
    /// travel times, and airline codes in the name elements. Leg dates come from the search dates
    /// plus day offsets, formatted "ddd,dd MMM yyyy" with no space after the comma.
    /// </summary>
    private void getMasterOffline_ItineraryXML(DataTable dtofflineDBfare_Itinerary, string DepartDate, string returndate, string Adt, string Chd, string Inf, string xmlpathStr)
    {
        DateTime departDate, bookingDate, arrDt, arrDate0;
        departDate = default(DateTime);
        // Overwrites the file in xmlpathStr on each call. There is no try block here, so an
        // exception propagates to GetAirlineResponse's catch.
        XmlTextWriter xmlwriter = new XmlTextWriter(xmlpathStr + "/MasterAirDetails_DB_OFF.xml", null);
        xmlwriter.Formatting = Formatting.Indented;
        xmlwriter.WriteStartDocument();
        xmlwriter.WriteStartElement("MasterAirDetails");
        for (int i = 0; i < dtofflineDBfare_Itinerary.Rows.Count; i++)
        {
            decimal momondoTotAmt;
            momondoTotAmt = 0;
            // Base fare elements hold totals per passenger type: Fare 200 with Adt "2" writes 400
            // as AdtBaseFare. TotAmount is the sum of the totals written.
            decimal totalFare = decimal.Parse(dtofflineDBfare_Itinerary.Rows[i]["Fare"].ToString()) * int.Parse(Adt);
            xmlwriter.WriteStartElement("ItineraryDetails");
            // The index is na_ followed by the stored Offer ID text.
            xmlwriter.WriteAttributeString("index", "na_" + dtofflineDBfare_Itinerary.Rows[i]["Offer ID"].ToString());


            xmlwriter.WriteStartElement("AdtCount");
            xmlwriter.WriteString(Adt);
            xmlwriter.WriteEndElement();

            xmlwriter.WriteStartElement("AdtBaseFare");
            xmlwriter.WriteString(totalFare.ToString());
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("AdtTaxFees");
            xmlwriter.WriteString("0.00");
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("AdtMiscFees");
            xmlwriter.WriteString("0.00");
            xmlwriter.WriteEndElement();



            momondoTotAmt = totalFare;
            if (Chd != "0")
            {
                decimal chdTotalFare = decimal.Parse(dtofflineDBfare_Itinerary.Rows[i]["ChdFare"].ToString()) * int.Parse(Chd);

                xmlwriter.WriteStartElement("ChdCount");
                xmlwriter.WriteString(Chd);
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("ChdBaseFare");
                xmlwriter.WriteString(chdTotalFare.ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("ChdTaxFees");
                xmlwriter.WriteString("0.00");
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("ChdMiscFees");
                xmlwriter.WriteString("0.00");
                xmlwriter.WriteEndElement();

                momondoTotAmt += chdTotalFare;
            }
            else
            {
                xmlwriter.WriteStartElement("ChdCount");
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("ChdBaseFare");
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("ChdTaxFees");
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("ChdMiscFees");
                xmlwriter.WriteEndElement();
            }


            if (Inf != "0")
            {
                decimal infTotalFare = decimal.Parse(dtofflineDBfare_Itinerary.Rows[i]["InfFare"].ToString()) * int.Parse(Inf);

                xmlwriter.WriteStartElement("InfCount");
                xmlwriter.WriteString(Inf);
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("InfBaseFare");
                xmlwriter.WriteString(infTotalFare.ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("InfTaxFees");
                xmlwriter.WriteString("0.00");
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("InfMiscFees");
                xmlwriter.WriteString("0.00");
                xmlwriter.WriteEndElement();

                momondoTotAmt += infTotalFare;
            }
            else
            {
                xmlwriter.WriteStartElement("InfCount");
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("InfBaseFare");
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("InfTaxFees");
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("InfMiscFees");
                xmlwriter.WriteEndElement();
            }

            xmlwriter.WriteStartElement("TotAmount");
            xmlwriter.WriteString(momondoTotAmt.ToString());
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("AirlineCode");
            xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["Airline Code"].ToString().Trim());
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("AirlineName");
            xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["Airline Code"].ToString().Trim());
            xmlwriter.WriteEndElement();

            // The stop count is "1" when a second leg exists and "0" otherwise, so at most one
            // stop is represented per direction.
            string dDepartDtStop = "", aDepartDtStop = "";

            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString()))
                dDepartDtStop = "1";
            else
                dDepartDtStop = "0";

            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString()))
                aDepartDtStop = "1";
            else
                aDepartDtStop = "0";

            xmlwriter.WriteStartElement("DepartStopCount");
            xmlwriter.WriteString(dDepartDtStop);
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("DepartAirlineCode");
            xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim());
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("DepartAirlineName");
            xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim());
            xmlwriter.WriteEndElement();
            //departing flight
            xmlwriter.WriteStartElement("DepartDepDate");
            // The summary date is the search date itself, before any day offset.
            xmlwriter.WriteString(String.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(DepartDate)));
            xmlwriter.WriteEndElement();

            xmlwriter.WriteStartElement("ReturnStopCount");
            xmlwriter.WriteString(aDepartDtStop);
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("ReturnAirlineCode");
            xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim());
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("ReturnAirlineName");
            xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim());
            xmlwriter.WriteEndElement();

            DateTime departingDate;
            departingDate = default(DateTime);
            DateTime arrivingDate;
            arrivingDate = default(DateTime);

            int _departingDayCount = 0;
            // Leg 0 departs on DepartDate and arrives after d_dayCount_0 days. Leg 1 departs on
            // that arrival date and arrives after d_dayCount_1 more days.
            departingDate = Convert.ToDateTime(DepartDate);
            if (dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_0"].ToString() != "")
                _departingDayCount = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_0"].ToString());

            arrivingDate = departingDate.AddDays(_departingDayCount);
            bookingDate = arrivingDate.AddDays(2);

            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString()))
            {
                xmlwriter.WriteStartElement("DepartPaxRow");
                xmlwriter.WriteAttributeString("Id", "0");
                xmlwriter.WriteStartElement("DepartAirlineCode");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim());
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("DepartAirlineName");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_0"].ToString().Trim());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartDepCityName");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_0"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartDepCityCode");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_0"].ToString());
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("DepartDepTime");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_departTime_0"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartDepDate");
                xmlwriter.WriteString(String.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(departingDate)));
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("DepartDepFlightno");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_flightNumber_0"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartArrCityName");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_0"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartArrCityCode");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_0"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartArrTime");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_arrivalTime_0"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartArrDate");
                xmlwriter.WriteString(String.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(arrivingDate)));
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("OriginTerminal");
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("DestinationTerminal");
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("TravelTime");
                xmlwriter.WriteEndElement();

                xmlwriter.WriteEndElement();
            }

            if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString()))
            {
                int _arrivingDayCount = 0;
                arrDt = Convert.ToDateTime(arrivingDate);
                if (dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_1"].ToString() != "")
                    _arrivingDayCount = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["d_dayCount_1"].ToString());

                arrDate0 = arrDt.AddDays(_arrivingDayCount);
                bookingDate = arrDate0.AddDays(2);
                xmlwriter.WriteStartElement("DepartPaxRow");
                xmlwriter.WriteAttributeString("Id", "1");
                xmlwriter.WriteStartElement("DepartAirlineCode");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString().Trim());
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("DepartAirlineName");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_airline_1"].ToString().Trim());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartDepCityName");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_1"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartDepCityCode");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_origin_1"].ToString());
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("DepartDepTime");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_departTime_1"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartDepDate");
                xmlwriter.WriteString(String.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(arrDt)));
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("DepartDepFlightno");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_flightNumber_1"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartArrCityName");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_1"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartArrCityCode");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_destination_1"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartArrTime");
                xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["d_arrivalTime_1"].ToString());
                xmlwriter.WriteEndElement();
                xmlwriter.WriteStartElement("DepartArrDate");
                xmlwriter.WriteString(String.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(arrDate0)));
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("OriginTerminal");
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("DestinationTerminal");
                xmlwriter.WriteEndElement();

                xmlwriter.WriteStartElement("TravelTime");
                xmlwriter.WriteEndElement();

                xmlwriter.WriteEndElement();
            }


            xmlwriter.WriteStartElement("DepStopDurationColor");
            xmlwriter.WriteString("1");
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("DepartDuration");
            xmlwriter.WriteEndElement();

            // Return legs are written only for rows whose jType is "R", starting from returndate.
            if (dtofflineDBfare_Itinerary.Rows[i]["jType"].ToString().Equals("R"))
            {
                int _arrDayCount0 = 0;
                departDate = Convert.ToDateTime(returndate);
                if (dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_0"].ToString() != "")
                    _arrDayCount0 = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_0"].ToString());

                arrivingDate = departDate.AddDays(_arrDayCount0);

                if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString()))
                {
                    xmlwriter.WriteStartElement("ReturnPaxRow");
                    xmlwriter.WriteAttributeString("Id", "0");
                    xmlwriter.WriteStartElement("ReturnAirlineCode");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim());
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("ReturnAirlineName");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_0"].ToString().Trim());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnDepCityName");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_0"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnDepCityCode");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_0"].ToString());
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("ReturnDepTime");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_departTime_0"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnDepDate");
                    xmlwriter.WriteString(String.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(departDate)));
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("ReturnDepFlightno");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_flightNumber_0"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnArrCityName");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_0"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnArrCityCode");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_0"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnArrTime");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_arrivalTime_0"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnArrDate");
                    xmlwriter.WriteString(String.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(arrivingDate)));
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("OriginTerminal");
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("DestinationTerminal");
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("TravelTime");
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteEndElement();
                }

                if (!string.IsNullOrEmpty(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString()))
                {
                    int _arrDayCount1 = 0;
                    arrDt = arrivingDate;
                    if (dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_1"].ToString() != "")
                        _arrDayCount1 = int.Parse(dtofflineDBfare_Itinerary.Rows[i]["a_dayCount_1"].ToString());

                    DateTime arrDate1 = arrDt.AddDays(_arrDayCount1);

                    xmlwriter.WriteStartElement("ReturnPaxRow");
                    xmlwriter.WriteAttributeString("Id", "1");
                    xmlwriter.WriteStartElement("ReturnAirlineCode");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString().Trim());
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("ReturnAirlineName");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_airline_1"].ToString().Trim());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnDepCityName");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_1"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnDepCityCode");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_origin_1"].ToString());
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("ReturnDepTime");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_departTime_1"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnDepDate");
                    xmlwriter.WriteString(String.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(arrDt)));
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("ReturnDepFlightno");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_flightNumber_1"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnArrCityName");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_1"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnArrCityCode");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_destination_1"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnArrTime");
                    xmlwriter.WriteString(dtofflineDBfare_Itinerary.Rows[i]["a_arrivalTime_1"].ToString());
                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteStartElement("ReturnArrDate");
                    xmlwriter.WriteString(String.Format("{0:ddd,dd MMM yyyy}", Convert.ToDateTime(arrDate1)));
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("OriginTerminal");
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("DestinationTerminal");
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteStartElement("TravelTime");
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteEndElement();
                }
            }
            // The duration and MiscDetails elements are written with empty children so the layout
            // matches the live file.
            xmlwriter.WriteStartElement("ReturnDuration");
            xmlwriter.WriteEndElement();

            xmlwriter.WriteStartElement("MiscDetails");

            xmlwriter.WriteStartElement("SessionID");
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("AirlineIndex");
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("FareType");
            xmlwriter.WriteEndElement();

            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("FareType");
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndElement();

        }

        xmlwriter.WriteEndElement();
        xmlwriter.WriteEndDocument();

        xmlwriter.Close();

    }

    /// <summary>
    /// Looks up a destination type in /xmlfiles/Destination/&lt;first letter&gt;.xml. Code prefix
    /// matches come first, then name substring matches, both compared in upper case. With no match
    /// it falls back to the DestinationStr of the entry whose code starts with NORESULT. The first
    /// result is returned.
    /// </summary>
    public string GetTypeList(string prefixText)
    {
        // The first character picks the file, so an empty prefix throws; GetMaster_tp calls this
        // only for non-empty codes.
        string folderName = prefixText.Substring(0, 1).Trim().ToUpper();
        XElement xmlEle = XElement.Load(System.Web.HttpContext.Current.Server.MapPath("/xmlfiles/Destination/" + folderName + ".xml"));
        var result1 = from x in xmlEle.Elements("Destination").Where(x => x.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper()))
                      select x.Element("type").Value;

        var result2 = from x in xmlEle.Elements("Destination").Where(x => x.Element("DestinationName").Value.ToUpper().Contains(prefixText.ToUpper()))
                      select x.Element("type").Value;

        var typeResult = result1.Concat(result2);
        if (!typeResult.Any())
        {
            prefixText = "NORESULT";
            typeResult = from noRes in xmlEle.Elements("Destination").Where(noRes => noRes.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper()))
                         select noRes.Element("DestinationStr").Value;
        }
        // If the fallback also finds nothing, FirstOrDefault gives null and ToString throws.
        string typeListStr = typeResult.FirstOrDefault().ToString();
        return typeListStr;
    }

}
