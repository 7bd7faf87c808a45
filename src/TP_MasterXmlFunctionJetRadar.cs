/*
 * Runs a flight search and turns its results into a feed of XML fragments. GetMaster_tp either
 * sends a low-fare search request through the Universal API connection or reuses a response file
 * it saved earlier. getMasterAirDetails then reads that response into DataTables, prices each
 * AirPricingSolution with markup or with stored offline fares, writes a MasterAirDetails XML file,
 * and appends one <variant> fragment per itinerary to momondoMasterXmlStr through
 * createJetRadarMasterXml. For each solution, BindFlightDetails, BindSegmentRefDetails and
 * BindFareInfoRule must run first, because they refill the shared instance tables that the writer
 * reads. GetAirlineResponse appends more variants built from stored offline-fare rows for the
 * airlines saved in session. Nearly all working state lives in instance fields, so one instance
 * serves one search at a time and the order of calls matters.
 */
using System; using System.Configuration; using System.Data; using System.Collections.Generic; using System.Linq; using System.Web; using System.Xml; using System.Xml.Linq; using System.Security.Cryptography.X509Certificates; using System.Net; using System.IO; using System.Threading; using System.Collections; using System.Text; using Travelport.UniversalApi.Connection.CSharp;
using zenvoTo;

/// <summary>
/// Summary description for  TP_MasterXmlFunctionJetRadar
/// </summary>
public class TP_MasterXmlFunctionJetRadar
{
    #region Variable declaration
        /// <summary>
        /// GetMaster_tp calls SearchLowFareSearch on this object and then immediately loads the
        /// "..._Rq" request file from xmlPath, so the request that gets sent is whatever that call
        /// left on disk.
        /// </summary>
        private TravelPortCompressResult TravelCompress = new TravelPortCompressResult();
        /// <summary>
        /// The constructor sets the endpoint from the tpUrl setting. SendRequest returns the
        /// response document, and GetMaster_tp treats a null result as a server error that it
        /// retries once.
        /// </summary>
        private Travelport.UniversalApi.Connection.CSharp.Connection tpConnection = new Travelport.UniversalApi.Connection.CSharp.Connection();
        /// <summary>
        /// Holds the spelled-out cabin name ("Business", "Economy", "First" or "PremiumEconomy")
        /// sent to the search. Both GetMaster_tp and GetAirlineResponse set it from a short cabin
        /// code.
        /// </summary>
        private string cabinClassStr = "";
        /// <summary>
        /// getMasterAirDetails replaces this on every run with the saved response read through
        /// ReadXml. ReadXml infers one table per element name and links nested rows through
        /// generated "&lt;Parent&gt;_Id" columns such as AirPricingSolution_Id and
        /// AirPricingInfo_Id, which the Bind methods join on.
        /// </summary>
        private DataSet dataset = new DataSet();
        private DataTable dt = new DataTable();
        /// <summary>
        /// After getMasterAirDetails runs, this holds the solutions with TotalPrice, BasePrice and
        /// Taxes already stripped of their three-character prefix and typed as decimal.
        /// </summary>
        private DataTable dtAirPricingSolution = new DataTable();
        private DataTable dtJourney = new DataTable();
        private DataTable dtFareInfo = new DataTable();
        private DataTable dtAirSegment = new DataTable();
        private DataTable dtFlightDetails = new DataTable();
        private DataTable dtFlightDetailsRef = new DataTable();
        private DataTable dtAirPriceInfo = new DataTable();
        private DataTable dtAirSegmentRef = new DataTable();
        /// <summary>
        /// Holds the Journey rows of the solution being processed. BindFlightDetails rebuilds it
        /// for each solution, and BindSegmentRefDetails reads it.
        /// </summary>
        private DataTable dtNewJouney = new DataTable();
        private DataTable dtNewAirSegmentRef = new DataTable();
        private DataTable dtNewAirSeg = new DataTable();
        /// <summary>
        /// Holds the outbound segments (Group "0") of the current solution, sorted by
        /// DepartureTime, with BookingCode and terminal columns added. The writer needs Rows[0] to
        /// exist.
        /// </summary>
        private DataTable dtDepartFlight = new DataTable();
        /// <summary>
        /// Holds the return segments (any Group other than "0") of the current solution. It is
        /// empty but not null for a one-way result, so the loops over it simply write nothing.
        /// </summary>
        private DataTable dtReturnFlight = new DataTable();    
        private DataTable dtFareInfoRef = new DataTable();
        private DataTable dtFareRuleKey = new DataTable();
        private DataTable dtNewFareInfoRef = new DataTable();
        /// <summary>
        /// Holds the AirPricingInfo rows of the current solution plus a PassengerType column. The
        /// writer reads these rows by position: adult first, then child, then infant.
        /// </summary>
        private DataTable dtNewAirPrice = new DataTable();
        /// <summary>
        /// Holds the fare-rule keys of the current solution, reduced to distinct
        /// FareRuleKey_Text/FareInfoRef/FareType rows. Only Rows[0] feeds the markup call and the
        /// FareRuleKey output.
        /// </summary>
        private DataTable dtNewFareRuleKeyInfo = new DataTable();

        private DataTable dtBookingCodeInfo = new DataTable();
        private DataTable dtConnection = new DataTable();
        private DataTable dtPricingSolutionClone = new DataTable();
        /// <summary>
        /// Holds the BookingInfo rows from the whole response. BindFlightDetails filters them into
        /// dtBookingInfoClone, keeping only those tied to the current solution's pricing infos.
        /// </summary>
        private DataTable dtBookingInfo = new DataTable();
        private DataTable dtBookingInfoClone = new DataTable();
        
        private DataTable dtTaxInfo = new DataTable();        
        private string miscCharges = "0.00";
        /// <summary>
        /// Holds the FlightDetails rows matched to the outbound segments. The markup call's
        /// departure duration is summed from this table, not from dtDepartFlight.
        /// </summary>
        private DataTable dtDepartFlight_Segment = new DataTable();
        private DataTable dtReturnFlight_Segment = new DataTable();
        /// <summary>
        /// Holds the value GetMaster_tp returns: the concatenated variant fragments, a faultError
        /// string, the raw faultstring text, or null.
        /// </summary>
        string flightBookingRes = "";

        private DataSet dsMasterAirDetails = new DataSet();
        private Core.Common.Encrypt encrypt = new Core.Common.Encrypt();
        ExceptionHandler exceptionHandler = new ExceptionHandler();
        #endregion
        #region Class Global Variables
        /// <summary>
        /// Flight-time accumulators in minutes. They are reused for two different sums within one
        /// solution and are reset to zero between the steps that use them.
        /// </summary>
        int depTravelTime = 0;
        int retTravelTime = 0;

        /// <summary>
        /// Per-passenger markups, filled by ref from getTotalMarkupWithMarkupType. Each is
        /// multiplied by the matching passenger count.
        /// </summary>
        decimal adtMarkup = 0;
        decimal chdMarkup = 0;
        decimal infMarkup = 0;
        decimal totalMarkup = 0;        
        /// <summary>
        /// Passenger counts copied from the GetMaster_tp or GetAirlineResponse arguments and used
        /// to multiply per-passenger markups and fares.
        /// </summary>
        int adtCount = 0;
        int chdCount = 0;
        int infCount = 0;
        
        /// <summary>
        /// Set to "_OFF" when GetMaster_tp runs in permitted-carrier mode and left empty otherwise.
        /// It is appended to every response and output file name, so the two modes keep separate
        /// cached files.
        /// </summary>
        string xmlNameSuffix = "";
        /// <summary>
        /// Within getMasterAirDetails, the parameters named jType, xmlPath, Adt, Chd and Inf hide
        /// these fields. That method's string comparisons such as Chd != "0" therefore use the
        /// arguments, not these fields.
        /// </summary>
        string xmlPath, Arr, Depart, depDate, retDate, jType, classCode, cabinClassCode, Adt, Chd, Inf;
        Markup_Function markup_function = new Markup_Function();

        /// <summary>
        /// momondoMasterXmlStr accumulates every &lt;variant&gt; fragment. GetAirlineResponse
        /// resets it to "", but GetMaster_tp does not, so repeated calls on one instance keep
        /// appending.
        /// </summary>
        string momondoTotAmt, momondoAirlineCode, momondoFinalMaster, feeStr, currencyCode, momondoMasterXmlStr, landingUrl, landingUrlStr, landingWebsiteId, encryptUrlStr, userHitStr, departCode, arrivalCode, departDt, websiteId, returnDt, countryStr, cabinCode, DepartType, ReturnType;
        /// <summary>
        /// Read when the object is created. The constructor calls ToString on it, so the tpUrl
        /// setting must exist.
        /// </summary>
        string tpUri = System.Configuration.ConfigurationManager.AppSettings["tpUrl"];
        string gdsProvider = "1P";
        string targetBranch = "YOUR_TARGET_BRANCH";

        /// <summary>
        /// indexIdStr becomes part of the encrypted landing URL. Its prefix tells the row's source:
        /// "tp_" for a priced search result, "db_" for an offline fare chosen over it, and "na_"
        /// for a stored offline offer.
        /// </summary>
        int rowCount;
        string indexIdStr;



        /// <summary>
        /// Supplies the permitted-carrier list, the airline-code list sent to the search, and the
        /// stored offline-fare rows read by GetAirlineResponse.
        /// </summary>
        CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
        /// <summary>
        /// Offline fares per passenger type, filled by ref from ConvertOffline_Online, or from the
        /// Fare, ChdFare and InfFare columns in GetAirlineResponse. isOnlineFare chooses which
        /// pricing branch the writer uses.
        /// </summary>
        decimal adtOfflineFare = 0, chdOfflineFare = 0, infOfflineFare = 0;
        bool isOnlineFare = true;


        /// <summary>
        /// Per-passenger online totals (base plus taxes) for the current solution, passed to the
        /// markup calculation. They are not reset between solutions.
        /// </summary>
        decimal adtTotFare = 0, chdTotFare = 0, infTotFare = 0;
        #endregion
        /// <summary>
        /// Maps each AirPricingInfo_Id to a passenger Code such as ADT, CNN or INF.
        /// BindFlightDetails uses it to label the rows of dtNewAirPrice.
        /// </summary>
        DataTable dtPassengerType = new DataTable();
        /// <summary>
        /// The culture set here stays on the thread after construction. Every later decimal.Parse,
        /// ToString and Convert.ToDateTime in this instance, such as the "dd/MM/yyyy" reading of
        /// dates, follows en-GB rules.
        /// </summary>
        public TP_MasterXmlFunctionJetRadar()
          {
              //Code to force Decimal to show . instead of , 
              System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
              System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-GB");
              System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
              System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
              //End

              tpConnection.Uri = new Uri(tpUri.ToString());
          }   

        #region Get Method to get Master XML file detail

        /// <summary>
        /// Copies the search inputs into fields, maps the cabin code, then either sends a fresh
        /// search or reuses the saved response, and finally builds the feed with
        /// getMasterAirDetails. A null isonlyPermittedCarrier and false behave the same way. True
        /// switches to "_OFF" files and searches only the carriers returned by FindListOfAirlines.
        /// </summary>
        public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit,string marketingMedia,string accountNo,string currency, bool? isonlyPermittedCarrier = null)
        {

            departCode = DepartCode;
            arrivalCode = ArrivalCode;
            websiteId = accountNo.ToString();
            departDt = DepartDate;
            adtCount = AdtCount;
            chdCount = ChdCount;
            infCount = Infcount;
            returnDt = ReturnDate;

            // GetTypeList resolves a destination type for the code from the per-letter destination
            // XML files. The result is passed to the search as DepartType or ReturnType.
            if (!string.IsNullOrEmpty(DepartCode))
            {
                DepartType = GetTypeList(DepartCode);
            }
            if (!string.IsNullOrEmpty(ArrivalCode))
            {
                ReturnType = GetTypeList(ArrivalCode);
            }
            cabinClassCode = cabinClass;
            // This key is read with ToString, so it must exist. GetAirlineResponse later
            // overwrites landingUrl from the "landingUrl" key instead.
            landingUrl = ConfigurationManager.AppSettings["jetRadarlandingUrl"].ToString();
            landingWebsiteId = "websiteId=" + accountNo.ToString();
            userHitStr = userHit;
            currencyCode = currency;
            // Accepts either the three-letter or the one-letter form. For example, "C" gives
            // cabinClassStr "Business" and cabinCode "J". An unknown code leaves both fields with
            // their previous values, which on a new instance are "" and null.
            if (cabinClassCode == "BIZ" || cabinClassCode=="C" || cabinClassCode=="J")
            {
                cabinClassStr = "Business";
                cabinCode = "J";
            }
            else if (cabinClassCode == "ECO" || cabinClassCode=="Y")
            {
                cabinClassStr = "Economy";
                cabinCode = "Y";
            }
            else if (cabinClassCode == "FST" || cabinClassCode == "F")
            {
                cabinClassStr = "First";
                cabinCode = "F";
            }
            else if (cabinClassCode == "FLX" || cabinClassCode == "P")
            {
                cabinClassStr = "PremiumEconomy";
                cabinCode = "P";
            }
            #region Offline to Online

            List<string> onlyPermittedCarrier = null;

            List<string> airlineList = null;
            

            if (isonlyPermittedCarrier != null)
            {
                // In permitted-carrier mode, the search is limited to the carriers returned for
                // this route, date, cabin and account.
                if (isonlyPermittedCarrier == true)
                {
                    xmlNameSuffix = "_OFF";


                    onlyPermittedCarrier = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);

                    // The carriers are stored in session as a Hashtable keyed 0..n-1 under
                    // "airine", and GetAirlineResponse later enumerates them. Because the keys are
                    // loop indices they cannot collide, so Add never throws on a duplicate here.
                    Hashtable ht = new Hashtable();
                    if (!object.Equals(onlyPermittedCarrier, null))
                    {
                        for (int i = 0; i < onlyPermittedCarrier.Count(); i++)
                        {

                            ht.Add(i, onlyPermittedCarrier[i]);
                        }
                        HttpContext.Current.Session["airine"] = ht;
                    }
                }
            }
            // The airline-code list is fetched in both modes and always passed to the search,
            // along with the permitted list, which may be null.
            airlineList = offlineToOnline.FindListOfAirlinesCode(accountNo, null, null);


            bool resFileExist = false;

            // The cache path is built from xmlPath, journeyType and the suffix. For example,
            // xmlPath "d", journeyType "R" and suffix "_OFF" give
            // "d/01_1P_LowFareSearchReq_RW_res_OFF.xml". If the file exists, no request is sent at
            // all.
            if (File.Exists(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml"))
                resFileExist = true;

            // A live search happens only when no cached file exists, and, in permitted-carrier
            // mode, only when a carrier list was found. Permitted-carrier mode with no list and no
            // cache falls through and returns null.
            if ((isonlyPermittedCarrier != true || !object.Equals(onlyPermittedCarrier, null)) && resFileExist == false)
            {
                // The request is sent at most twice. The first null or fault response raises
                // flightReqCount from 0 to 1 and sets retry. A second failure leaves retry false
                // and ends the loop with the failure message.
                int flightReqCount = 0;
                bool retry = true;
                while (retry)
                {
                    retry = false;
                    TravelCompress.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinClassStr, AdtCount, ChdCount, Infcount, journeyType, xmlPath, DepartType, ReturnType, onlyPermittedCarrier, airlineList, xmlNameSuffix, currency, false, accountNo);
                    XmlDocument xmlDoc = new XmlDocument();
                    XmlDocument xmlRes;
                    // Loads the request file that SearchLowFareSearch is expected to have just
                    // written for this journey type and suffix.
                    xmlDoc.Load(xmlPath + "/01_1P_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");
                    xmlRes = tpConnection.SendRequest(xmlDoc);


                    if (object.Equals(xmlRes, null))
                    {
                        // Sets the fault message first, so it survives when the one retry also
                        // gets a null response. A later success overwrites it.
                        flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";

                        if (flightReqCount == 0)
                        {
                            flightReqCount++;
                            retry = true;
                        }
                    }
                    else
                    {
                        // Faults are recognised by the "<faultcode>" substring in the raw XML. The
                        // fault response is still saved under the cache path, then reloaded so
                        // that //faultstring can be selected.
                        if (xmlRes.InnerXml.ToString().Contains("<faultcode>"))
                        {
                            xmlRes.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                            XmlDocument xmlDocErrorGet = new XmlDocument();
                            xmlDocErrorGet.Load(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                            XmlNode nodeError = xmlDocErrorGet.SelectSingleNode("//faultstring");
                            // Unlike the other failures, this returns the bare faultstring text
                            // without a faultError wrapper.
                            flightBookingRes = nodeError.InnerText;

                            if(flightReqCount == 0)
                            {
                                flightReqCount++;
                                retry = true;
                            }
                        }
                        else
                        {
                            // The saved file serves two purposes: getMasterAirDetails reads it
                            // right away, and later calls with the same path, journey type and
                            // suffix find it in the cache check.
                            xmlRes.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");

                            try
                            {
                                string marketingMediaMasterXmlGet = marketingMedia.ToString();
                                // getMasterAirDetails returns false when it catches any exception.
                                // An empty momondoFinalMaster with true means no variants were
                                // produced, and both cases become the same faultError string.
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
                            catch (Exception Ex)
                            {
                                // Only the stack trace is logged, and the caller receives the
                                // generic server-error fragment.
                                exceptionHandler.WriteApplicationError(Ex.StackTrace);
                                flightBookingRes = "<faultError>Server error!!</faultError>";
                            }
                        }
                    }
                }
            }
            else if (resFileExist == true)
            {

                // This is the cache hit: the saved response is parsed exactly as a fresh one would
                // be, and no request is sent.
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
            #endregion

            return flightBookingRes;

        }
        #endregion

        #region To Set Momondo Flight details to XML

        /// <summary>
        /// Parses the saved response, writes one ItineraryDetails element per AirPricingSolution to
        /// MasterAirDetails_TP{suffix}.xml, and appends a matching variant fragment for each. The
        /// out value is the accumulated momondoMasterXmlStr. Any exception closes the writer, logs,
        /// and returns false with an empty out value.
        /// </summary>
        private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster,string marketingMediaMasterXmlGet,string accountNo)
        {
            XmlTextWriter textWriter = null;
            try
            {


                // A new DataSet is required because ReadXml on an existing one would merge rows
                // from an earlier response into the same tables.
                dataset = new DataSet();

                momondoFinalMaster = "";

                dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");

                if (!object.Equals(dataset, null))
                {
                    // The Tables indexer returns null for a name that is not present.
                    // dtAirPricingSolution is cloned right away, so a response without
                    // AirPricingSolution elements throws here and the method returns false.
                    dtAirPricingSolution = dataset.Tables["AirPricingSolution"];
                    dtJourney = dataset.Tables["Journey"];
                    dtFareInfo = dataset.Tables["FareInfo"];
                    dtAirSegment = dataset.Tables["AirSegment"];
                    dtFlightDetails = dataset.Tables["FlightDetails"];
                    dtFlightDetailsRef = dataset.Tables["FlightDetailsRef"];
                    dtFareRuleKey = dataset.Tables["FareRuleKey"];
                    dtBookingCodeInfo = dataset.Tables["BookingCodeInfo"];
                    dtBookingInfo = dataset.Tables["BookingInfo"];
                    dtAirSegmentRef = dataset.Tables["AirSegmentRef"];
                    dtAirPriceInfo = dataset.Tables["AirPricingInfo"];
                    dtFareInfoRef = dataset.Tables["FareInfoRef"];
                    dtPassengerType = dataset.Tables["PassengerType"];
                    dtConnection = dataset.Tables["Connection"];

                    // The column types can be changed only because the clone has no rows yet. Each
                    // imported row's cleaned strings are then converted to decimal, so the
                    // TotalPrice later compared and added is numeric.
                    dtPricingSolutionClone = dtAirPricingSolution.Clone();
                    dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(Decimal);
                    dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(Decimal);
                    dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(Decimal);
                    foreach (DataRow dr in dtAirPricingSolution.Rows)
                    {
                        // Remove(0, 3) drops the three-character prefix from the amount, so
                        // "XXX512.40" becomes "512.40". A value shorter than three characters
                        // would throw.
                        string totAmt = dr["TotalPrice"].ToString().Remove(0, 3);
                        string basePrice = dr["BasePrice"].ToString().Remove(0, 3);
                        string TaxPrice = dr["Taxes"].ToString().Remove(0, 3);
                        dr["TotalPrice"] = totAmt;
                        dr["BasePrice"] = basePrice;
                        dr["Taxes"] = TaxPrice;
                        dtPricingSolutionClone.ImportRow(dr);
                    }
                    // The default view has no sort, so ToTable copies the solutions in response
                    // order and output follows that order.
                    dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();

                    // A null encoding makes XmlTextWriter write UTF-8 and leave the encoding
                    // attribute out of the declaration. An existing file at this path is
                    // overwritten.
                    textWriter = new XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                    textWriter.Formatting = Formatting.Indented;
                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("MasterDetails");


                    // getCountryName must return either "" or a value containing '-'. The part
                    // after the first '-' is kept, so "A-B" gives "B". An empty result becomes
                    // "0".
                    countryStr = markup_function.getCountryName(arrivalCode);
                    if (countryStr != "")
                    {
                        countryStr = countryStr.Split('-')[1].ToString();
                    }
                    else
                        countryStr = "0";

                    for (int row = 0; row < dtAirPricingSolution.Rows.Count; row++)
                    {
                        // Per-solution fields are reset here so an offline decision or index from
                        // the previous solution cannot carry over.
                        isOnlineFare = true;
                        adtOfflineFare = 0;
                        chdOfflineFare = 0;
                        infOfflineFare = 0;
                        momondoTotAmt = "";
                        momondoAirlineCode = "";
                        indexIdStr = "";

                        decimal totalMarMarkup;
                        totalMarMarkup = 0;
                        
                        string airPriceSolutionKey = dtAirPricingSolution.Rows[row]["AirPricingSolution_Id"].ToString();
                        // BindFlightDetails rebuilds every per-solution table for this key. It
                        // logs and swallows its own exceptions, so the tables can be partly filled
                        // when the lines below read them.
                        BindFlightDetails(airPriceSolutionKey);
                       
                        // Gives the number of outbound connections: three segments give "2".
                        // Reading Rows[0] requires at least one outbound segment.
                        string carrConUp = (dtDepartFlight.Rows.Count - 1).ToString();
                        string carrCon = dtDepartFlight.Rows[0]["Carrier"].ToString();
                        string bookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();

                        string bookingCodeRet = null;

                        retTravelTime = 0;
                        // The return-leg time is summed from the AirSegment FlightTime values.
                        // After BindSegmentRefDetails, dtReturnFlight is never null, so a one-way
                        // result just adds nothing.
                        if (!object.Equals(dtReturnFlight, null))
                        {
                            for (int rTT = 0; rTT < dtReturnFlight.Rows.Count; rTT++)
                            {
                                retTravelTime += int.Parse(dtReturnFlight.Rows[rTT]["FlightTime"].ToString());
                            }
                            if (!object.Equals(dtReturnFlight, null) && dtReturnFlight.Rows.Count > 0)
                                bookingCodeRet = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                        }
                        #region Offline to Online

                        // ShowOfflineFare must be "true" or "false". Boolean.Parse throws on
                        // anything else and the whole method returns false.
                        if (Boolean.Parse(ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                        {
                            string carrConRet = "";
                            string carrConRetUp = "0";

                            // Only a round trip reads the first return segment. For one-way, an
                            // empty carrier and "0" connections are passed.
                            if (jType == "R")
                            {
                                carrConRet = dtReturnFlight.Rows[0]["Carrier"].ToString();
                                carrConRetUp = (dtReturnFlight.Rows.Count - 1).ToString();
                            }
                            CheckOffline_OnlineFare convertOffline_Online = new CheckOffline_OnlineFare();
                            // ConvertOffline_Online decides whether the online fare stands.
                            // Through the ref arguments it fills the per-passenger offline fares
                            // that the offline branch writes out.
                            isOnlineFare = convertOffline_Online.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode, carrCon, int.Parse(carrConUp), ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, carrConRet, int.Parse(carrConRetUp), accountNo, bookingCode, bookingCodeRet, returnDt, xmlPath);

                        }

                        #endregion

                        // ToTable(true, ...) keeps only distinct combinations of the three columns
                        // in that order, so fare-rule rows repeated per passenger type collapse
                        // into one.
                        dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, "FareRuleKey_Text", "FareInfoRef", "FareType");


                        int airprice=0;
                        // Each pricing info sets the total for its own passenger type. For
                        // example, "XXX100.00" base and "XXX25.50" taxes give 125.50. Parse errors
                        // are skipped, and a type absent from this solution keeps the value from
                        // an earlier one.
                        while (airprice < dtNewAirPrice.Rows.Count)
                        {
                            try
                            {
                                string passcount = dtNewAirPrice.Rows[airprice]["PassengerType"].ToString();

                                decimal basefare = decimal.Parse(dtNewAirPrice.Rows[airprice]["BasePrice"].ToString().Remove(0, 3).ToString());
                                decimal taxfesfare = decimal.Parse(dtNewAirPrice.Rows[airprice]["Taxes"].ToString().Remove(0, 3).ToString());

                                if (passcount == "ADT")
                                {
                                    adtTotFare = basefare + taxfesfare;
                                }
                                else if (passcount == "CNN")
                                {
                                    chdTotFare = basefare + taxfesfare;
                                }
                                else if (passcount == "INF")
                                {
                                    infTotFare = basefare + taxfesfare;
                                }
                            }
                            catch (Exception Ex)
                            {

                            }
                            airprice++;
                        }

                        // The durations passed to markup are encoded as hours.minutes decimals,
                        // not fractional hours. 135 minutes gives dHour 2 and dMin 15, and so
                        // 2.15.
                        decimal dHour = 0, dMin = 0, retHour = 0, retMin = 0, depHourTime = 0, retHourTime = 0;
                        depTravelTime = 0;
                        for (int dTT = 0; dTT < dtDepartFlight_Segment.Rows.Count; dTT++)
                        {
                            depTravelTime += int.Parse(dtDepartFlight_Segment.Rows[dTT]["FlightTime"].ToString());
                        }

                        if (depTravelTime > 0)
                        {
                            double hourSum = (double)depTravelTime / 60;
                            dHour = decimal.Parse(Math.Truncate(hourSum).ToString());
                            dMin = depTravelTime % 60;
                        }
                        // depTravelTime is cleared here because the departure writer reuses it to
                        // sum the AirSegment times.
                        depTravelTime = 0;
                        if (retTravelTime > 0)
                        {
                            double RethourSum = (double)retTravelTime / 60;
                            retHour = decimal.Parse(Math.Truncate(RethourSum).ToString());
                            retMin = retTravelTime % 60;
                        }
                        retTravelTime = 0;
                        // ToString("00") pads the minutes, so 2 hours 5 minutes becomes 2.05
                        // rather than 2.5.
                        depHourTime = Convert.ToDecimal(dHour.ToString() + "." + dMin.ToString("00"));
                        retHourTime = Convert.ToDecimal(retHour.ToString() + "." + retMin.ToString("00"));

                        // Connection counts for the markup rules. A one-way result gives -1 for
                        // the return leg because dtReturnFlight is empty.
                        int depFlightCount = dtDepartFlight.Rows.Count - 1;
                        int retFlightCount = dtReturnFlight.Rows.Count - 1;
                        // The per-passenger markups come back through the ref arguments. DataRow
                        // column lookup falls back to a case-insensitive match, so "fareType"
                        // finds the FareType column. Reading Rows[0] needs at least one fare-rule
                        // row.
                        totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, carrCon, cabinCode, adtCount, chdCount, infCount, departDt, returnDt, depHourTime, retHourTime, ref adtMarkup, ref chdMarkup, ref infMarkup, websiteId, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(), countryStr, adtTotFare, chdTotFare, infTotFare, depFlightCount, retFlightCount, bookingCode, bookingCodeRet);

                        decimal offlineFare = 0;

                        #region Offline To Online
                        if (!isOnlineFare)
                        {
                            // The offline total is the per-passenger offline fare times the count,
                            // built up in the same way as the markup total below it.
                            offlineFare = adtOfflineFare * adtCount;
                        }
                        #endregion
                        // The markup total is the per-passenger markup times the count for each
                        // type present. For example, 2 adults at 10 plus 1 child at 5 give 25. The
                        // child and infant checks compare the string arguments with "0".
                        totalMarMarkup = adtMarkup * adtCount;
                        if (Chd != "0")
                        {
                            totalMarMarkup += chdMarkup * chdCount;
                            if (!isOnlineFare)
                            {
                                offlineFare += chdOfflineFare * chdCount;
                            }
                        }
                        if (Inf != "0")
                        {
                            totalMarMarkup += infMarkup * infCount;
                            if (!isOnlineFare)
                            {
                                offlineFare += infOfflineFare * infCount;
                            }
                        }
                        // The shown price is the stripped TotalPrice plus the markup total, so
                        // 450.00 plus 25 gives 475.00. momondoTotAmtStr holds the same value for
                        // the TotAmount element.
                        momondoTotAmt = (decimal.Parse(dtAirPricingSolution.Rows[row]["TotalPrice"].ToString()) + totalMarMarkup).ToString();

                        string momondoTotAmtStr = (decimal.Parse(dtAirPricingSolution.Rows[row]["TotalPrice"].ToString()) + totalMarMarkup).ToString();


                        // The offline fare is used only if it is not dearer. For example, an
                        // offline total of 500 against 475 online switches back to online.
                        if (offlineFare > decimal.Parse(momondoTotAmt))
                        {
                            isOnlineFare = true;
                        }


                        // The index prefix depends on mode and fare source. For solution id "7",
                        // an online fare gives "tp_7", an offline fare gives "db_1007", and "_OFF"
                        // mode gives "db_2007". The id must parse as an integer.
                        if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                        {
                            if (isOnlineFare)
                                indexIdStr = "tp_" + airPriceSolutionKey;
                            else
                                indexIdStr = "db_" + (int.Parse(airPriceSolutionKey) + 1000).ToString();
                        }
                        else
                        {
                            indexIdStr = "db_" + (int.Parse(airPriceSolutionKey) + 2000).ToString();
                        }


                        // One ItineraryDetails element per solution. The index attribute matches
                        // the indexId later encrypted into that solution's landing URL.
                        textWriter.WriteStartElement("ItineraryDetails");
                        textWriter.WriteAttributeString("index", indexIdStr);
                        #region Online Fare
                        if (isOnlineFare)
                        {

                            // The online branch reads dtNewAirPrice by position: row 0 as adult,
                            // row 1 as child, and infant at row 2 when a child is present or at
                            // row 1 otherwise. It therefore depends on the AirPricingInfo order in
                            // the response.
                            textWriter.WriteStartElement("AdtCount");
                            textWriter.WriteString(Adt);
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("AdtBaseFare");
                            textWriter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("RowAdtBaseFare");
                            textWriter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                            textWriter.WriteEndElement();



                            textWriter.WriteStartElement("AdtTaxFees");
                            textWriter.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3).ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("AdtMiscFees");
                            textWriter.WriteString(adtMarkup.ToString());
                            textWriter.WriteEndElement();

                            if (Chd != "0")
                            {
                                textWriter.WriteStartElement("ChdCount");
                                textWriter.WriteString(Chd);
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdBaseFare");
                                textWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("RowChdBaseFare");
                                textWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdTaxFees");
                                textWriter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdMiscFees");
                                textWriter.WriteString(chdMarkup.ToString());
                                textWriter.WriteEndElement();

                            }
                            else
                            {
                                // Empty elements are still written for a missing passenger type,
                                // so every ItineraryDetails has the same set of children.
                                textWriter.WriteStartElement("ChdCount");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdBaseFare");
                                textWriter.WriteEndElement();
                                
                                textWriter.WriteStartElement("ChdTaxFees");
                                textWriter.WriteEndElement();


                                textWriter.WriteStartElement("ChdMiscFees");
                                textWriter.WriteEndElement();


                            }

                            if (Inf != "0")
                            {
                                textWriter.WriteStartElement("InfCount");
                                textWriter.WriteString(Inf);
                                textWriter.WriteEndElement();

                                // With a child present, the infant is the third pricing row.
                                // Without one it is the second. For example, Adt "1", Chd "0" and
                                // Inf "1" reads the infant from Rows[1].
                                if (Chd != "0")
                                {
                                    textWriter.WriteStartElement("InfBaseFare");
                                    textWriter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    textWriter.WriteEndElement();

                                    textWriter.WriteStartElement("RowInfBaseFare");
                                    textWriter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    textWriter.WriteEndElement();

                                    textWriter.WriteStartElement("InfTaxFees");
                                    textWriter.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3).ToString());
                                    textWriter.WriteEndElement();
                                }
                                else
                                {
                                    textWriter.WriteStartElement("InfBaseFare");
                                    textWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    textWriter.WriteEndElement();

                                    textWriter.WriteStartElement("RowInfBaseFare");
                                    textWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    textWriter.WriteEndElement();

                                    textWriter.WriteStartElement("InfTaxFees");
                                    textWriter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                                    textWriter.WriteEndElement();
                                }

                                textWriter.WriteStartElement("InfMiscFees");
                                textWriter.WriteString(infMarkup.ToString());
                                textWriter.WriteEndElement();
                            }
                            else
                            {
                                textWriter.WriteStartElement("InfCount");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("InfBaseFare");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("InfTaxFees");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("InfMiscFees");
                                textWriter.WriteEndElement();
                            }

                            // TotAmount carries the marked-up price, and RowTotAmount carries the
                            // unmodified solution TotalPrice.
                            textWriter.WriteStartElement("TotAmount");
                            textWriter.WriteString(momondoTotAmtStr);
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("RowTotAmount");
                            textWriter.WriteString(dtAirPricingSolution.Rows[row]["TotalPrice"].ToString());
                            textWriter.WriteEndElement();  
                           
                        }
                        #endregion

                        #region Offline Fare
                        else
                        {
                            // In the offline branch, taxes and misc fees are written as "0.00" and
                            // totalMarMarkup is reused to sum fare times count. For example, 2
                            // adults at 200 and 1 child at 150 give 550.
                            textWriter.WriteStartElement("AdtCount");
                            textWriter.WriteString(Adt);
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("AdtBaseFare");
                            textWriter.WriteString(adtOfflineFare.ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("RowAdtBaseFare");
                            textWriter.WriteString(adtOfflineFare.ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("AdtTaxFees");
                            textWriter.WriteString("0.00");
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("AdtMiscFees");
                            textWriter.WriteString("0.00");
                            textWriter.WriteEndElement();

                            totalMarMarkup = adtOfflineFare * adtCount;
                            if (Chd != "0")
                            {
                                textWriter.WriteStartElement("ChdCount");
                                textWriter.WriteString(Chd);
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdBaseFare");
                                textWriter.WriteString(chdOfflineFare.ToString());
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("RowChdBaseFare");
                                textWriter.WriteString(chdOfflineFare.ToString());
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdTaxFees");
                                textWriter.WriteString("0.00");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdMiscFees");
                                textWriter.WriteString("0.00");
                                textWriter.WriteEndElement();
                                totalMarMarkup += chdOfflineFare * chdCount;
                            }
                            else
                            {
                                textWriter.WriteStartElement("ChdCount");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdBaseFare");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdTaxFees");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("ChdMiscFees");
                                textWriter.WriteEndElement();
                            }

                            if (Inf != "0")
                            {
                                textWriter.WriteStartElement("InfCount");
                                textWriter.WriteString(Inf);
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("InfBaseFare");
                                textWriter.WriteString(infOfflineFare.ToString());
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("RowInfBaseFare");
                                textWriter.WriteString(infOfflineFare.ToString());
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("InfTaxFees");
                                textWriter.WriteString("0.00");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("InfMiscFees");
                                textWriter.WriteString("0.00");
                                textWriter.WriteEndElement();

                                totalMarMarkup += infOfflineFare * infCount;
                            }
                            else
                            {
                                textWriter.WriteStartElement("InfCount");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("InfBaseFare");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("InfTaxFees");
                                textWriter.WriteEndElement();

                                textWriter.WriteStartElement("InfMiscFees");
                                textWriter.WriteEndElement();
                            }


                            // The price passed to the variant is replaced with the offline total,
                            // so the feed and the file agree for this itinerary.
                            momondoTotAmt = totalMarMarkup.ToString();
                            textWriter.WriteStartElement("TotAmount");
                            textWriter.WriteString(totalMarMarkup.ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("RowTotAmount");
                            textWriter.WriteString(totalMarMarkup.ToString());
                            textWriter.WriteEndElement();


                        }
                        #endregion


                        #region Departure Airline Details
                        // The itinerary's airline is taken from its first outbound segment, after
                        // the segments were sorted by departure time.
                        momondoAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();

                        textWriter.WriteStartElement("AirlineCode");
                        textWriter.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                        textWriter.WriteEndElement();

                        string flightDetailsStr = "";
                        depTravelTime = 0;
                        // Each outbound segment produces a DepartPaxRow element and a <flight>
                        // fragment for the variant. The same Carrier value fills both
                        // operatingCarrier and marketingCarrier.
                        for (int dep = 0; dep < dtDepartFlight.Rows.Count; dep++)
                        {
                            textWriter.WriteStartElement("DepartPaxRow");
                            textWriter.WriteAttributeString("Id", dep.ToString());

                            textWriter.WriteStartElement("DepartAirlineCode");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Carrier"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("DepartDepCityCode");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Origin"].ToString());
                            textWriter.WriteEndElement();

                            // DateTimeOffset.Parse keeps the offset written in the timestamp, so
                            // the times and dates below are shown in that offset and not converted
                            // to the server's zone.
                            DateTimeOffset deptime = DateTimeOffset.Parse(dtDepartFlight.Rows[dep]["DepartureTime"].ToString());
                            textWriter.WriteStartElement("DepartDepTime");
                            textWriter.WriteString(deptime.ToString("HH:mm"));
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("DepartDepDate");
                            textWriter.WriteString(deptime.ToString("ddd, dd MMM yyyy"));
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("DepartDepFlightno");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["FlightNumber"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("DepartArrCityCode");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Destination"].ToString());
                            textWriter.WriteEndElement();

                            DateTimeOffset arrtime = DateTimeOffset.Parse(dtDepartFlight.Rows[dep]["ArrivalTime"].ToString());
                            textWriter.WriteStartElement("DepartArrTime");
                            textWriter.WriteString(arrtime.ToString("HH:mm"));
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("DepartArrDate");
                            textWriter.WriteString(arrtime.ToString("ddd, dd MMM yyyy"));
                            textWriter.WriteEndElement();

                            // BindSegmentRefDetails adds the terminal columns, so this is true
                            // whenever that method got that far. A segment without a terminal
                            // value writes an empty element because DBNull.ToString() is "".
                            if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                            {
                                textWriter.WriteStartElement("OriginTerminal");
                                textWriter.WriteString(dtDepartFlight.Rows[dep]["OriginTerminal"].ToString());
                                textWriter.WriteEndElement();
                            }
                            else
                            {
                                textWriter.WriteStartElement("OriginTerminal");
                                textWriter.WriteEndElement();
                            }

                            if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                            {
                                textWriter.WriteStartElement("DestinationTerminal");
                                textWriter.WriteString(dtDepartFlight.Rows[dep]["DestinationTerminal"].ToString());
                                textWriter.WriteEndElement();
                            }
                            else
                            {
                                textWriter.WriteStartElement("DestinationTerminal");
                                textWriter.WriteEndElement();
                            }
                            textWriter.WriteStartElement("TravelTime");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["FlightTime"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Equipment");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Equipment"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteEndElement();

                            // The duration is summed again here from the AirSegment FlightTime
                            // values, which can differ from the FlightDetails sum that was given
                            // to the markup calculation.
                            depTravelTime += int.Parse(dtDepartFlight.Rows[dep]["FlightTime"].ToString());

                            flightDetailsStr = flightDetailsStr +
                                   "<flight><operatingCarrier>" + dtDepartFlight.Rows[dep]["Carrier"].ToString() + "</operatingCarrier><marketingCarrier>" + dtDepartFlight.Rows[dep]["Carrier"].ToString() + "</marketingCarrier><number>" + dtDepartFlight.Rows[dep]["FlightNumber"].ToString() + "</number><departure>" + dtDepartFlight.Rows[dep]["Origin"].ToString() + "</departure><departureDate>" + deptime.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + deptime.ToString("HH:mm").Trim() + "</departureTime><arrival>" + dtDepartFlight.Rows[dep]["Destination"].ToString() + "</arrival><arrivalDate>" + arrtime.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + arrtime.ToString("HH:mm") + "</arrivalTime><equipment>" + dtDepartFlight.Rows[dep]["Equipment"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                        }

                        // The displayed duration is not zero-padded. 135 minutes gives "2h 15m",
                        // and 65 minutes gives "1h 5m".
                        if (depTravelTime > 0)
                        {
                            double hourSum = (double)depTravelTime / 60;
                            decimal DepHour = decimal.Parse(Math.Truncate(hourSum).ToString());
                            decimal DepMin = depTravelTime % 60;


                            textWriter.WriteStartElement("DepartDuration");
                            textWriter.WriteString(DepHour.ToString() + "h " + DepMin.ToString() + "m");
                            textWriter.WriteEndElement();

                        }
                        else
                        {
                            textWriter.WriteStartElement("DepartDuration");
                            textWriter.WriteString("0h 0m");
                            textWriter.WriteEndElement();
                        }

                        #endregion

                        #region Return Airline Details
                        string retFlightDetailsStr = "";
                        retTravelTime = 0;
                        // A one-way result has no return rows, so no ReturnPaxRow is written and
                        // retFlightDetailsStr stays "", which later makes the variant end after
                        // the outbound segment.
                        for (int ret = 0; ret < dtReturnFlight.Rows.Count; ret++)
                        {

                            textWriter.WriteStartElement("ReturnPaxRow");
                            textWriter.WriteAttributeString("Id", ret.ToString());

                            textWriter.WriteStartElement("ReturnAirlineCode");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Carrier"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ReturnDepCityCode");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Origin"].ToString());
                            textWriter.WriteEndElement();

                            DateTimeOffset deptime = DateTimeOffset.Parse(dtReturnFlight.Rows[ret]["DepartureTime"].ToString());
                            textWriter.WriteStartElement("ReturnDepTime");
                            textWriter.WriteString(deptime.ToString("HH:mm"));
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ReturnDepDate");
                            textWriter.WriteString(deptime.ToString("ddd, dd MMM yyyy"));
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ReturnDepFlightno");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["FlightNumber"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ReturnArrCityCode");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Destination"].ToString());
                            textWriter.WriteEndElement();

                            DateTimeOffset arrtime = DateTimeOffset.Parse(dtReturnFlight.Rows[ret]["ArrivalTime"].ToString());
                            textWriter.WriteStartElement("ReturnArrTime");
                            textWriter.WriteString(arrtime.ToString("HH:mm"));
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ReturnArrDate");
                            textWriter.WriteString(arrtime.ToString("ddd, dd MMM yyyy"));
                            textWriter.WriteEndElement();

                            if (dtReturnFlight.Columns.Contains("OriginTerminal"))
                            {
                                textWriter.WriteStartElement("OriginTerminal");
                                textWriter.WriteString(dtReturnFlight.Rows[ret]["OriginTerminal"].ToString());
                                textWriter.WriteEndElement();
                            }
                            else
                            {
                                textWriter.WriteStartElement("OriginTerminal");
                                textWriter.WriteEndElement();
                            }

                            if (dtReturnFlight.Columns.Contains("DestinationTerminal"))
                            {
                                textWriter.WriteStartElement("DestinationTerminal");
                                textWriter.WriteString(dtReturnFlight.Rows[ret]["DestinationTerminal"].ToString());
                                textWriter.WriteEndElement();
                            }
                            else
                            {
                                textWriter.WriteStartElement("DestinationTerminal");
                                textWriter.WriteEndElement();
                            }

                            textWriter.WriteStartElement("TravelTime");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["FlightTime"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Equipment");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Equipment"].ToString());
                            textWriter.WriteEndElement();

                            
                            textWriter.WriteEndElement();

                            retTravelTime += int.Parse(dtReturnFlight.Rows[ret]["FlightTime"].ToString());

                            retFlightDetailsStr = retFlightDetailsStr +
                                   "<flight><operatingCarrier>" + dtReturnFlight.Rows[ret]["Carrier"].ToString() + "</operatingCarrier><marketingCarrier>" + dtReturnFlight.Rows[ret]["Carrier"].ToString() + "</marketingCarrier><number>" + dtReturnFlight.Rows[ret]["FlightNumber"].ToString() + "</number><departure>" + dtReturnFlight.Rows[ret]["Origin"].ToString() + "</departure><departureDate>" + deptime.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + deptime.ToString("HH:mm").Trim() + "</departureTime><arrival>" + dtReturnFlight.Rows[ret]["Destination"].ToString() + "</arrival><arrivalDate>" + arrtime.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + arrtime.ToString("HH:mm") + "</arrivalTime><equipment>" + dtReturnFlight.Rows[ret]["Equipment"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                        }

                        // ReturnDuration is written only when return segments exist, unlike
                        // DepartDuration, which is always present.
                        if (dtReturnFlight.Rows.Count > 0)
                        {
                            if (retTravelTime > 0)
                            {
                                double hourSum = (double)retTravelTime / 60;
                                retHour = decimal.Parse(Math.Truncate(hourSum).ToString());
                                retMin = retTravelTime % 60;

                                textWriter.WriteStartElement("ReturnDuration");
                                textWriter.WriteString(retHour.ToString() + "h " + retMin.ToString() + "m");
                                textWriter.WriteEndElement();
                            }
                            else
                            {
                                textWriter.WriteStartElement("ReturnDuration");
                                textWriter.WriteString("0h 0m");
                                textWriter.WriteEndElement();
                            }
                        }
                        #endregion

                        int RetCount = dtReturnFlight.Rows.Count;
                        #region Misc Details

                        textWriter.WriteComment("Misc Details");
                        // MiscDetails copies the raw segment values, such as unformatted times and
                        // keys, for both legs. FareRuleKey, FareInfoRef and FareType are also
                        // written inside it, because the element is closed only after them.
                        textWriter.WriteStartElement("MiscDetails");

                        for (int dep = 0; dep < dtDepartFlight.Rows.Count; dep++)
                        {
                            textWriter.WriteStartElement("DepartMiscDetails");
                            textWriter.WriteAttributeString("Id", dep.ToString());

                            textWriter.WriteStartElement("Key");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Key"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Group");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Group"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("DepartureTime");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["DepartureTime"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ArrivalTime");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["ArrivalTime"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("FlightTime");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["FlightTime"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Distance");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Distance"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ETicketability");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["ETicketability"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Equipment");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Equipment"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ChangeOfPlane");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["ChangeOfPlane"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ParticipantLevel");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["ParticipantLevel"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("OptionalServicesIndicator");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["OptionalServicesIndicator"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("AvailabilitySource");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["AvailabilitySource"].ToString());
                            textWriter.WriteEndElement();

                            // No step fills BookingCounts, which BindSegmentRefDetails adds empty,
                            // so this element is always written without text.
                            textWriter.WriteStartElement("BookingCounts");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["BookingCounts"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("BookingCode");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["BookingCode"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Origin");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Origin"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Destination");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Destination"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Carrier");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["Carrier"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("FlightNumber");
                            textWriter.WriteString(dtDepartFlight.Rows[dep]["FlightNumber"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteEndElement();
                        }

                        for (int ret = 0; ret < dtReturnFlight.Rows.Count; ret++)
                        {
                            textWriter.WriteStartElement("ReturnMiscDetails");
                            textWriter.WriteAttributeString("Id", ret.ToString());

                            textWriter.WriteStartElement("Key");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Key"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Group");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Group"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("DepartureTime");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["DepartureTime"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ArrivalTime");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["ArrivalTime"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("FlightTime");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["FlightTime"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Distance");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Distance"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ETicketability");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["ETicketability"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Equipment");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Equipment"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ChangeOfPlane");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["ChangeOfPlane"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("ParticipantLevel");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["ParticipantLevel"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("OptionalServicesIndicator");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["OptionalServicesIndicator"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("AvailabilitySource");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["AvailabilitySource"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("BookingCounts");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["BookingCounts"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("BookingCode");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["BookingCode"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Origin");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Origin"].ToString());
                            textWriter.WriteEndElement();


                            textWriter.WriteStartElement("Destination");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Destination"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("Carrier");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["Carrier"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteStartElement("FlightNumber");
                            textWriter.WriteString(dtReturnFlight.Rows[ret]["FlightNumber"].ToString());
                            textWriter.WriteEndElement();

                            textWriter.WriteEndElement();
                        }
                        #endregion

                        textWriter.WriteStartElement("FareRuleKey");
                        // Only the first distinct fare-rule row is written, even when a solution
                        // carries several fare components.
                        textWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                        textWriter.WriteEndElement();

                        textWriter.WriteStartElement("FareInfoRef");
                        textWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                        textWriter.WriteEndElement();

                        textWriter.WriteStartElement("FareType");
                        textWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                        textWriter.WriteEndElement();

                        // The first call closes MiscDetails and the second closes
                        // ItineraryDetails. They must stay paired with the two start calls for
                        // this solution.
                        textWriter.WriteEndElement();
                        textWriter.WriteEndElement();

                        string marketingMediaXmlGet = marketingMediaMasterXmlGet;
                        // Adds this solution's variant fragment to momondoMasterXmlStr, using the
                        // outbound and return <flight> strings built above.
                        createJetRadarMasterXml(flightDetailsStr, retFlightDetailsStr, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMediaXmlGet,arrivalCode);
                    }

                    // Closes the MasterDetails root once all solutions are written. With no
                    // solutions, the file holds only the empty root.
                    textWriter.WriteEndElement();
                    textWriter.WriteEndDocument();
                    textWriter.Close();
                    // Returns the whole accumulated string, including any variants left from an
                    // earlier call on this instance.
                    momondoFinalMaster = momondoMasterXmlStr;
                 }


                // Abandon ends the session once the current request finishes, so the "airine"
                // carrier table stored by GetMaster_tp is readable only within this request.
                HttpContext.Current.Session.Abandon();


                return true;
            }
            catch (Exception ex)
            {
                // Closing the writer here flushes whatever was written before the failure, so the
                // MasterAirDetails file can be left incomplete.
                exceptionHandler.WriteApplicationError(userHitStr + "\n" + ex.StackTrace);
                if (textWriter != null)
                    textWriter.Close();
                momondoFinalMaster = "";
                return false;
            }
        }
        #endregion
        #region Common Method

        /// <summary>
        /// Filters the whole-response tables down to one AirPricingSolution: its journeys, its
        /// per-passenger pricing infos with their passenger codes, and their booking infos. It then
        /// calls BindSegmentRefDetails, which needs dtNewJouney and dtBookingInfoClone, and
        /// BindFareInfoRule, which needs dtNewAirPrice, in that order.
        /// </summary>
        private void BindFlightDetails(string AirPriceSolId)
        {
            try
            {
                #region Bind Journey details

                // Clone runs before the null check, so a response without Journey elements throws
                // here. The catch below logs it and leaves the older per-solution tables in place.
                dtNewJouney = dtJourney.Clone();
                if (!object.Equals(dtJourney, null))
                {
                    for (int rowCount = 0; rowCount <= dtJourney.Rows.Count - 1; rowCount++)
                    {
                        if (dtJourney.Rows[rowCount]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                            dtNewJouney.ImportRow(dtJourney.Rows[rowCount]);
                    }
                }
                #endregion

                #region Bind Air priceInfo details
                dtNewAirPrice = dtAirPriceInfo.Clone();
                // An extra PassengerType column is added so the writer and the fare-total loop can
                // tell adult, child and infant rows apart.
                dtNewAirPrice.Columns.Add("PassengerType");
                int airPriceCount = 0;
                if (!object.Equals(dtAirPriceInfo, null))
                {
                    for (int count = 0; count < dtAirPriceInfo.Rows.Count; count++)
                    {
                        if (dtAirPriceInfo.Rows[count]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                        {
                            dtNewAirPrice.ImportRow(dtAirPriceInfo.Rows[count]);
                            try
                            {
                                // Looks up the passenger Code whose AirPricingInfo_Id matches the
                                // row just imported. airPriceCount indexes that row. First throws
                                // when no passenger row matches; that is logged and the row's type
                                // stays empty.
                                string passcount = (from r in dtPassengerType.AsEnumerable()
                                                    where r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString())
                                                    select r.Field<string>("Code")).First();

                                dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = passcount;
                            }
                            catch (Exception Ex)
                            {
                                exceptionHandler.WriteApplicationError(Ex.StackTrace);
                            }
                            airPriceCount++;
                        }
                    }
                }
                #endregion

                // Keeps the BookingInfo rows whose AirPricingInfo_Id belongs to this solution. A
                // segment priced for several passenger types therefore appears once per type.
                dtBookingInfoClone = dtBookingInfo.Clone();

                for (int a = 0; a < dtNewAirPrice.Rows.Count; a++)
                {
                    for (int b = 0; b < dtBookingInfo.Rows.Count; b++)
                    {
                        if (dtNewAirPrice.Rows[a]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[b]["AirPricingInfo_Id"].ToString())
                            dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[b]);
                    }
                }
                BindSegmentRefDetails();
                BindFareInfoRule();

            }
            catch (Exception Ex)
            {
                exceptionHandler.WriteApplicationError(Ex.StackTrace);

            }
        }

        //Bindout segment details
        private void BindSegmentRefDetails()
        {
            try
            {
                #region Bind segment Reference Details

                // BindSegmentRefDetails rebuilds the segment tables for the current solution: it
                // selects segment references by journey, finds the matching segments, splits them
                // by Group into outbound and return, sorts each by DepartureTime, and adds booking
                // codes and terminals.
                dtNewAirSegmentRef = dtAirSegmentRef.Clone();
                DataView dw1, dw2;
                int DepartCount = 0, ReturnCount = 0;
                int count=0;

                #region segmentref

                // Collects the AirSegmentRef rows of every journey of this solution by matching
                // Journey_Id.
                for (count = 0; count < dtNewJouney.Rows.Count; count++)
                {
                    for (int g = 0; g < dtAirSegmentRef.Rows.Count; g++)
                    {
                        if (dtAirSegmentRef.Rows[g]["Journey_Id"].ToString() == dtNewJouney.Rows[count]["Journey_Id"].ToString())
                            dtNewAirSegmentRef.ImportRow(dtAirSegmentRef.Rows[g]);
                    }
                }

                #endregion

                dtNewAirSeg = dtAirSegment.Clone();
                // Matches segments by Key. A segment referenced by two journeys is imported twice.
                for (int j = 0; j < dtNewAirSegmentRef.Rows.Count; j++)
                {
                    for (int k = 0; k < dtAirSegment.Rows.Count; k++)
                    {
                        if (dtAirSegment.Rows[k]["Key"].ToString() == dtNewAirSegmentRef.Rows[j]["Key"].ToString())
                            dtNewAirSeg.ImportRow(dtAirSegment.Rows[k]);

                    }
                }
                #region New Code

                dtDepartFlight = dtNewAirSeg.Clone();
                dtReturnFlight = dtNewAirSeg.Clone();

                int j1 = 0;
                // j1 never advances because each pass removes the row at index 0. The loop drains
                // dtNewAirSeg, sending Group "0" rows outbound and all others to return, and stops
                // when the table is empty.
                while (j1 < dtNewAirSeg.Rows.Count)
                {
                    if (dtNewAirSeg.Rows.Count > 0)
                    {
                        if (dtNewAirSeg.Rows[j1]["Group"].ToString() == "0")
                        {
                            dtDepartFlight.ImportRow(dtNewAirSeg.Rows[j1]);
                            dtNewAirSeg.Rows.RemoveAt(j1);
                            dtNewAirSeg.AcceptChanges();
                        }

                        else
                        {
                            dtReturnFlight.ImportRow(dtNewAirSeg.Rows[j1]);
                            dtNewAirSeg.Rows.RemoveAt(j1);
                            dtNewAirSeg.AcceptChanges();
                        }
                    }
                }

                // The sort is on the DepartureTime strings as read by ReadXml, so order follows
                // text comparison. That matches time order when the timestamps share one format
                // and offset.
                dw1 = dtDepartFlight.DefaultView;
                dw1.Sort = "DepartureTime asc";
                dtDepartFlight = dw1.ToTable();

                dw2 = dtReturnFlight.DefaultView;
                dw2.Sort = "DepartureTime asc";
                dtReturnFlight = dw2.ToTable();

               
                // Adding columns after ToTable gives the sorted copies the columns that the writer
                // reads unconditionally.
                dtDepartFlight.Columns.Add("BookingCounts");
                dtReturnFlight.Columns.Add("BookingCounts");


                dtDepartFlight.Columns.Add("BookingCode");
                dtReturnFlight.Columns.Add("BookingCode");



                #region New Code for Bookinginfo details
                // Copies BookingCode onto each segment by matching the segment Key to SegmentRef.
                // When several pricing infos book the same segment, the last match wins.
                for (int a = 0; a < dtDepartFlight.Rows.Count; a++)
                {
                    for (int b = 0; b < dtBookingInfoClone.Rows.Count; b++)
                    {
                        if (dtDepartFlight.Rows[a]["Key"].ToString() == dtBookingInfoClone.Rows[b]["SegmentRef"].ToString())
                        {
                            dtDepartFlight.Rows[a]["BookingCode"] = dtBookingInfoClone.Rows[b]["BookingCode"].ToString();
                            dtDepartFlight.AcceptChanges();
                        }
                    }
                }

                for (int a = 0; a < dtReturnFlight.Rows.Count; a++)
                {
                    for (int b = 0; b < dtBookingInfoClone.Rows.Count; b++)
                    {
                        if (dtReturnFlight.Rows[a]["Key"].ToString() == dtBookingInfoClone.Rows[b]["SegmentRef"].ToString())
                        {
                            dtReturnFlight.Rows[a]["BookingCode"] = dtBookingInfoClone.Rows[b]["BookingCode"].ToString();
                            dtReturnFlight.AcceptChanges();
                        }
                    }
                }

                #endregion

                #endregion

                #region Bind Flight Details

               
                // The segment tables take the FlightDetails schema, plus FlightNumber and Carrier
                // copied from the owning segment.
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

                DepartCount = 0;
                ReturnCount = 0;
                // Each outbound segment is matched to its FlightDetailsRef rows by AirSegment_Id,
                // and those to FlightDetails rows by Key. DepartCount points at the row just
                // imported. Terminal values are copied back to the segment row, and the last
                // detail wins when there are several.
                for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
                {
                    for (int k = 0; k < dtFlightDetailsRef.Rows.Count; k++)
                    {
                        if (dtFlightDetailsRef.Rows[k]["AirSegment_Id"].ToString() == dtDepartFlight.Rows[j]["AirSegment_Id"].ToString())
                        {
                            for (int m = 0; m < dtFlightDetails.Rows.Count; m++)
                            {
                                if (dtFlightDetails.Rows[m]["Key"].ToString() == dtFlightDetailsRef.Rows[k]["Key"].ToString())
                                {
                                    dtDepartFlight_Segment.ImportRow(dtFlightDetails.Rows[m]);
                                    dtDepartFlight_Segment.Rows[DepartCount]["FlightNumber"] = dtDepartFlight.Rows[j]["FlightNumber"].ToString();
                                    dtDepartFlight_Segment.Rows[DepartCount]["Carrier"] = dtDepartFlight.Rows[j]["Carrier"].ToString();

                                     if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                            {
                                                dtDepartFlight.Rows[j]["OriginTerminal"] = dtDepartFlight_Segment.Rows[DepartCount]["OriginTerminal"];
                                            }
                                            if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                            {
                                                dtDepartFlight.Rows[j]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[DepartCount]["DestinationTerminal"];
                                            }
                                    DepartCount++;
                                }
                            }
                        }
                    }
                }

                // Same matching as for the outbound leg, using ReturnCount to track the row just
                // imported into the return table.
                for (int j = 0; j < dtReturnFlight.Rows.Count; j++)
                {
                    for (int k = 0; k < dtFlightDetailsRef.Rows.Count; k++)
                    {
                        if (dtFlightDetailsRef.Rows[k]["AirSegment_Id"].ToString() == dtReturnFlight.Rows[j]["AirSegment_Id"].ToString())
                        {
                            for (int m = 0; m < dtFlightDetails.Rows.Count; m++)
                            {
                                if (dtFlightDetails.Rows[m]["Key"].ToString() == dtFlightDetailsRef.Rows[k]["Key"].ToString())
                                {
                                    dtReturnFlight_Segment.ImportRow(dtFlightDetails.Rows[m]);
                                    dtReturnFlight_Segment.Rows[ReturnCount]["FlightNumber"] = dtReturnFlight.Rows[j]["FlightNumber"].ToString();
                                    dtReturnFlight_Segment.Rows[ReturnCount]["Carrier"] = dtReturnFlight.Rows[j]["Carrier"].ToString();
                                     if (dtReturnFlight_Segment.Columns.Contains("OriginTerminal"))
                                            {
                                                dtReturnFlight.Rows[j]["OriginTerminal"] = dtReturnFlight_Segment.Rows[ReturnCount]["OriginTerminal"];
                                            }
                                            if (dtReturnFlight_Segment.Columns.Contains("DestinationTerminal"))
                                            {
                                                dtReturnFlight.Rows[j]["DestinationTerminal"] = dtReturnFlight_Segment.Rows[ReturnCount]["DestinationTerminal"];
                                            }
                                    ReturnCount++;
                                }
                            }
                        }
                    }
                }
                #endregion
                #endregion
            }
            catch (Exception Ex)
            {
                exceptionHandler.WriteApplicationError(Ex.StackTrace);
            }

        }

        
        //Bindout Fareinfo and fareRuleKey details
        private void BindFareInfoRule()
        {
            try
            {
                #region FareInfoRef
                // BindFareInfoRule gathers the FareInfoRef rows of this solution's pricing infos,
                // the FareRuleKey rows that point at those refs, and a FareType for each, which it
                // derives from the FareInfo PrivateFare value.
                dtNewFareInfoRef = dtFareInfoRef.Clone();
                for (int k = 0; k < dtNewAirPrice.Rows.Count; k++)
                {
                    for (int l = 0; l < dtFareInfoRef.Rows.Count; l++)
                    {
                        if (dtFareInfoRef.Rows[l]["AirPricingInfo_Id"].ToString() == dtNewAirPrice.Rows[k]["AirPricingInfo_Id"].ToString())
                            dtNewFareInfoRef.ImportRow(dtFareInfoRef.Rows[l]);
                    }
                }
                #endregion

                #region FareRuleKey
                // A new table with string columns named like those of the FareRuleKey table, so
                // that ImportRow fills them. FareType is added afterwards and set below.
                dtNewFareRuleKeyInfo = new DataTable();
                dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(string));
                dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(string));
                dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(string));
                dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(string));

                for (int m = 0; m < dtNewFareInfoRef.Rows.Count; m++)
                {
                    for (int n = 0; n < dtFareRuleKey.Rows.Count; n++)
                    {
                        // The "key" lookup resolves to the Key column through the case-insensitive
                        // fallback of DataRow indexing.
                        if (dtFareRuleKey.Rows[n]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[m]["key"].ToString())
                        {
                            dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[n]);
                            dtNewFareRuleKeyInfo.AcceptChanges();
                        }
                    }
                }
                #endregion

                try
                {
                    #region FareType
                    // Rule row i is paired with FareInfoRef row i, so this relies on both tables
                    // lining up by position. An index error is caught by the inner try and leaves
                    // the remaining FareType values unset.
                    dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(string));
                    for (int i = 0; i < dtNewFareRuleKeyInfo.Rows.Count; i++)
                    {
                        for (int j = 0; j < dtFareInfo.Rows.Count; j++)
                        {
                            if (dtFareInfo.Rows[j]["Key"].ToString() == dtNewFareInfoRef.Rows[i]["key"].ToString())
                            {
                                if (dtFareInfo.Columns.Contains("PrivateFare"))
                                {
                                    // Only the exact text "PrivateFare" marks a private fare. Any
                                    // other value, or a FareInfo table without that column, gives
                                    // "PublicFaresOnly".
                                    if (dtFareInfo.Rows[j]["PrivateFare"].ToString() == "PrivateFare")
                                        dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PrivateFaresOnly";
                                    else
                                        dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PublicFaresOnly";
                                }
                                else
                                    dtNewFareRuleKeyInfo.Rows[i]["FareType"] = "PublicFaresOnly";
                            }

                        }
                    }
                    #endregion
                }
                catch (Exception Ex)
                {
                }
            }
            catch (Exception Ex)
            {
                exceptionHandler.WriteApplicationError(Ex.StackTrace);
            }
        }
        //To create JetRadar masterxml string
       
        private void createJetRadarMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc,string arrivalCode)
        {
            // createJetRadarMasterXml turns one priced itinerary into a <variant> with its price,
            // currency, an encrypted landing URL and one <segment> per leg, and appends it to
            // momondoMasterXmlStr. The fee string is rebuilt from the total on every call.
            feeStr = "";
            landingUrlStr = "";
            encryptUrlStr = "";
            feeStr = getFeesString(momondoTotAmt);
            // The encrypted query holds the website id, user hit, index id, cabin code and
            // destination. For example: websiteId=N&userHit=H&indexId=tp_7&cabinClass=Y&desCode=D.
            encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinCode + "&desCode=" + arrivalCode);
            landingUrlStr = landingUrl + encryptUrlStr;

            // For marketing media "IM", the variant starts with an <img> taken from the
            // companyLogo setting. Any other value leaves it out.
            if (marketingMediaXmlfunc.ToString() == "IM")
            {

                momondoMasterXmlStr = momondoMasterXmlStr + "<variant><img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><url>" + landingUrlStr + "</url><seats></seats><isCharter>false</isCharter><commission>0</commission><segment>" + momondoDepSegmentStr + "</segment>";
            }

            else
            {
                momondoMasterXmlStr = momondoMasterXmlStr + "<variant><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><url>" + landingUrlStr + "</url><seats></seats><isCharter>false</isCharter><commission>0</commission><segment>" + momondoDepSegmentStr + "</segment>";
            }

            // A non-empty return string adds a second <segment>. Otherwise the variant closes
            // after the outbound one.
            if (momondoRetSegmentStr != "")
                momondoMasterXmlStr = momondoMasterXmlStr + "<segment>" + momondoRetSegmentStr + "</segment></variant>";
            else
                momondoMasterXmlStr = momondoMasterXmlStr + "</variant>";
        }
        //To get payment Break-Up string
        private string getFeesString(string momondoTotAmt)
        {
            // cardType is a comma-separated list of "name-percent" entries, and each one needs a
            // '-'. For each entry, the fee is the percent of the total, rounded to two places and
            // capped at cardMaxCharge. For example, 2.5 on 400 gives 10.00, or the cap when it is
            // lower.
            string[] cardTypeArray = ConfigurationManager.AppSettings["cardType"].ToString().Split(',');

            for (int fArray = 0; fArray < cardTypeArray.Length; fArray++)
            {

                string[] fcard = cardTypeArray[fArray].Split('-');

                // Math.Round on decimal uses banker's rounding by default, so a fee of exactly
                // 0.125 becomes 0.12, not 0.13.
                string fee = Math.Round(((decimal.Parse(fcard[1].ToString()) / 100) * decimal.Parse(momondoTotAmt.ToString())), 2).ToString();

                if (decimal.Parse(fee) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
                    feeStr = feeStr + "<fee><paymentName>" + fcard[0].ToString() + "</paymentName><amount>" + fee + "</amount></fee>";
                else
                    feeStr = feeStr + "<fee><paymentName>" + fcard[0].ToString() + "</paymentName><amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";

            }

            return feeStr;
        }

        //To get Airlinewise
        public string GetAirlineResponse(string DepartCode,string ArrivalCode,string DepartDate,string returndate,string cabinCode,int adtcount,int chdcount,int infcount, string marketingMediaTPMasterXml,string journeyType,string userHit=null,string currency=null)
        {
            // GetAirlineResponse restarts the feed and appends one variant per stored offline-fare
            // row for each airline saved in session by GetMaster_tp. Markups are zero, so each
            // price is just fare times count per passenger type. Any exception returns "" and
            // drops what was built.
            momondoMasterXmlStr = "";

            Hashtable htairline = new Hashtable();
            DataTable dtcopy = new DataTable();
            DataTable dtoff = new DataTable();

            // The account number comes from the jetRadarAccountNo setting, not from a caller
            // argument, and it is used both for the lookup and as the fallback website id.
            string accountNo = ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString();

            // The user hit, currency and website id are filled only when empty, so values set by
            // an earlier GetMaster_tp on the same instance take priority over these arguments.
            if (string.IsNullOrEmpty(userHitStr))
            {
                userHitStr = userHit;
            }
            if (string.IsNullOrEmpty(currencyCode))
                currencyCode = currency;
            cabinCode = cabinCode;
            if (string.IsNullOrEmpty(landingWebsiteId))
                landingWebsiteId = "websiteId=" + accountNo;
            // This replaces the jetRadarlandingUrl value that GetMaster_tp set, so the offline
            // variants point at the "landingUrl" setting.
            landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();


            dtoff = offlineToOnline.GetDetailsOfAirlines(DepartCode,ArrivalCode,DepartDate,cabinCode,accountNo);

            // "as" yields null when the session has no carrier table. If stored rows exist,
            // reading Keys then throws, and the method returns "".
            htairline = System.Web.HttpContext.Current.Session["airine"] as Hashtable;

            try
            {

                #region HashTable
                if (!object.Equals(dtoff, null))
                {
                    if (dtoff.Rows.Count > 0)
                    {

                        // Hashtable keys come back in no guaranteed order, so the airlines'
                        // variants may not follow the order of the original carrier list.
                        IEnumerator e = htairline.Keys.GetEnumerator();
                        while (e.MoveNext())
                        {
                            object key = e.Current;

                            string flightdetaisStr = "", retflightdetaisStr = "";

                            var entryev = from s in dtoff.AsEnumerable()
                                          where s.Field<string>("Airline Code") == htairline[key].ToString()
                                          select s;
                            // An airline with no rows empties dtcopy, so nothing is emitted for it.
                            if (entryev.Any())
                            {
                                // CopyToDataTable throws on an empty sequence, which is why the
                                // empty case uses a schema-only clone instead.
                                dtcopy = entryev.CopyToDataTable();
                            }
                            else
                            {
                                dtcopy = dtoff.Clone();
                            }

                            if (dtcopy.Rows.Count > 0)
                            {
                                for (int price = 0; price < dtcopy.Rows.Count; price++)
                                {
                                    retflightdetaisStr = "";
                                    flightdetaisStr = "";


                                    // Each stored row carries its own cabin. The one-letter code
                                    // is mapped back to the name and the three-letter code; for
                                    // example, "Y" gives "Economy" and "ECO".
                                    cabinCode = dtcopy.Rows[price]["Cabin Class Code"].ToString();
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

                                    #region d- values

                                    // Convert.ToDateTime parses with the thread's en-GB culture
                                    // set in the constructor.
                                    DateTime departLeg0Date = Convert.ToDateTime(DepartDate);

                                    int departLeg0DayCount = 0;
                                    // Arrival dates are built from day offsets. Leg 0 arrives on
                                    // the departure date plus d_dayCount_0, and leg 1 departs on
                                    // that date and arrives d_dayCount_1 days later. For example,
                                    // offsets 1 and 0 make both legs arrive one day after the
                                    // departure date.
                                    if (dtcopy.Rows[price]["d_dayCount_0"].ToString() != "")
                                        departLeg0DayCount = int.Parse(dtcopy.Rows[price]["d_dayCount_0"].ToString());

                                    DateTime departLeg0ArrDate = departLeg0Date.AddDays(departLeg0DayCount);

                                    if (!string.IsNullOrEmpty(dtcopy.Rows[price]["d_airline_0"].ToString()))
                                    {
                                        flightdetaisStr = flightdetaisStr + "<flight><operatingCarrier>" + dtcopy.Rows[price]["d_airline_0"].ToString() + "</operatingCarrier><marketingCarrier>" + dtcopy.Rows[price]["d_airline_0"].ToString() + "</marketingCarrier><number>" + dtcopy.Rows[price]["d_flightNumber_0"].ToString() + "</number><departure>" + dtcopy.Rows[price]["d_origin_0"].ToString() + "</departure><departureDate>" + departLeg0Date.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtcopy.Rows[price]["d_departTime_0"].ToString().Trim() + "</departureTime><arrival>" + dtcopy.Rows[price]["d_destination_0"].ToString() + "</arrival><arrivalDate>" + departLeg0ArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtcopy.Rows[price]["d_arrivalTime_0"].ToString().Trim() + "</arrivalTime><equipment>" + dtcopy.Rows[price]["d_equipment_0"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                                    }
                                    // A DataRow field holds DBNull, not null, when empty, so this
                                    // check always passes. The inner "" test is what skips an
                                    // empty second leg. A missing column throws.
                                    if (!object.Equals(dtcopy.Rows[price]["d_airline_1"], null))
                                    {
                                        if (dtcopy.Rows[price]["d_airline_1"].ToString() != "")
                                        {
                                            int departLeg1DayCount = 0;
                                            if (dtcopy.Rows[price]["d_dayCount_1"].ToString() != "")
                                                departLeg1DayCount = int.Parse(dtcopy.Rows[price]["d_dayCount_1"].ToString());

                                            DateTime departLeg1ArrDate = departLeg0ArrDate.AddDays(departLeg1DayCount);

                                            flightdetaisStr = flightdetaisStr + "<flight><operatingCarrier>" + dtcopy.Rows[price]["d_airline_1"].ToString() + "</operatingCarrier><marketingCarrier>" + dtcopy.Rows[price]["d_airline_1"].ToString() + "</marketingCarrier><number>" + dtcopy.Rows[price]["d_flightNumber_1"].ToString() + "</number><departure>" + dtcopy.Rows[price]["d_origin_1"].ToString() + "</departure><departureDate>" + departLeg0ArrDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtcopy.Rows[price]["d_departTime_1"].ToString().Trim() + "</departureTime><arrival>" + dtcopy.Rows[price]["d_destination_1"].ToString() + "</arrival><arrivalDate>" + departLeg1ArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtcopy.Rows[price]["d_arrivalTime_1"].ToString().Trim() + "</arrivalTime><equipment>" + dtcopy.Rows[price]["d_equipment_1"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                                        }
                                    }

                                    #endregion
                                    #region a-values

                                    // Return legs are built only for journey type "R", from
                                    // returndate and the a_ columns, using the same day-offset
                                    // rules as the outbound legs.
                                    if (journeyType == "R")
                                    {
                                        int returnLeg0DayCount = 0;

                                        DateTime returnLeg0Date = Convert.ToDateTime(returndate);

                                        if (dtcopy.Rows[price]["a_dayCount_0"].ToString() != "")
                                            returnLeg0DayCount = int.Parse(dtcopy.Rows[price]["a_dayCount_0"].ToString());

                                        DateTime returnLeg0ArrDate = returnLeg0Date.AddDays(returnLeg0DayCount);

                                        if (!string.IsNullOrEmpty(dtcopy.Rows[price]["a_airline_0"].ToString()))
                                        {
                                            retflightdetaisStr = retflightdetaisStr + "<flight><operatingCarrier>" + dtcopy.Rows[price]["a_airline_0"].ToString() + "</operatingCarrier><marketingCarrier>" + dtcopy.Rows[price]["a_airline_0"].ToString() + "</marketingCarrier><number>" + dtcopy.Rows[price]["a_flightNumber_0"].ToString() + "</number><departure>" + dtcopy.Rows[price]["a_origin_0"].ToString() + "</departure><departureDate>" + returnLeg0Date.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtcopy.Rows[price]["a_departTime_0"].ToString().Trim() + "</departureTime><arrival>" + dtcopy.Rows[price]["a_destination_0"].ToString() + "</arrival><arrivalDate>" + returnLeg0ArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtcopy.Rows[price]["a_arrivalTime_0"].ToString().Trim() + "</arrivalTime><equipment>" + dtcopy.Rows[price]["a_equipment_0"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight> ";

                                        }
                                        if (!object.Equals(dtcopy.Rows[price]["a_airline_1"], null))
                                        {
                                            if (dtcopy.Rows[price]["a_airline_1"].ToString() != "")
                                            {

                                                int returnLeg1DayCount = 0;

                                                if (dtcopy.Rows[price]["a_dayCount_1"].ToString() != "")
                                                    returnLeg1DayCount = int.Parse(dtcopy.Rows[price]["a_dayCount_1"].ToString());

                                                DateTime returnLeg1ArrDate = returnLeg0ArrDate.AddDays(returnLeg1DayCount);

                                                retflightdetaisStr = retflightdetaisStr + "<flight><operatingCarrier>" + dtcopy.Rows[price]["a_airline_1"].ToString() + "</operatingCarrier><marketingCarrier>" + dtcopy.Rows[price]["a_airline_1"].ToString() + "</marketingCarrier><number>" + dtcopy.Rows[price]["a_flightNumber_1"].ToString() + "</number><departure>" + dtcopy.Rows[price]["a_origin_1"].ToString() + "</departure><departureDate>" + returnLeg0ArrDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtcopy.Rows[price]["a_departTime_1"].ToString().Trim() + "</departureTime><arrival>" + dtcopy.Rows[price]["a_destination_1"].ToString() + "</arrival><arrivalDate>" + returnLeg1ArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtcopy.Rows[price]["a_arrivalTime_1"].ToString().Trim() + "</arrivalTime><equipment>" + dtcopy.Rows[price]["a_equipment_1"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin><baggage></baggage><handbags></handbags> <baggageRecheck>false</baggageRecheck><fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight> ";
                                            }
                                        }
                                    }
                                    #endregion


                                    // cabinCode is cleared after the fragments are built, so the
                                    // landing URL encrypted for this row carries an empty
                                    // cabinClass.
                                    cabinCode = "";
                                    adtCount = adtcount;
                                    chdCount = chdcount;
                                    infCount = infcount;

                                    // Convert.ToDecimal on an empty string throws FormatException,
                                    // so every row needs Fare, ChdFare and InfFare values.
                                    // Otherwise the whole method returns "".
                                    adtOfflineFare = System.Convert.ToDecimal(dtcopy.Rows[price]["Fare"].ToString());
                                    chdOfflineFare = System.Convert.ToDecimal(dtcopy.Rows[price]["ChdFare"].ToString());
                                    infOfflineFare = System.Convert.ToDecimal(dtcopy.Rows[price]["InfFare"].ToString());

                                    string carrCon = dtcopy.Rows[price]["Airline Code"].ToString();
                                    string depDate = Convert.ToDateTime(DepartDate).ToString("dd/MM/yyyy");

                                    decimal decChdfare = 0;
                                    decimal decInffare = 0;

                                    int flightReqCount = 0;
                                   
                                    
                                    string carrConRetUp = "0";

                                    countryStr = markup_function.getCountryName(arrivalCode);
                                    if (countryStr != "")
                                    {
                                        countryStr = countryStr.Split('-')[1].ToString();
                                    }
                                    else
                                        countryStr = "0";



                                    string cultureTypeStr = "";

                                    // With the markups zeroed, the total is just fares times
                                    // counts. For example, 2 adults at 300 and 1 child at 200 give
                                    // 800.
                                    adtMarkup = 0;
                                    chdMarkup = 0;
                                    infMarkup = 0;

                                    string idValue = dtcopy.Rows[price]["Offer ID"].ToString();

                                    decimal totAmount = 0;

                                    totAmount = adtMarkup + (adtOfflineFare * adtCount);
                                    if (chdCount > 0)
                                    {
                                        totAmount = totAmount + chdMarkup + (chdOfflineFare * chdCount);
                                    }
                                    if (infCount > 0)
                                    {
                                        totAmount = totAmount + infMarkup + (infOfflineFare * infCount);
                                    }

                                    // Parsing and reformatting the offer id drops leading zeros,
                                    // so "0042" becomes "na_42". A non-numeric id throws.
                                    indexIdStr = "na_" + int.Parse(idValue).ToString();

                                    string indexIdnormal = dtcopy.Rows[price]["Airline Code"].ToString();

                                    createJetRadarMasterXml(flightdetaisStr, retflightdetaisStr, totAmount.ToString(), indexIdnormal, indexIdStr, marketingMediaTPMasterXml,arrivalCode);

                                }
                            }
                        }
                    }


                }
                #endregion

                // Returns every variant accumulated across all airlines and rows.
                momondoFinalMaster = momondoMasterXmlStr;

            }
            catch (Exception Ex)
            {
                momondoFinalMaster = "";
            }

            return momondoFinalMaster;
        }

        /// <summary>
        /// Looks up a destination type for a code or name fragment in the XML file named after its
        /// first letter, so a prefix of "abc" reads "xmlfiles/Destination/A.xml". Code prefix
        /// matches come first, then name matches, and the first type found is returned.
        /// </summary>
        public string GetTypeList(string prefixText)
        {

            // Substring(0, 1) needs at least one character, which the callers ensure with their
            // IsNullOrEmpty checks.
            string firstLetter = prefixText.Substring(0, 1).Trim().ToUpper();

            XElement xmlData = XElement.Load(HttpContext.Current.Server.MapPath("xmlfiles/Destination/" + firstLetter + ".xml"));
            IEnumerable<String> code = from x in xmlData.Elements("Destination")
                                       where ((string)x.Element("code").Value).ToUpper().StartsWith(prefixText.ToUpper())
                                       select (string)x.Element("type").Value;


            IEnumerable<String> name = from x in xmlData.Elements("Destination")
                                       where ((string)x.Element("DestinationName").Value).ToUpper().Contains(prefixText.ToUpper())
                                       select (string)x.Element("type").Value;

            // Concat keeps code matches ahead of name matches, so FirstOrDefault prefers a code
            // match.
            IEnumerable<String> e = code.Concat(name);

            if (e.Any())
            {

            }
            else
            {
                // With no match, the "NORESULT" entry is looked up in the same letter file and its
                // DestinationStr value is returned instead of a type.
                prefixText = "NORESULT";

                e = from noRes in xmlData.Elements("Destination")
                    where ((string)noRes.Element("code").Value).ToUpper().StartsWith(prefixText.ToUpper())
                    select (string)noRes.Element("DestinationStr").Value;

            }

            // FirstOrDefault gives null when even the fallback finds nothing, and ToString on null
            // throws NullReferenceException.
            string DestinationActivityCode = e.FirstOrDefault().ToString();

            return DestinationActivityCode;
        }

        #endregion
}
