using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using Travelport.UniversalApi.Connection.CSharp;
using zenvoTo;

/// <summary>
/// Methods pass data to each other through the fields below rather than through parameters or
/// return values. Anything one call leaves behind, such as xmlNameSuffix or momondoMasterXmlStr, is
/// still there for the next call on the same instance.
/// </summary>
public class TP_MasterXmlFunctionMulti
{
    ExceptionHandler exceptionHandler = new ExceptionHandler();
    /// <summary>
    /// Prepares the low fare search request in GetMaster_tp before tpConnection sends it.
    /// </summary>
    TravelPortCompressResult TravelCompress = new TravelPortCompressResult();
    CommonFunction commonFunction = new CommonFunction();
    /// <summary>
    /// Its Uri is set in the constructor from the tpUrl setting. GetMaster_tp handles both a null
    /// response and a SOAP fault from SendRequest.
    /// </summary>
    Connection tpConnection = new Connection();

    /// <summary>
    /// Search inputs copied in by GetMaster_tp. cabinClassStr is the cabin word passed to the
    /// search request, and GetAirlineResponse overwrites it for each offer row along with
    /// cabinClassCode.
    /// </summary>
    string xmlPath, Arr, Depart, depDate, retDate, jType, classCode, cabinClassCode, cabinClassStr = "", Adt, Chd, Inf, colorStr;
    /// <summary>
    /// Countdown of the segment rows still to be processed in getMasterAirDetailsNew. A layover gap
    /// is measured only while more than one row remains.
    /// </summary>
    int layOverDepart, layOverReturn;
    TimeSpan duration;
    /// <summary>
    /// day, hours and minutes hold one layover gap at a time. The LayOverTime and LayOverMinutes
    /// pairs add up hours and minutes separately across the gaps of one direction and are
    /// normalised after the loop.
    /// </summary>
    int hours, minutes, day, depLayOverTime, retLayOverTime, depLayOverMinutes, retLayOverMinutes;
    /// <summary>
    /// momondoTotAmt is the final price of the itinerary being written, as text; it is compared
    /// against 80 and passed to createJetRadarMasterXml. feeStr is cleared by
    /// createJetRadarMasterXml and then filled by getFeesString.
    /// </summary>
    string momondoTotAmt, momondoAirlineCode, momondoFinalMaster, feeStr;
    /// <summary>
    /// Replaced with a new DataSet every time a response file is read, so tables from an earlier
    /// response never mix with the current one.
    /// </summary>
    DataSet dataset = new DataSet();
    /// <summary>
    /// Each table holds one element type of the response in the layout DataSet.ReadXml infers:
    /// attributes become columns, and parent and child rows are linked by generated _Id columns
    /// (for example, Journey rows carry AirPricingSolution_Id). The dtNew* tables and the depart
    /// and return tables hold only the rows of the solution being written, and BindFlightDetails
    /// rebuilds them for each solution.
    /// </summary>
    DataTable dt = new DataTable(), dtAirPricingSolution = new DataTable(), dtJourney = new DataTable(), dtFareInfo = new DataTable(), dtAirSegment = new DataTable(),
            dtFlightDetails = new DataTable(), dtFlightDetailsRef = new DataTable(), dtAirPriceInfo = new DataTable(),
            dtAirSegmentRef = new DataTable(), dtNewJouney = new DataTable(), dtNewAirSegmentRef = new DataTable(), dtNewAirSeg = new DataTable(),
            dtDepartFlight = new DataTable(), dtReturnFlight = new DataTable(), dtFareInfoRef = new DataTable(),
            dtFareRuleKey = new DataTable(), dtNewFareInfoRef = new DataTable(), dtNewAirPrice = new DataTable(),
            dtNewFareRuleKeyInfo = new DataTable(), dtBookingCodeInfo = new DataTable(), dtConnection = new DataTable();
    /// <summary>
    /// dtPricingSolutionClone is the AirPricingSolution schema with decimal price columns.
    /// dtBookingInfoClone holds the BookingInfo rows of the price rows chosen for the current
    /// solution.
    /// </summary>
    DataTable dtPricingSolutionClone = new DataTable(), dtBookingInfo = new DataTable(), dtBookingInfoClone = new DataTable();
    DataTable dtTaxInfo = new DataTable();
    string miscCharges = "0.00", currencyCode;
    /// <summary>
    /// momondoMasterXmlStr is built by string concatenation, one variant at a time.
    /// GetAirlineResponse resets it to empty but GetMaster_tp does not, so on a new instance it
    /// stays null until the first variant is appended. countryStr holds the part of the
    /// getCountryName result after the dash, or "0".
    /// </summary>
    string momondoMasterXmlStr, landingUrl, landingUrlStr, landingWebsiteId, encryptUrlStr, userHitStr, departCode, arrivalCode, departDt, websiteId, returnDt, countryStr, cabinCode;
    /// <summary>
    /// FlightDetails rows for the current solution's air segments. BindSegmentRefDetails stamps
    /// each row with its parent segment's FlightNumber and Carrier.
    /// </summary>
    DataTable dtDepartFlight_Segment = new DataTable(), dtReturnFlight_Segment = new DataTable();
    /// <summary>
    /// Value returned by GetMaster_tp: the variant string, error text, or null.
    /// </summary>
    string flightBookingRes = "";
    int rowCount;
    /// <summary>
    /// The same id is written as the ItineraryDetails index attribute and put into the encrypted
    /// landing link, which ties the two together.
    /// </summary>
    string indexIdStr;

    DataSet dsMasterAirDetails = new DataSet();

    /// <summary>
    /// Encrypts the landing-page query string in createJetRadarMasterXml.
    /// </summary>
    Core.Common.Encrypt encrypt = new Core.Common.Encrypt();

    /// <summary>
    /// Flight and travel times in minutes, as the FlightTime and TravelTime values of the response
    /// give them.
    /// </summary>
    int depTravelTime = 0, retTravelTime = 0;

    /// <summary>
    /// Per-passenger markups filled by reference from getTotalMarkupWithMarkupType; totalMarkup
    /// receives that call's return value. GetAirlineResponse sets all three per-passenger markups
    /// to zero for offline offers.
    /// </summary>
    decimal adtMarkup = 0, chdMarkup = 0, infMarkup = 0, totalMarkup = 0;
    /// <summary>
    /// Passenger counts used to multiply markups and offline fares. GetMaster_tp and
    /// GetAirlineResponse each set them from their own arguments.
    /// </summary>
    int adtCount = 0, chdCount = 0, infCount = 0;

    /// <summary>
    /// Either empty or "_OFF". It is part of every request, response and master file name, so
    /// restricted and unrestricted searches keep separate files. Only GetMaster_tp sets it, and
    /// only ever to "_OFF", so once set it stays set for this instance.
    /// </summary>
    string xmlNameSuffix = "";


    /// <summary>
    /// Sets the thread culture to en-GB, so every decimal.Parse, Convert.ToDecimal and
    /// Convert.ToDateTime call in this class reads "." as the decimal point and takes date strings
    /// day first. Price and duration strings assembled as "hours.minutes" depend on this. It also
    /// makes ddd and MMM formats print English day and month names.
    /// </summary>
    public TP_MasterXmlFunctionMulti()
    {
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        CultureInfo c = new System.Globalization.CultureInfo("en-GB");
        Thread.CurrentThread.CurrentCulture = (System.Globalization.CultureInfo)(c);
        // The UI culture is set as well, so culture-sensitive lookups that use CurrentUICulture
        // follow the same locale.
        Thread.CurrentThread.CurrentUICulture = (System.Globalization.CultureInfo)(c);
        // Field initializers run before the constructor body, so tpUri already holds the tpUrl
        // setting here even though it is declared further down. If that setting is missing, tpUri
        // is null and this line throws, and the instance is never created.
        tpConnection.Uri = new Uri(tpUri.ToString());
    }

    /// <summary>
    /// Supplies the destination country name and the per-passenger markups used by
    /// getMasterAirDetails and GetAirlineResponse.
    /// </summary>
    Markup_Function markup_function = new Markup_Function();

    /// <summary>
    /// This function is used to call the low fare search function of Travelport
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass,
        int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit,
        string marketingMedia, string accountNo, string currency, Hashtable hashSearchDetails, bool? isonlyPermittedCarrier = null)
    {
        // The arguments are copied into fields because getMasterAirDetails, the markup call and
        // createJetRadarMasterXml read them from there rather than through parameters.
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        websiteId = accountNo.ToString();
        departDt = DepartDate;

        adtCount = AdtCount;
        chdCount = ChdCount;
        infCount = Infcount;

        returnDt = ReturnDate;

        cabinClassCode = cabinClass;
        // Reading the setting with ToString throws if landingUrl is not configured, and this
        // happens before any search is sent.
        landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString();
        // Start of the query string that createJetRadarMasterXml encrypts for the landing link.
        landingWebsiteId = "websiteId=" + accountNo.ToString();
        userHitStr = userHit;
        currencyCode = currency;

        // Maps the incoming cabin letter to two values: the word used in the search request, and
        // the one-letter code used for offline lookups, markups and the cabin element. C gives
        // Business and J, Y gives Economy and Y, F gives First and F. Any other value, including
        // null, gives PremiumEconomy and P.
        if (cabinClassCode == "C")
        {
            cabinClassStr = "Business";
            cabinCode = "J";
        }
        else if (cabinClassCode == "Y")
        {
            cabinClassStr = "Economy";
            cabinCode = "Y";
        }
        else if (cabinClassCode == "F")
        {
            cabinClassStr = "First";
            cabinCode = "F";
        }
        else
        {
            cabinClassStr = "PremiumEconomy";
            cabinCode = "P";
        }



        // A null list means the search request carries no airline restriction.
        List<string> listAirlines = null;

        // Restricted mode runs only when the caller passes true. It switches all file names to the
        // _OFF suffix and limits the search to the airlines found for this route, date, cabin and
        // account. The list is stored in the session under the key "airine" as a Hashtable keyed
        // 0, 1, 2 and so on, which GetAirlineResponse reads later. When no list is found, nothing
        // is stored.
        if (isonlyPermittedCarrier != null)
        {
            if ((bool)isonlyPermittedCarrier)
            {
                xmlNameSuffix = "_OFF";
                listAirlines = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);
                Hashtable htair = new Hashtable();

                if (!object.Equals(listAirlines, null))
                {
                    for (int i = 0; i < listAirlines.Count(); i++)
                    {
                        htair.Add(i, listAirlines[i]);
                    }
                    HttpContext.Current.Session["airine"] = htair;
                }
            }
        }
        // Looked up for every search, restricted or not, and passed with the request so the
        // request builder receives the account's airline codes.
        List<string> listAirlinesCode = offlineToOnline.FindListOfAirlinesCode(accountNo, null, null);

        // If a response is already saved under this name for the same journey type and suffix, it
        // is reused: no request is sent and the master is rebuilt from the file. This is the same
        // name the loop below saves responses under.
        bool isRS_Exists = false;
        if(File.Exists(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml"))
            isRS_Exists = true;

        // Three outcomes. A search is sent when restricted mode is off or an airline list was
        // found, provided no response is saved yet. Otherwise a saved response is parsed if it
        // exists. Otherwise, meaning restricted mode with no airlines and no saved file, the
        // method returns null.
        if ((isonlyPermittedCarrier != true || !object.Equals(listAirlines, null)) && !isRS_Exists)
        {
            // count allows exactly one retry. A null or fault response on the first pass sets
            // count to 1 and loops again; the same outcome on the second pass breaks out, leaving
            // the error text in flightBookingRes.
            int count = 0;
            while (true)
            {
                // After this call, the request is loaded from the W_Rq file named with the same
                // journeyType and suffix, so the name used here and the name loaded next must stay
                // in step.
                TravelCompress.SearchLowFare_MultiSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinClassStr, AdtCount,
                    ChdCount, Infcount, journeyType, xmlPath, listAirlines, listAirlinesCode, xmlNameSuffix, currency, hashSearchDetails);

                XmlDocument doc = new XmlDocument();
                doc.Load(xmlPath + "/01_1P_LowFareSearchReq_" + journeyType + "W_Rq" + xmlNameSuffix + ".xml");
                XmlDocument xdVresponse = tpConnection.SendRequest(doc);

                // No response at all. The error element is wrapped in MasterDetails only in this
                // case.
                if (object.Equals(xdVresponse, null))
                {
                    flightBookingRes = "<MasterDetails><faultError>Server error!!</faultError></MasterDetails>";
                    if (count == 0)
                    {
                        count++;
                        continue;
                    }
                    else
                        break;
                }

                // A SOAP fault is detected by searching the raw XML text for faultcode. The fault
                // is saved under the response name and read back, and the text of its faultstring
                // element becomes the result. That text is plain text, not XML.
                if (xdVresponse.InnerXml.ToString().Contains("<faultcode>"))
                {
                    xdVresponse.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");

                    XmlDocument vResponseForFaultstring = new XmlDocument();
                    vResponseForFaultstring.Load(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");

                    XmlNode root = vResponseForFaultstring.SelectSingleNode("//faultstring");
                    flightBookingRes = root.InnerText;

                    if (count == 0)
                    {
                        count++;
                        continue;
                    }
                    else
                        break;
                }
                else
                {
                    // getMasterAirDetails reads the response from disk, not from xdVresponse, so
                    // the save has to come first.
                    xdVresponse.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + journeyType + "W_res" + xmlNameSuffix + ".xml");
                    try
                    {
                        // A null marketingMedia throws here. The catch below turns that into the
                        // error element.
                        string marketingMediaMasterXmlGet = marketingMedia.ToString();
                        // getMasterAirDetails returns false only when its own catch ran. When it
                        // returns true, the out value is whatever momondoMasterXmlStr held.
                        if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(),
                            journeyType, xmlPath, out momondoFinalMaster, marketingMediaMasterXmlGet, accountNo))
                        {
                            // On a new instance where no itinerary was above 80,
                            // momondoMasterXmlStr is still null. Null passes this check, so null
                            // is returned rather than the error element.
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
                        // Only the stack trace is logged, not the exception message.
                        exceptionHandler.WriteApplicationError(ex.StackTrace);
                        flightBookingRes = "<faultError>Server error!!</faultError>";
                    }
                    // After a successful response, the loop ends whether or not parsing succeeded.
                    // Only a missing or fault response earns the retry.
                    break;
                }
            }
        }
        else if(isRS_Exists)
        {
            // Cached branch. There is no try block here, so an exception from
            // marketingMedia.ToString() reaches the caller. getMasterAirDetails still catches its
            // own errors.
            string marketingMediaMasterXmlGet = marketingMedia.ToString();
            if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(),
                journeyType, xmlPath, out momondoFinalMaster, marketingMediaMasterXmlGet, accountNo))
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
            // Restricted mode with no permitted airlines and no saved response: no search is made.
            flightBookingRes = null;
        }

        // One of: the concatenated variant string; a faultError fragment; the fault's faultstring
        // text; or null.
        return flightBookingRes;
    }

    /// <summary>
    /// This funtion is used to format the Travelport low fare search response into jet radar format 
    /// </summary>
    bool getMasterAirDetailsNew(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        // Declared outside the try so the catch can close the writer. Closing it after an error
        // leaves a partly written master file on disk.
        XmlTextWriter writer = null;
        try
        {
            dataset = new DataSet();
            momondoFinalMaster = "";

            // ReadXml infers the schema from the file. Table lookups below return null for any
            // element type that is absent from this response.
            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");

            if (!Equals(dataset, null))
            {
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

                // Clone copies only the schema, so the three price columns can be retyped to
                // decimal before any row is added. A column's DataType cannot be changed once the
                // table holds data.
                dtPricingSolutionClone = dtAirPricingSolution.Clone();
                dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);

                // Each price arrives as text with a three-letter currency prefix; for example,
                // GBP512.30 becomes 512.30 after Remove(0, 3). The stripped text is stored back
                // into the original string row and converted to decimal when the row is imported
                // into the clone. A value shorter than three characters makes Remove throw, which
                // ends the build through the outer catch.
                foreach (DataRow dr in dtAirPricingSolution.Rows)
                {
                    string totalPrice = dr["TotalPrice"].ToString().Remove(0, 3);
                    string basePrice = dr["BasePrice"].ToString().Remove(0, 3);
                    string taxPrice = dr["Taxes"].ToString().Remove(0, 3);
                    dr["TotalPrice"] = totalPrice;
                    dr["BasePrice"] = basePrice;
                    dr["Taxes"] = taxPrice;
                    dtPricingSolutionClone.ImportRow(dr);
                }

                // From here on, TotalPrice in dtAirPricingSolution has no prefix. The
                // AirPricingInfo prices in dtNewAirPrice still carry their prefix and are stripped
                // at the point where they are written.
                dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();

                // A null encoding makes XmlTextWriter write UTF-8. An existing file of the same
                // name is overwritten.
                writer = new XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                writer.Formatting = System.Xml.Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("MasterDetails");

                // One ItineraryDetails element is written per pricing solution, in the order the
                // solutions appear in the response.
                for (int count = 0; count < dtAirPricingSolution.Rows.Count; count++)
                {
                    string airPriceSolId = dtAirPricingSolution.Rows[count]["AirPricingSolution_Id"].ToString();
                    // Must run before any of the dtNew*, depart or return tables are read, because
                    // it rebuilds them for this solution.
                    BindFlightDetails(airPriceSolId);

                    writer.WriteStartElement("ItineraryDetails");
                    // The id is the generated AirPricingSolution_Id, for example tp_3.
                    writer.WriteAttributeString("index", "tp_" + airPriceSolId);

                    writer.WriteStartElement("AdtCount");
                    writer.WriteString(Adt);
                    writer.WriteEndElement();

                    writer.WriteStartElement("AdtBaseFare");
                    // dtNewAirPrice rows are read by position. Row 0 is taken as the adult fare.
                    // Row 1 is the child fare when Chd is not "0" and otherwise the infant fare.
                    // Row 2 is the infant fare when both children and infants are present. This is
                    // correct only if the AirPricingInfo elements arrive in that passenger order.
                    writer.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                    writer.WriteEndElement();

                    writer.WriteStartElement("AdtTaxFees");
                    writer.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3).ToString());
                    writer.WriteEndElement();

                    writer.WriteStartElement("AdtMiscFees");
                    writer.WriteString("0.00");
                    writer.WriteEndElement();

                    // Counts come in as text, so only the exact string "0" counts as none. Empty
                    // elements are still written so every itinerary has the same element set.
                    if (Chd != "0")
                    {
                        writer.WriteStartElement("ChdCount");
                        writer.WriteString(Chd);
                        writer.WriteEndElement();

                        writer.WriteStartElement("ChdBaseFare");
                        writer.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ChdTaxFees");
                        writer.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ChdMiscFees");
                        writer.WriteString("0.00");
                        writer.WriteEndElement();
                    }
                    else
                    {
                        writer.WriteStartElement("ChdCount");
                        writer.WriteEndElement();

                        writer.WriteStartElement("ChdBaseFare");
                        writer.WriteEndElement();

                        writer.WriteStartElement("ChdTaxFees");
                        writer.WriteEndElement();

                        writer.WriteStartElement("ChdMiscFees");
                        writer.WriteEndElement();
                    }

                    if (Inf != "0")
                    {
                        writer.WriteStartElement("InfCount");
                        writer.WriteString(Inf);
                        writer.WriteEndElement();

                        // Picks the infant row index: 2 when a child row comes before it,
                        // otherwise 1.
                        if (Chd != "0")
                        {
                            writer.WriteStartElement("InfBaseFare");
                            writer.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfTaxFees");
                            writer.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3).ToString());
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("InfBaseFare");
                            writer.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfTaxFees");
                            writer.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                            writer.WriteEndElement();
                        }

                        writer.WriteStartElement("InfMiscFees");
                        writer.WriteString("0.00");
                        writer.WriteEndElement();
                    }
                    else
                    {
                        writer.WriteStartElement("InfCount");
                        writer.WriteEndElement();

                        writer.WriteStartElement("InfBaseFare");
                        writer.WriteEndElement();

                        writer.WriteStartElement("InfTaxFees");
                        writer.WriteEndElement();

                        writer.WriteStartElement("InfMiscFees");
                        writer.WriteEndElement();
                    }

                    writer.WriteStartElement("TotAmount");
                    // Already stripped of the currency prefix and converted to decimal during the
                    // retyping step.
                    writer.WriteString(dtAirPricingSolution.Rows[count]["TotalPrice"].ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("AirlineCode");
                    writer.WriteString(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("AirlineName");
                    writer.WriteString(commonFunction.GetAirlineCode(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()));
                    writer.WriteEndElement();
                    writer.WriteStartElement("DepartStopCount");
                    // Stop count is the number of flight-detail rows minus one. A direct flight
                    // gives 0.
                    writer.WriteString((dtDepartFlight_Segment.Rows.Count - 1).ToString());
                    writer.WriteEndElement();

                    if (dtReturnFlight.Rows.Count > 0)
                    {
                        writer.WriteStartElement("ReturnStopCount");
                        writer.WriteString((dtReturnFlight_Segment.Rows.Count - 1).ToString());
                        writer.WriteEndElement();
                    }
                    depTravelTime = 0;
                    // Both countdowns start at the number of segment rows. A gap to the next row
                    // is measured only while more than one row remains. With 3 rows, gaps are
                    // measured after rows 0 and 1 and skipped after row 2, which keeps the index
                    // dSegCount + 1 in range.
                    layOverDepart = dtDepartFlight_Segment.Rows.Count;
                    layOverReturn = dtReturnFlight_Segment.Rows.Count;

                    colorStr = "";
                    depLayOverTime = 0;
                    depLayOverMinutes = 0;

                    for (int dSegCount = 0; dSegCount < dtDepartFlight_Segment.Rows.Count; dSegCount++)
                    {
                        writer.WriteStartElement("DepartPaxRow");
                        writer.WriteAttributeString("Id", dSegCount.ToString());

                        writer.WriteStartElement("DepartAirlineCode");
                        writer.WriteString(dtDepartFlight_Segment.Rows[dSegCount]["Carrier"].ToString());
                        writer.WriteEndElement();

                        string deptAirlineStr = commonFunction.GetAirlineCode(dtDepartFlight_Segment.Rows[dSegCount]["Carrier"].ToString());
                        writer.WriteStartElement("DepartAirlineName");
                        writer.WriteString(deptAirlineStr);
                        writer.WriteEndElement();

                        string deptCityOriginNameStr = commonFunction.GetAirportName(dtDepartFlight_Segment.Rows[dSegCount]["Origin"].ToString());
                        writer.WriteStartElement("DepartDepCityName");
                        writer.WriteString(deptCityOriginNameStr);
                        writer.WriteEndElement();

                        writer.WriteStartElement("DepartDepCityCode");
                        writer.WriteString(dtDepartFlight_Segment.Rows[dSegCount]["Origin"].ToString());
                        writer.WriteEndElement();

                        // DateTimeOffset.Parse keeps the offset carried by the timestamp, so HH:mm
                        // prints the local clock time in that timestamp, not server time.
                        DateTimeOffset deptFlightDeptTime = DateTimeOffset.Parse(dtDepartFlight_Segment.Rows[dSegCount]["DepartureTime"].ToString());
                        writer.WriteStartElement("DepartDepTime");
                        writer.WriteString(deptFlightDeptTime.ToString("HH:mm"));
                        writer.WriteEndElement();
                        writer.WriteStartElement("DepartDepDate");
                        writer.WriteString(deptFlightDeptTime.ToString("ddd, dd MMM yyyy"));
                        writer.WriteEndElement();

                        writer.WriteStartElement("DepartDepFlightno");
                        writer.WriteString(dtDepartFlight_Segment.Rows[dSegCount]["FlightNumber"].ToString());
                        writer.WriteEndElement();

                        string deptDestinationStr = commonFunction.GetAirportName(dtDepartFlight_Segment.Rows[dSegCount]["Destination"].ToString());
                        writer.WriteStartElement("DepartArrCityName");
                        writer.WriteString(deptDestinationStr);
                        writer.WriteEndElement();

                        writer.WriteStartElement("DepartArrCityCode");
                        writer.WriteString(dtDepartFlight_Segment.Rows[dSegCount]["Destination"].ToString());
                        writer.WriteEndElement();

                        DateTimeOffset deptFlightArrTime = DateTimeOffset.Parse(dtDepartFlight_Segment.Rows[dSegCount]["ArrivalTime"].ToString());

                        writer.WriteStartElement("DepartArrTime");
                        writer.WriteString(deptFlightArrTime.ToString("HH:mm"));
                        writer.WriteEndElement();
                        writer.WriteStartElement("DepartArrDate");
                        writer.WriteString(deptFlightArrTime.ToString("ddd, dd MMM yyyy"));
                        writer.WriteEndElement();                        

                        writer.WriteStartElement("OriginTerminal");
                        writer.WriteString(dtDepartFlight_Segment.Rows[dSegCount]["OriginTerminal"].ToString());
                        writer.WriteEndElement();
                        writer.WriteStartElement("DestinationTerminal");
                        writer.WriteString(dtDepartFlight_Segment.Rows[dSegCount]["DestinationTerminal"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("TravelTime");
                        writer.WriteString(dtDepartFlight_Segment.Rows[dSegCount]["FlightTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        // Each row overwrites depTravelTime instead of adding to it. The
                        // DepartDuration written later is therefore the TravelTime of the last
                        // segment row.
                        depTravelTime = int.Parse(dtDepartFlight_Segment.Rows[dSegCount]["TravelTime"].ToString());

                        if (layOverDepart > 1)
                        {
                            DateTimeOffset currentFlightArrTime = DateTimeOffset.Parse(dtDepartFlight_Segment.Rows[dSegCount]["ArrivalTime"].ToString());
                            DateTimeOffset oNeFlightDeptTime = DateTimeOffset.Parse(dtDepartFlight_Segment.Rows[dSegCount + 1]["DepartureTime"].ToString());

                            day = 0; hours = 0; minutes = 0;

                            // Gap from this segment's arrival to the next one's departure. Whole
                            // days become hours, so 1 day 3 h 20 m gives 27 hours and 20 minutes.
                            TimeSpan ts = oNeFlightDeptTime.Subtract(currentFlightArrTime);
                            day = ts.Days;

                            if (day > 0)
                            {
                                hours = (day * 24) + ts.Hours;
                            }
                            else
                            {
                                hours = ts.Hours;
                            }

                            depLayOverTime = hours + depLayOverTime;

                            // Minutes are added up separately and can exceed 59. They are folded
                            // into hours after the loop.
                            minutes = ts.Minutes;
                            depLayOverMinutes = minutes + depLayOverMinutes;
                        }

                        layOverDepart--;
                    }

                    // Any parse error in this block is swallowed. colorStr then stays empty, and
                    // an empty DepStopDurationColor is written for multi-segment trips.
                    try
                    {
                        string minuteStr;
                        // Folds whole hours out of the minute total. Gaps of 1 h 50 m and 2 h 40 m
                        // give 3 hours and 90 minutes; 90 / 60 = 1.5, whole part 1, fraction 0.5,
                        // and 0.5 × 60 = 30. The total becomes 4 hours with minuteStr "30".
                        if (depLayOverMinutes >= 60)
                        {
                            double layOverInHours = depLayOverMinutes / 60.0;
                            decimal wholeLayOverHours = decimal.Parse(Math.Truncate(layOverInHours).ToString());
                            decimal layOverHourFraction = decimal.Parse(layOverInHours.ToString()) - wholeLayOverHours;

                            decimal leftLayOverMinutes = Math.Floor(layOverHourFraction * 60);
                            minuteStr = Math.Round(leftLayOverMinutes, 2).ToString();

                            depLayOverTime = (int)wholeLayOverHours + depLayOverTime;
                        }
                        else
                        {
                            minuteStr = depLayOverMinutes.ToString();
                        }

                        if (depLayOverTime != 0)
                        {
                            // Hours and minutes are joined as text into a decimal and sorted into
                            // bands: up to 4 gives "1", above 4 up to 8 gives "2", and above 8
                            // gives "3". Using the 4 h 30 m total above, the value is 4.30, which
                            // gives band "2". A total with no hours gives "1".
                            decimal depLayOverNum = decimal.Parse(depLayOverTime.ToString() + "." + minuteStr.ToString());

                            if (depLayOverNum <= 4)
                                colorStr = "1";
                            else if (depLayOverNum > 4 && depLayOverNum <= 8)
                                colorStr = "2";
                            else
                                colorStr = "3";
                        }
                        else
                            colorStr = "1";
                    }
                    catch (Exception)
                    {
                    }

                    // A single air segment has no layover, so its color is forced to "1" whatever
                    // the loop computed.
                    if (dtDepartFlight.Rows.Count > 1)
                    {
                        writer.WriteStartElement("DepStopDurationColor");
                        writer.WriteString(colorStr);
                        writer.WriteEndElement();
                    }
                    else
                    {
                        writer.WriteStartElement("DepStopDurationColor");
                        writer.WriteString("1");
                        writer.WriteEndElement();
                    }

                    // Minutes become hours and minutes; for example, 485 gives "8h 5m". Minutes
                    // are not zero-padded.
                    if (depTravelTime > 0)
                    {
                        double travelhoursDeptTime = depTravelTime / 60.0;
                        decimal wholeNumDeptTimeHrs = decimal.Parse(Math.Truncate(travelhoursDeptTime).ToString());
                        decimal depTimeSecMod = depTravelTime % 60;

                        writer.WriteStartElement("DepartDuration");
                        writer.WriteString(wholeNumDeptTimeHrs.ToString() + "h " + depTimeSecMod.ToString() + "m");
                        writer.WriteEndElement();
                    }
                    else
                    {
                        writer.WriteStartElement("DepartDuration");
                        writer.WriteString("0h 0m");
                        writer.WriteEndElement();
                    }

                    // Resets the shared scratch fields before the return direction, which repeats
                    // the depart computation on the return tables.
                    retTravelTime = 0;
                    colorStr = "";
                    retLayOverTime = 0;
                    retLayOverMinutes = 0;

                    for (int rSegCount = 0; rSegCount < dtReturnFlight_Segment.Rows.Count; rSegCount++)
                    {
                        writer.WriteStartElement("ReturnPaxRow");
                        writer.WriteAttributeString("Id", rSegCount.ToString());

                        writer.WriteStartElement("ReturnAirlineCode");
                        writer.WriteString(dtReturnFlight_Segment.Rows[rSegCount]["Carrier"].ToString());
                        writer.WriteEndElement();

                        string retAirlineStr = commonFunction.GetAirlineCode(dtReturnFlight_Segment.Rows[rSegCount]["Carrier"].ToString());
                        writer.WriteStartElement("ReturnAirlineName");
                        writer.WriteString(retAirlineStr);
                        writer.WriteEndElement();

                        string retCityOriginNameStr = commonFunction.GetAirportName(dtReturnFlight_Segment.Rows[rSegCount]["Origin"].ToString());
                        writer.WriteStartElement("ReturnDepCityName");
                        writer.WriteString(retCityOriginNameStr);
                        writer.WriteEndElement();

                        writer.WriteStartElement("ReturnDepCityCode");
                        writer.WriteString(dtReturnFlight_Segment.Rows[rSegCount]["Origin"].ToString());
                        writer.WriteEndElement();

                        DateTimeOffset retFlightDeptTime = DateTimeOffset.Parse(dtReturnFlight_Segment.Rows[rSegCount]["DepartureTime"].ToString());
                        writer.WriteStartElement("ReturnDepTime");
                        writer.WriteString(retFlightDeptTime.ToString("HH:mm"));
                        writer.WriteEndElement();
                        writer.WriteStartElement("ReturnDepDate");
                        writer.WriteString(retFlightDeptTime.ToString("ddd, dd MMM yyyy"));
                        writer.WriteEndElement();

                        writer.WriteStartElement("ReturnDepFlightno");
                        writer.WriteString(dtReturnFlight_Segment.Rows[rSegCount]["FlightNumber"].ToString());
                        writer.WriteEndElement();

                        string retArrivalStr = commonFunction.GetAirportName(dtReturnFlight_Segment.Rows[rSegCount]["Destination"].ToString());
                        writer.WriteStartElement("ReturnArrCityName");
                        writer.WriteString(retArrivalStr);
                        writer.WriteEndElement();

                        writer.WriteStartElement("ReturnArrCityCode");
                        writer.WriteString(dtReturnFlight_Segment.Rows[rSegCount]["Destination"].ToString());
                        writer.WriteEndElement();

                        DateTimeOffset retFlightArrTime = DateTimeOffset.Parse(dtReturnFlight_Segment.Rows[rSegCount]["ArrivalTime"].ToString());

                        writer.WriteStartElement("ReturnArrTime");
                        writer.WriteString(retFlightArrTime.ToString("HH:mm"));
                        writer.WriteEndElement();
                        writer.WriteStartElement("ReturnArrDate");
                        writer.WriteString(retFlightArrTime.ToString("ddd, dd MMM yyyy"));
                        writer.WriteEndElement();                        

                        writer.WriteStartElement("OriginTerminal");
                        writer.WriteString(dtReturnFlight_Segment.Rows[rSegCount]["OriginTerminal"].ToString());
                        writer.WriteEndElement();
                        writer.WriteStartElement("DestinationTerminal");
                        writer.WriteString(dtReturnFlight_Segment.Rows[rSegCount]["DestinationTerminal"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("TravelTime");
                        writer.WriteString(dtReturnFlight_Segment.Rows[rSegCount]["FlightTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                        // Overwritten per row, as on the depart side.
                        retTravelTime = int.Parse(dtReturnFlight_Segment.Rows[rSegCount]["TravelTime"].ToString());

                        if (layOverReturn > 1)
                        {
                            DateTimeOffset currentFlightArrTime = DateTimeOffset.Parse(dtReturnFlight_Segment.Rows[rSegCount]["ArrivalTime"].ToString());
                            DateTimeOffset oNeFlightDeptTime = DateTimeOffset.Parse(dtReturnFlight_Segment.Rows[rSegCount + 1]["DepartureTime"].ToString());

                            day = 0; hours = 0; minutes = 0;

                            TimeSpan ts = oNeFlightDeptTime.Subtract(currentFlightArrTime);
                            day = ts.Days;

                            if (day > 0)
                            {
                                hours = (day * 24) + ts.Hours;
                            }
                            else
                            {
                                hours = ts.Hours;
                            }

                            retLayOverTime = hours + retLayOverTime;

                            minutes = ts.Minutes;
                            retLayOverMinutes = minutes + retLayOverMinutes;
                        }

                        layOverReturn--;
                    }

                    try
                    {
                        string minuteStr;
                        // Same folding of minutes into hours as for the departure.
                        if (retLayOverMinutes >= 60)
                        {
                            double layOverInHours = retLayOverMinutes / 60.0;
                            decimal wholeLayOverHours = decimal.Parse(Math.Truncate(layOverInHours).ToString());
                            decimal layOverHourFraction = decimal.Parse(layOverInHours.ToString()) - wholeLayOverHours;

                            decimal leftLayOverMinutes = Math.Floor(layOverHourFraction * 60);
                            minuteStr = Math.Round(leftLayOverMinutes, 2).ToString();

                            retLayOverTime = (int)wholeLayOverHours + retLayOverTime;
                        }
                        else
                            minuteStr = retLayOverMinutes.ToString();

                        if (retLayOverTime != 0)
                        {
                            decimal retLayOverNum = decimal.Parse(retLayOverTime.ToString() + "." + minuteStr.ToString());

                            if (retLayOverNum <= 4)
                                colorStr = "1";
                            else if (retLayOverNum > 4 && retLayOverNum <= 8)
                                colorStr = "2";
                            else
                                colorStr = "3";
                        }
                        else
                            colorStr = "1";
                    }
                    catch (Exception)
                    {

                    }

                    // Return duration and color elements are written only when the solution has
                    // return air segments.
                    if (dtReturnFlight.Rows.Count > 0)
                    {
                        if (retTravelTime > 0)
                        {
                            double travelhoursRetTime = retTravelTime / 60.0;
                            decimal wholeNumRetTimeHrs = decimal.Parse(Math.Truncate(travelhoursRetTime).ToString());
                            decimal retTimeSecMod = retTravelTime % 60;

                            writer.WriteStartElement("ReturnDuration");
                            writer.WriteString(wholeNumRetTimeHrs.ToString() + "h " + retTimeSecMod.ToString() + "m");
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("ReturnDuration");
                            writer.WriteString("0h 0m");
                            writer.WriteEndElement();
                        }

                        if (dtReturnFlight.Rows.Count > 1)
                        {
                            writer.WriteStartElement("RetStopDurationColor");
                            writer.WriteString(colorStr);
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("RetStopDurationColor");
                            writer.WriteString("1");
                            writer.WriteEndElement();
                        }
                    }


                    int noRetFlight = dtReturnFlight.Rows.Count;

                    writer.WriteComment("Misc Details");
                    writer.WriteStartElement("MiscDetails");

                    // One DepartMiscDetails element per air segment, copying the segment's key,
                    // group, times, distance, equipment, availability and booking code into the
                    // itinerary.
                    for (int dReturnCount = 0; dReturnCount < dtDepartFlight.Rows.Count; dReturnCount++)
                    {
                        writer.WriteStartElement("DepartMiscDetails");
                        writer.WriteAttributeString("Id", dReturnCount.ToString());

                        writer.WriteStartElement("Key");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Key"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Group");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Group"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("DepartureTime");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["DepartureTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ArrivalTime");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["ArrivalTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("FlightTime");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["FlightTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Distance");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Distance"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ETicketability");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["ETicketability"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Equipment");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Equipment"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ChangeOfPlane");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["ChangeOfPlane"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ParticipantLevel");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["ParticipantLevel"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("OptionalServicesIndicator");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["OptionalServicesIndicator"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("AvailabilitySource");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["AvailabilitySource"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("BookingCounts");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["BookingCounts"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("BookingCode");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["BookingCode"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Origin");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Origin"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Destination");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Destination"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Carrier");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Carrier"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("FlightNumber");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["FlightNumber"].ToString());
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }


                    for (int rReturnCount = 0; rReturnCount < dtReturnFlight.Rows.Count; rReturnCount++)
                    {
                        writer.WriteStartElement("ReturnMiscDetails");
                        writer.WriteAttributeString("Id", rReturnCount.ToString());

                        writer.WriteStartElement("Key");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["Key"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Group");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["Group"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("DepartureTime");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["DepartureTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ArrivalTime");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["ArrivalTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("FlightTime");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["FlightTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Distance");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["Distance"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ETicketability");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["ETicketability"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Equipment");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["Equipment"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ChangeOfPlane");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["ChangeOfPlane"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ParticipantLevel");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["ParticipantLevel"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("OptionalServicesIndicator");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["OptionalServicesIndicator"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("AvailabilitySource");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["AvailabilitySource"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("BookingCounts");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["BookingCounts"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("BookingCode");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["BookingCode"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Origin");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["Origin"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Destination");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["Destination"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Carrier");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["Carrier"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("FlightNumber");
                        writer.WriteString(dtReturnFlight.Rows[rReturnCount]["FlightNumber"].ToString());
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }

                    // Keeps only distinct combinations of the three columns, because the same rule
                    // key can be imported once per passenger type. Only the first row is written.
                    // If there are no rows, Rows[0] throws and the whole build fails through the
                    // outer catch.
                    dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, new string[] { "FareRuleKey_Text", "FareInfoRef","FareType" });

                    writer.WriteStartElement("FareRuleKey");
                    writer.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                    writer.WriteEndElement();

                    writer.WriteStartElement("FareInfoRef");
                    writer.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                    writer.WriteEndElement();

                    writer.WriteStartElement("FareType");
                    writer.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                    writer.WriteEndElement();

                    // The first call closes MiscDetails and the second closes ItineraryDetails.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();

                // This method appends no variants itself, so the out value is whatever
                // momondoMasterXmlStr already held.
                momondoFinalMaster = momondoMasterXmlStr;
            }

            // Ends the ASP.NET session once the file is complete. Session items such as "airine"
            // stay readable for the rest of the current request.
            HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception ex)
        {
            // userHitStr is logged with the stack trace so the failure can be matched to a search.
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + ex.StackTrace);
            if (writer != null)
                writer.Close();

            momondoFinalMaster = "";
            return false;
        }
    }

    /// <summary>
    /// Per-passenger offline fares, filled by reference from ConvertOffline_Online or read from
    /// offer rows in GetAirlineResponse. isOnlineFare decides which pricing an itinerary is written
    /// with.
    /// </summary>
    decimal adtOfflineFare = 0, chdOfflineFare = 0, infOfflineFare = 0;
    bool isOnlineFare = true;
    /// <summary>
    /// Initialised before the constructor body runs, which is why the constructor can use it.
    /// </summary>
    string tpUri = System.Configuration.ConfigurationManager.AppSettings["tpUrl"];
    string gdsProvider = "1P";
    string targetBranch = "YOUR_TARGET_BRANCH";
    /// <summary>
    /// Shared helper for the permitted-airline lists, airline codes and offline offer tables.
    /// </summary>
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    /// <summary>
    /// Adult, child and infant totals (base plus taxes) for the current solution, passed to the
    /// markup call.
    /// </summary>
    decimal adtTotFare; decimal chdTotFare; decimal infTotFare;
    /// <summary>
    /// PassengerType rows, each linked to its AirPricingInfo by AirPricingInfo_Id.
    /// BindFlightDetails reads them to label price rows as ADT, CNN or INF.
    /// </summary>
    DataTable dtPassengerType = new DataTable();

    /// <summary>
    /// The builder that GetMaster_tp uses. It reads the saved response, then for each pricing
    /// solution binds its rows, optionally checks a stored offline fare, computes markups, chooses
    /// online or offline pricing, writes ItineraryDetails with grouped segment rows to
    /// MasterAirDetails_TP plus suffix, and appends a variant when the total is above 80. It
    /// returns false only when an exception reaches its catch; the writer is then closed and the
    /// out value is empty.
    /// </summary>
    bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        XmlTextWriter writer = null;
        try
        {
            // A new DataSet for each read, so no tables are kept from an earlier response.
            dataset = new DataSet();
            momondoFinalMaster = "";

            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_" + jType + "W_res" + xmlNameSuffix + ".xml");

            if (!Equals(dataset, null))
            {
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

                // Same retyping and prefix stripping as in getMasterAirDetailsNew. After this,
                // TotalPrice is a bare decimal, while AirPricingInfo prices keep their prefix.
                dtPricingSolutionClone = dtAirPricingSolution.Clone();
                dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);

                foreach (DataRow dr in dtAirPricingSolution.Rows)
                {
                    string totalPrice = dr["TotalPrice"].ToString().Remove(0, 3);
                    string basePrice = dr["BasePrice"].ToString().Remove(0, 3);
                    string taxPrice = dr["Taxes"].ToString().Remove(0, 3);
                    dr["TotalPrice"] = totalPrice;
                    dr["BasePrice"] = basePrice;
                    dr["Taxes"] = taxPrice;
                    dtPricingSolutionClone.ImportRow(dr);
                }

                dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();

                // Overwrites the master file for this suffix on every call.
                writer = new XmlTextWriter(xmlPath + "/MasterAirDetails_TP" + xmlNameSuffix + ".xml", null);
                writer.Formatting = System.Xml.Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("MasterDetails");

                // Keeps the part after the first dash of the country name; for example, "A-B"
                // gives "B". An empty result becomes "0". A non-empty result without a dash makes
                // Split(...)[1] throw, which ends the build.
                countryStr = markup_function.getCountryName(arrivalCode);

                if (countryStr != "")
                {
                    countryStr = countryStr.Split('-')[1].ToString();
                }
                else
                    countryStr = "0";



                for (int count = 0; count < dtAirPricingSolution.Rows.Count; count++)
                {
                    // Per-itinerary reset, so offline prices, totals and the index id of the
                    // previous solution do not carry over.
                    isOnlineFare = true;
                    adtOfflineFare = 0;
                    chdOfflineFare = 0;
                    infOfflineFare = 0;

                    momondoTotAmt = "";
                    momondoAirlineCode = "";
                    indexIdStr = "";

                    decimal countBasedMarkup = 0;

                    string airPriceSolId = dtAirPricingSolution.Rows[count]["AirPricingSolution_Id"].ToString();
                    BindFlightDetails(airPriceSolId);

                    // Stops for the offline check are air segments minus one, counted over every
                    // segment of the solution.
                    string depSegCount = (dtDepartFlight.Rows.Count - 1).ToString();

                    // After the DepartureTime sort, row 0 is the earliest segment, and its carrier
                    // is treated as the leading airline.
                    string leadingAirline = dtDepartFlight.Rows[0]["Carrier"].ToString();

                    // bool.Parse accepts only "true" or "false", in any letter case. A missing
                    // ShowOfflineFare setting or other text throws and ends the whole build.
                    if (bool.Parse(System.Configuration.ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                    {
                        string fareBasisCode = "";
                        string index = "0";

                        CheckOffline_OnlineFare offlineFareCheck = new CheckOffline_OnlineFare();

                        // Returns whether the online fare stands; the stored offline per-passenger
                        // fares come back through the ref arguments. An empty fare basis code and
                        // index 0 are passed, together with the first segment's booking code.
                        isOnlineFare = offlineFareCheck.ConvertOffline_Online(departCode, arrivalCode, departDt, cabinCode,
                            leadingAirline, int.Parse(depSegCount), ref adtOfflineFare, ref chdOfflineFare,
                            ref infOfflineFare, Adt, Chd, Inf, fareBasisCode, int.Parse(index), accountNo, dtDepartFlight.Rows[0]["BookingCode"].ToString(), null, null, xmlPath);
                    }

                    // Distinct rule-key rows, as in getMasterAirDetailsNew. The first row supplies
                    // the fare type for the markup call and the fare rule elements.
                    dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, new string[] { "FareRuleKey_Text", "FareInfoRef","FareType" });

                    string depBookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();

                    // Builds adult, child and infant totals from each price row's PassengerType
                    // code, which BindFlightDetails set. Codes other than ADT, CNN and INF are
                    // ignored, and a row whose price fails to parse is skipped without logging.
                    for (int afIndex = 0; afIndex < dtNewAirPrice.Rows.Count; afIndex++)
                    {
                        try
                        {
                            string pasType = dtNewAirPrice.Rows[afIndex]["PassengerType"].ToString();
                            decimal amtBase = decimal.Parse(dtNewAirPrice.Rows[afIndex]["BasePrice"].ToString().Remove(0, 3).ToString());
                            decimal amtTax = decimal.Parse(dtNewAirPrice.Rows[afIndex]["Taxes"].ToString().Remove(0, 3).ToString());

                            if (pasType == "ADT")
                            {
                                adtTotFare = amtBase + amtTax;
                            }
                            else if (pasType == "CNN")
                            {
                                chdTotFare = amtBase + amtTax;
                            }
                            else if (pasType == "INF")
                            {
                                infTotFare = amtBase + amtTax;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    decimal durationD = 0;
                    decimal durationM = 0;

                    decimal timeDecimalHr = 0;
                    decimal timeDecimalMn = 0;

                    depTravelTime = 0;

                    // Adds up FlightTime in minutes over every flight-detail row of the solution.
                    // All journeys sit in the depart tables, so for a multi-city solution this
                    // covers every journey.
                    for (int sCount = 0; sCount < dtDepartFlight_Segment.Rows.Count; sCount++)
                    {
                        depTravelTime += int.Parse(dtDepartFlight_Segment.Rows[sCount]["FlightTime"].ToString());
                    }

                    if (depTravelTime > 0)
                    {
                        // Splits the total into hours and minutes; for example, 485 minutes gives
                        // 8 and 5.
                        double durationHour = depTravelTime / 60.0;
                        durationD = decimal.Parse(Math.Truncate(durationHour).ToString());
                        durationM = depTravelTime % 60;
                    }

                    depTravelTime = 0;

                    string deptIndex = null;

                    retTravelTime = 0;

                    // The return duration adds up FlightTime over the return air-segment rows
                    // rather than the flight-detail rows.
                    if (!Equals(dtReturnFlight, null))
                    {
                        for (int sCount = 0; sCount < dtReturnFlight.Rows.Count; sCount++)
                        {
                            retTravelTime += int.Parse(dtReturnFlight.Rows[sCount]["FlightTime"].ToString());
                        }

                        // deptIndex is the first return segment's booking code, or null when there
                        // is no return row.
                        if (!Equals(dtReturnFlight, null) && dtReturnFlight.Rows.Count > 0)
                            deptIndex = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                    }

                    if (retTravelTime > 0)
                    {
                        double durationHour = retTravelTime / 60.0;
                        timeDecimalHr = decimal.Parse(Math.Truncate(durationHour).ToString());
                        timeDecimalMn = retTravelTime % 60;
                    }
                    retTravelTime = 0;

                    // Duration is passed on as hours.minutes written as a decimal, not as a
                    // fraction of an hour. For example, 125 minutes gives 2.05 (2 h 5 m), and 150
                    // minutes gives 2.30.
                    decimal duration = Convert.ToDecimal(durationD.ToString() + "." + durationM.ToString("00"));
                    decimal returnDuration = Convert.ToDecimal(timeDecimalHr.ToString() + "." + timeDecimalMn.ToString("00"));

                    // Stop counts per direction are segments minus one, so a direction with no
                    // rows gives -1.
                    int depSegForMarkup = dtDepartFlight.Rows.Count - 1;
                    int retSegForMarkup = dtReturnFlight.Rows.Count - 1;

                    // Returns the total markup and fills adtMarkup, chdMarkup and infMarkup by
                    // reference with per-passenger amounts. "fareType" resolves to the FareType
                    // column because DataRow column lookup falls back to a case-insensitive match.
                    totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode, arrivalCode, leadingAirline, cabinCode,
                        adtCount, chdCount, infCount, departDt, returnDt, duration, returnDuration, ref adtMarkup, ref chdMarkup,
                        ref infMarkup, websiteId, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(), countryStr, adtTotFare,
                        chdTotFare, infTotFare, depSegForMarkup, retSegForMarkup,
                        depBookingCode, deptIndex, null, "M", null);

                    // Offline total is fare per passenger type times its count. It is computed
                    // only when the offline check said the online fare does not stand.
                    decimal offlineFareTotal = 0;
                    if (!isOnlineFare)
                    {
                        offlineFareTotal = adtOfflineFare * adtCount;
                    }

                    // Adult markup is always counted. Child and infant markups are added only when
                    // their count text is not "0".
                    countBasedMarkup = adtMarkup * (adtCount);

                    if (Chd != "0")
                    {
                        countBasedMarkup += chdMarkup * chdCount;
                        if (!isOnlineFare)
                        {
                            offlineFareTotal += chdOfflineFare * chdCount;
                        }
                    }

                    if (Inf != "0")
                    {
                        countBasedMarkup += infMarkup * infCount;
                        if (!isOnlineFare)
                        {
                            offlineFareTotal += infOfflineFare * infCount;
                        }
                    }

                    // Marked-up total is TotalPrice plus each per-passenger markup times its
                    // count. For example, TotalPrice 500.00 with 2 adults at markup 10 and 1 child
                    // at 5 gives 525.00. displayTotAmt is computed the same way and written as
                    // TotAmount.
                    momondoTotAmt = (decimal.Parse(dtAirPricingSolution.Rows[count]["TotalPrice"].ToString()) + countBasedMarkup).ToString();
                    string displayTotAmt = (decimal.Parse(dtAirPricingSolution.Rows[count]["TotalPrice"].ToString()) + countBasedMarkup).ToString();

                    // The offline fare is kept only when its total is not above the marked-up
                    // online total. An offline total of 540 against 525 online switches the
                    // itinerary back to online pricing.
                    if (offlineFareTotal > decimal.Parse(momondoTotAmt))
                    {
                        isOnlineFare = true;
                    }

                    // Index prefixes tell the source apart. For solution id 7: an online fare
                    // gives tp_7, an offline fare gives db_1007, and any result of a restricted
                    // "_OFF" search gives db_2007. int.Parse needs a numeric id, which the
                    // generated AirPricingSolution_Id provides.
                    if (xmlNameSuffix.ToUpper().Trim() != "_OFF")
                    {
                        if (isOnlineFare)
                            indexIdStr = "tp_" + airPriceSolId;
                        else
                            indexIdStr = "db_" + (int.Parse(airPriceSolId) + 1000).ToString();
                    }
                    else 
                    {
                        indexIdStr = "db_" + (int.Parse(airPriceSolId) + 2000).ToString();
                    }

                    writer.WriteStartElement("ItineraryDetails");
                    writer.WriteAttributeString("index", indexIdStr);

                    // Online pricing. The Row* elements repeat the raw fare, and each Misc element
                    // carries that passenger type's markup.
                    if (isOnlineFare == true)
                    {
                        writer.WriteStartElement("AdtCount");
                        writer.WriteString(Adt);
                        writer.WriteEndElement();

                        writer.WriteStartElement("AdtBaseFare");
                        writer.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("RowAdtBaseFare");
                        writer.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("AdtTaxFees");
                        writer.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3).ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("AdtMiscFees");
                        writer.WriteString(adtMarkup.ToString());
                        writer.WriteEndElement();

                        if (Chd != "0")
                        {
                            writer.WriteStartElement("ChdCount");
                            writer.WriteString(Chd);
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdBaseFare");
                            writer.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("RowChdBaseFare");
                            writer.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdTaxFees");
                            writer.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdMiscFees");
                            writer.WriteString(chdMarkup.ToString());
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("ChdCount");
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdBaseFare");
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdTaxFees");
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdMiscFees");
                            writer.WriteEndElement();
                        }

                        if (Inf != "0")
                        {
                            writer.WriteStartElement("InfCount");
                            writer.WriteString(Inf);
                            writer.WriteEndElement();

                            if (Chd != "0")
                            {
                                writer.WriteStartElement("InfBaseFare");
                                writer.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("RowInfBaseFare");
                                writer.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("InfTaxFees");
                                writer.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3).ToString());
                                writer.WriteEndElement();
                            }
                            else
                            {
                                writer.WriteStartElement("InfBaseFare");
                                writer.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("RowInfBaseFare");
                                writer.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("InfTaxFees");
                                writer.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                                writer.WriteEndElement();
                            }

                            writer.WriteStartElement("InfMiscFees");
                            writer.WriteString(infMarkup.ToString());
                            writer.WriteEndElement();
                        }
                        else
                        {
                            writer.WriteStartElement("InfCount");
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfBaseFare");
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfTaxFees");
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfMiscFees");
                            writer.WriteEndElement();
                        }

                        // Youth elements are written empty, and only in the online branch.
                        writer.WriteStartElement("YthCount");
                        writer.WriteEndElement();

                        writer.WriteStartElement("YthBaseFare");
                        writer.WriteEndElement();

                        writer.WriteStartElement("YthTaxFees");
                        writer.WriteEndElement();

                        writer.WriteStartElement("YthMiscFees");
                        writer.WriteEndElement();

                        writer.WriteStartElement("TotAmount");
                        writer.WriteString(displayTotAmt);
                        writer.WriteEndElement();

                        // The unmarked TotalPrice, next to the marked-up TotAmount above.
                        writer.WriteStartElement("RowTotAmount");
                        writer.WriteString(dtAirPricingSolution.Rows[count]["TotalPrice"].ToString());
                        writer.WriteEndElement();
                    }
                    else
                    {
                        // Offline pricing. Each stored fare is written as the base fare with zero
                        // taxes and zero misc fees. countBasedMarkup is reused as the running
                        // offline total; for example, 2 adults at 200 plus 1 infant at 20 gives
                        // 420.
                        writer.WriteStartElement("AdtCount");
                        writer.WriteString(Adt);
                        writer.WriteEndElement();

                        writer.WriteStartElement("AdtBaseFare");
                        writer.WriteString(adtOfflineFare.ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("RowAdtBaseFare");
                        writer.WriteString(adtOfflineFare.ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("AdtTaxFees");
                        writer.WriteString("0.00");
                        writer.WriteEndElement();

                        writer.WriteStartElement("AdtMiscFees");
                        writer.WriteString("0.00");
                        writer.WriteEndElement();

                        countBasedMarkup = adtOfflineFare * adtCount;

                        if (Chd != "0")
                        {
                            writer.WriteStartElement("ChdCount");
                            writer.WriteString(Chd);
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdBaseFare");
                            writer.WriteString(chdOfflineFare.ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("RowChdBaseFare");
                            writer.WriteString(chdOfflineFare.ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdTaxFees");
                            writer.WriteString("0.00");
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdMiscFees");
                            writer.WriteString("0.00");
                            writer.WriteEndElement();

                            countBasedMarkup += chdOfflineFare * chdCount;
                        }
                        else
                        {
                            writer.WriteStartElement("ChdCount");
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdBaseFare");
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdTaxFees");
                            writer.WriteEndElement();

                            writer.WriteStartElement("ChdMiscFees");
                            writer.WriteEndElement();
                        }

                        if (Inf != "0")
                        {
                            writer.WriteStartElement("InfCount");
                            writer.WriteString(Inf);
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfBaseFare");
                            writer.WriteString(infOfflineFare.ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("RowInfBaseFare");
                            writer.WriteString(infOfflineFare.ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfTaxFees");
                            writer.WriteString("0.00");
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfMiscFees");
                            writer.WriteString("0.00");
                            writer.WriteEndElement();

                            countBasedMarkup += infOfflineFare * infCount;
                        }
                        else
                        {
                            writer.WriteStartElement("InfCount");
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfBaseFare");
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfTaxFees");
                            writer.WriteEndElement();

                            writer.WriteStartElement("InfMiscFees");
                            writer.WriteEndElement();
                        }

                        // From here, the offline total drives both the check against 80 and the
                        // variant price.
                        momondoTotAmt = countBasedMarkup.ToString();

                        writer.WriteStartElement("TotAmount");
                        writer.WriteString(countBasedMarkup.ToString());
                        writer.WriteEndElement();
                        writer.WriteStartElement("RowTotAmount");
                        writer.WriteString(countBasedMarkup.ToString());
                        writer.WriteEndElement();
                    }

                    momondoAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();
                    writer.WriteStartElement("AirlineCode");
                    writer.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("DepartAirlineCode");
                    writer.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("DepartAirlineName");
                    writer.WriteString(commonFunction.GetAirlineCode(dtDepartFlight.Rows[0]["Carrier"].ToString()));
                    writer.WriteEndElement();
                    writer.WriteStartElement("DepartStopCount");
                    // Counts air segments across every journey of the solution, minus one.
                    writer.WriteString((dtDepartFlight.Rows.Count - 1).ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("DepartDepCityCode");
                    writer.WriteString(dtDepartFlight.Rows[0]["Origin"].ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("DepartArrCityCode");
                    // The last sorted row's destination, which for a multi-city trip is the end of
                    // the final journey.
                    writer.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["Destination"].ToString());
                    writer.WriteEndElement();

                    writer.WriteStartElement("DepartDepDate");
                    // The raw timestamp text, unlike the formatted dates in the per-segment rows.
                    writer.WriteString(dtDepartFlight.Rows[0]["DepartureTime"].ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("DepartArrDate");
                    writer.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalTime"].ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("Equipment");
                    writer.WriteString(dtDepartFlight.Rows[0]["Equipment"].ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("DepartBookingCode");
                    writer.WriteString(dtDepartFlight.Rows[0]["BookingCode"].ToString());
                    writer.WriteEndElement();                                        

                    string xmlSegMarkup = "";
                    depTravelTime = 0;

                    // Segments are grouped by the text of their Group attribute. GroupBy keeps
                    // groups in order of first appearance, which follows the DepartureTime sort.
                    // grCount numbers the groups from 0 and is written as the group attribute,
                    // while Id restarts at 0 in each group.
                    var groups = dtDepartFlight.AsEnumerable().GroupBy(x => x.Field<string>("Group"));

                    if (groups != null)
                    {
                        int grCount = 0;

                        foreach (var g in groups)
                        {
                            // CopyToDataTable keeps the full schema, including the terminal
                            // columns. This local dt hides the dt field inside the loop.
                            DataTable dt = g.CopyToDataTable();

                            // xmlSegMarkup gets one segment element per group and one flight
                            // element per row inside it, so every journey of the solution is
                            // described in this one string.
                            xmlSegMarkup += "<segment>";
                            for (int sCount = 0; sCount < dt.Rows.Count; sCount++)
                            {
                                writer.WriteStartElement("DepartPaxRow");
                                writer.WriteAttributeString("Id", sCount.ToString());
                                writer.WriteAttributeString("group", grCount.ToString());

                                writer.WriteStartElement("DepartAirlineCode");
                                writer.WriteString(dt.Rows[sCount]["Carrier"].ToString());
                                writer.WriteEndElement();

                                string deptAirlineStr = commonFunction.GetAirlineCode(dt.Rows[sCount]["Carrier"].ToString());
                                writer.WriteStartElement("DepartAirlineName");
                                writer.WriteString(deptAirlineStr);
                                writer.WriteEndElement();

                                writer.WriteStartElement("DepartDepCityCode");
                                writer.WriteString(dt.Rows[sCount]["Origin"].ToString());
                                writer.WriteEndElement();

                                string deptCityOriginNameStr = commonFunction.GetAirportName(dt.Rows[sCount]["Origin"].ToString());
                                writer.WriteStartElement("DepartDepCityName");
                                writer.WriteString(deptCityOriginNameStr);
                                writer.WriteEndElement();

                                DateTimeOffset deptFlightDeptTime = DateTimeOffset.Parse(dt.Rows[sCount]["DepartureTime"].ToString());
                                writer.WriteStartElement("DepartDepTime");
                                writer.WriteString(deptFlightDeptTime.ToString("HH:mm"));
                                writer.WriteEndElement();
                                writer.WriteStartElement("DepartDepDate");
                                writer.WriteString(deptFlightDeptTime.ToString("ddd, dd MMM yyyy"));
                                writer.WriteEndElement();

                                writer.WriteStartElement("DepartDepFlightno");
                                writer.WriteString(dt.Rows[sCount]["FlightNumber"].ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("DepartArrCityCode");
                                writer.WriteString(dt.Rows[sCount]["Destination"].ToString());
                                writer.WriteEndElement();

                                string deptDestinationStr = commonFunction.GetAirportName(dt.Rows[sCount]["Destination"].ToString());
                                writer.WriteStartElement("DepartArrCityName");
                                writer.WriteString(deptDestinationStr);
                                writer.WriteEndElement();

                                DateTimeOffset deptFlightArrTime = DateTimeOffset.Parse(dt.Rows[sCount]["ArrivalTime"].ToString());

                                writer.WriteStartElement("DepartArrTime");
                                writer.WriteString(deptFlightArrTime.ToString("HH:mm"));
                                writer.WriteEndElement();
                                writer.WriteStartElement("DepartArrDate");
                                writer.WriteString(deptFlightArrTime.ToString("ddd, dd MMM yyyy"));
                                writer.WriteEndElement();

                                // Terminal columns are checked before reading so that a schema
                                // without them gives empty elements instead of an exception.
                                if (dt.Columns.Contains("OriginTerminal"))
                                {
                                    writer.WriteStartElement("OriginTerminal");
                                    writer.WriteString(dt.Rows[sCount]["OriginTerminal"].ToString());
                                    writer.WriteEndElement();
                                }
                                else
                                {
                                    writer.WriteStartElement("OriginTerminal");
                                    writer.WriteEndElement();
                                }
                                if (dt.Columns.Contains("DestinationTerminal"))
                                {
                                    writer.WriteStartElement("DestinationTerminal");
                                    writer.WriteString(dt.Rows[sCount]["DestinationTerminal"].ToString());
                                    writer.WriteEndElement();
                                }
                                else
                                {
                                    writer.WriteStartElement("DestinationTerminal");
                                    writer.WriteEndElement();
                                }

                                writer.WriteStartElement("TravelTime");
                                writer.WriteString(dt.Rows[sCount]["FlightTime"].ToString());
                                writer.WriteEndElement();

                                writer.WriteStartElement("Equipment");
                                writer.WriteString(dt.Rows[sCount]["Equipment"].ToString());
                                writer.WriteEndElement();

                                writer.WriteEndElement();

                                depTravelTime += int.Parse(dt.Rows[sCount]["FlightTime"].ToString());

                                // Operating and marketing carrier are both the segment's Carrier.
                                // Dates are written yyyy-MM-dd and times HH:mm, and the cabin
                                // comes from the cabinCode field set in GetMaster_tp.
                                xmlSegMarkup += "<flight><operatingCarrier>"
                                    + dt.Rows[sCount]["Carrier"].ToString() + "</operatingCarrier><marketingCarrier>"
                                    + dt.Rows[sCount]["Carrier"].ToString() + "</marketingCarrier><number>"
                                    + dt.Rows[sCount]["FlightNumber"].ToString() + "</number><departure>" + dt.Rows[sCount]["Origin"].ToString() + "</departure><departureDate>"
                                    + deptFlightDeptTime.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + deptFlightDeptTime.ToString("HH:mm").Trim()
                                    + "</departureTime><arrival>" + dt.Rows[sCount]["Destination"].ToString() + "</arrival>"
                                    + "<arrivalDate>" + deptFlightArrTime.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + deptFlightArrTime.ToString("HH:mm") + "</arrivalTime>"
                                    + "<equipment>" + dt.Rows[sCount]["Equipment"].ToString() + "</equipment><cabin>" + cabinCode
                                    + "</cabin>"
                                    + "<baggage></baggage><handbags></handbags> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop>"
                                    + "<technicalStop><airportCode></airportCode></technicalStop></flight>";
                            }

                            xmlSegMarkup += "</segment>";
                            grCount++;
                        }
                    }

                    string returnXmlSegMarkup = "";

                    // In this builder DepartDuration is written as a fixed "0h 0m" value.
                    writer.WriteStartElement("DepartDuration");
                    writer.WriteString("0h 0m");
                    writer.WriteEndElement();

                    writer.WriteComment("Misc Details");
                    writer.WriteStartElement("MiscDetails");

                    // One DepartMiscDetails element per air segment of the whole solution, as in
                    // getMasterAirDetailsNew.
                    for (int dReturnCount = 0; dReturnCount < dtDepartFlight.Rows.Count; dReturnCount++)
                    {
                        writer.WriteStartElement("DepartMiscDetails");
                        writer.WriteAttributeString("Id", dReturnCount.ToString());

                        writer.WriteStartElement("Key");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Key"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Group");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Group"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("DepartureTime");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["DepartureTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ArrivalTime");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["ArrivalTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("FlightTime");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["FlightTime"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Distance");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Distance"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ETicketability");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["ETicketability"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Equipment");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Equipment"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ChangeOfPlane");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["ChangeOfPlane"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("ParticipantLevel");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["ParticipantLevel"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("OptionalServicesIndicator");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["OptionalServicesIndicator"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("AvailabilitySource");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["AvailabilitySource"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("BookingCounts");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["BookingCounts"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("BookingCode");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["BookingCode"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Origin");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Origin"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Destination");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Destination"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("Carrier");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["Carrier"].ToString());
                        writer.WriteEndElement();

                        writer.WriteStartElement("FlightNumber");
                        writer.WriteString(dtDepartFlight.Rows[dReturnCount]["FlightNumber"].ToString());
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }

                    // Taken from the first distinct rule-key row computed before the markup call.
                    writer.WriteStartElement("FareRuleKey");
                    writer.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                    writer.WriteEndElement();

                    writer.WriteStartElement("FareInfoRef");
                    writer.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                    writer.WriteEndElement();

                    writer.WriteStartElement("FareType");
                    writer.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                    writer.WriteEndElement();

                    // Closes MiscDetails, then ItineraryDetails.
                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    // Only itineraries whose final total, online or offline, is above 80 get a
                    // variant, though every itinerary is still in the master file.
                    // Convert.ToDecimal reads the text with the en-GB culture set in the
                    // constructor.
                    if (Convert.ToDecimal(momondoTotAmt) > 80)
                    {
                        string marketingMedia = marketingMediaMasterXmlGet;
                        createJetRadarMasterXml(xmlSegMarkup, returnXmlSegMarkup, momondoTotAmt, momondoAirlineCode, indexIdStr, marketingMedia, arrivalCode);
                    }
                }

                    // Closes the MasterDetails root after the last itinerary.
                    writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();

                // Returns every variant collected on this instance so far, including any appended
                // before this call.
                momondoFinalMaster = momondoMasterXmlStr;
            }

            // Ends the session as getMasterAirDetailsNew does. The "airine" item is still readable
            // in this request.
            HttpContext.Current.Session.Abandon();
            return true;
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(userHitStr + "\n" + ex.StackTrace);
            if (writer != null)
                writer.Close();

            momondoFinalMaster = "";
            return false;

        }
    }

    /// <summary>
    /// Narrows the response tables to one pricing solution, matched by its AirPricingSolution_Id as
    /// text. Journey rows go into dtNewJouney, AirPricingInfo rows into dtNewAirPrice with a
    /// PassengerType label, and their BookingInfo rows into dtBookingInfoClone. It then calls
    /// BindSegmentRefDetails and BindFareInfoRule, which read those tables. Errors are only logged,
    /// so callers carry on with whatever the tables hold.
    /// </summary>
    void BindFlightDetails(string AirPriceSolId)
    {
        try
        {
            dtNewJouney = dtJourney.Clone();

            if (!Equals(dtJourney, null))
            {
                for (int jIndex = 0; jIndex <= dtJourney.Rows.Count - 1; jIndex++)
                {
                    if (dtJourney.Rows[jIndex]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                        dtNewJouney.ImportRow(dtJourney.Rows[jIndex]);
                }
            }

            dtNewAirPrice = dtAirPriceInfo.Clone();

            // This column is not in the response schema. It is filled below, one price row at a
            // time.
            dtNewAirPrice.Columns.Add("PassengerType");

            // Index of the row just imported. ImportRow appends, so the nth matching
            // AirPricingInfo is row n of dtNewAirPrice.
            int airPriceCount = 0;

            if (!Equals(dtAirPriceInfo, null))
            {
                for (int apIndex = 0; apIndex < dtAirPriceInfo.Rows.Count; apIndex++)
                {
                    if (dtAirPriceInfo.Rows[apIndex]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                    {
                        dtNewAirPrice.ImportRow(dtAirPriceInfo.Rows[apIndex]);

                        try
                        {
                            // Finds the PassengerType child of this AirPricingInfo through the
                            // generated AirPricingInfo_Id and takes its Code, such as ADT.
                            // Field<int> works because ReadXml types the generated id columns as
                            // integers. With no match, First throws; the error is logged and the
                            // row keeps no PassengerType value.
                            var collection =
                                     from r in dtPassengerType.AsEnumerable()
                                     where r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString())
                                     select r.Field<string>("Code");

                            string pasType = collection.First();

                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = pasType;
                        }
                        catch (Exception ex)
                        {
                            exceptionHandler.WriteApplicationError(ex.StackTrace);
                        }

                        airPriceCount++;
                    }
                }
            }

            // When a solution has several passenger types, each segment appears once per type
            // here, because BookingInfo rows are collected for every chosen price row.
            dtBookingInfoClone = dtBookingInfo.Clone();
            for (int bIndex = 0; bIndex < dtNewAirPrice.Rows.Count; bIndex++)
            {
                for (int bgIndex = 0; bgIndex < dtBookingInfo.Rows.Count; bgIndex++)
                {
                    if (dtNewAirPrice.Rows[bIndex]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[bgIndex]["AirPricingInfo_Id"].ToString())
                        dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[bgIndex]);
                }
            }
            
            // BindSegmentRefDetails reads dtNewJouney and dtBookingInfoClone, and BindFareInfoRule
            // reads dtNewAirPrice, so both must run after the steps above.
            BindSegmentRefDetails();
            BindFareInfoRule();
        }

        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }
    }

    /// <summary>
    /// Resolves the solution's journeys to segments: Journey to AirSegmentRef by Journey_Id, then
    /// to AirSegment by Key. It moves all segments into dtDepartFlight sorted by departure,
    /// attaches booking codes, and collects each segment's FlightDetails rows into
    /// dtDepartFlight_Segment. Errors are logged and leave the tables partly built.
    /// </summary>
    void BindSegmentRefDetails()
    {
        try
        {
            // A segment referenced by two journeys is imported once for each reference.
            dtNewAirSegmentRef = dtAirSegmentRef.Clone();
            for (int nJIndex = 0; nJIndex < dtNewJouney.Rows.Count; nJIndex++)
            {
                for (int segRefIndex = 0; segRefIndex < dtAirSegmentRef.Rows.Count; segRefIndex++)
                {
                    if (dtAirSegmentRef.Rows[segRefIndex]["Journey_Id"].ToString() == dtNewJouney.Rows[nJIndex]["Journey_Id"].ToString())
                        dtNewAirSegmentRef.ImportRow(dtAirSegmentRef.Rows[segRefIndex]);
                }
            }

            dtNewAirSeg = dtAirSegment.Clone();
            for (int sReg = 0; sReg < dtNewAirSegmentRef.Rows.Count; sReg++)
            {
                for (int seg = 0; seg < dtAirSegment.Rows.Count; seg++)
                {
                    if (dtAirSegment.Rows[seg]["Key"].ToString() == dtNewAirSegmentRef.Rows[sReg]["Key"].ToString())
                        dtNewAirSeg.ImportRow(dtAirSegment.Rows[seg]);
                }
            }

            #region depart

            dtDepartFlight = dtNewAirSeg.Clone();

            int dtremoveRowcnt = 0;

            // dtremoveRowcnt stays 0, so each pass moves the first remaining row and removes it.
            // The loop stops once dtNewAirSeg is empty. Every segment of every journey ends up in
            // dtDepartFlight, and groups are told apart later by their Group column.
            while (dtremoveRowcnt < dtNewAirSeg.Rows.Count)
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
                    dtDepartFlight.ImportRow(dtNewAirSeg.Rows[dtremoveRowcnt]);
                    dtNewAirSeg.Rows.RemoveAt(dtremoveRowcnt);
                    dtNewAirSeg.AcceptChanges();
                }
                else
                {
                    break;
                }
            }

            DataView dvDept = dtDepartFlight.DefaultView;

            // The column was read as text, so rows are ordered by the DepartureTime strings.
            dvDept.Sort = "DepartureTime asc";
            dtDepartFlight = dvDept.ToTable();

            #endregion "depart"

            // BookingCounts is added but never filled here, so the BookingCounts elements written
            // later carry no text.
            dtDepartFlight.Columns.Add("BookingCounts");
            dtDepartFlight.Columns.Add("BookingCode");

            // Matches a segment's Key to BookingInfo SegmentRef. With several passenger types
            // there are several matches, and the last one sets the booking code.
            for (int depCount = 0; depCount < dtDepartFlight.Rows.Count; depCount++)
            {
                for (int bgCount = 0; bgCount < dtBookingInfoClone.Rows.Count; bgCount++)
                {
                    if (dtDepartFlight.Rows[depCount]["Key"].ToString() == dtBookingInfoClone.Rows[bgCount]["SegmentRef"].ToString())
                    {
                        dtDepartFlight.Rows[depCount]["BookingCode"] = dtBookingInfoClone.Rows[bgCount]["BookingCode"].ToString();
                        dtDepartFlight.AcceptChanges();
                    }
                }
            }

            // The FlightDetails schema plus FlightNumber and Carrier, which are copied from the
            // parent segment so each detail row can be written on its own.
            dtDepartFlight_Segment = dtFlightDetails.Clone();

            // Added unconditionally so later writes can read them. They are filled only when the
            // FlightDetails table has terminal columns, which ReadXml creates only if some
            // FlightDetails element carries those attributes.
            dtDepartFlight.Columns.Add("OriginTerminal");
            dtDepartFlight.Columns.Add("DestinationTerminal");

            dtDepartFlight_Segment.Columns.Add("FlightNumber");
            dtDepartFlight_Segment.Columns.Add("Carrier");

            // Index of the next detail row. ImportRow appends, so it points at the row just
            // imported.
            int dSegCount = 0;

            for (int depCount = 0; depCount < dtDepartFlight.Rows.Count; depCount++)
            {
                // Links each segment to its details through FlightDetailsRef (by AirSegment_Id),
                // then to FlightDetails by Key. A segment with several detail rows gets the
                // terminals of the last one.
                for (int fltRefIndex = 0; fltRefIndex < dtFlightDetailsRef.Rows.Count; fltRefIndex++)
                {
                    if (dtFlightDetailsRef.Rows[fltRefIndex]["AirSegment_Id"].ToString() == dtDepartFlight.Rows[depCount]["AirSegment_Id"].ToString())
                    {
                        for (int fltIndex = 0; fltIndex < dtFlightDetails.Rows.Count; fltIndex++)
                        {
                            if (dtFlightDetails.Rows[fltIndex]["Key"].ToString() == dtFlightDetailsRef.Rows[fltRefIndex]["Key"].ToString())
                            {
                                dtDepartFlight_Segment.ImportRow(dtFlightDetails.Rows[fltIndex]);
                                dtDepartFlight_Segment.Rows[dSegCount]["FlightNumber"] = dtDepartFlight.Rows[depCount]["FlightNumber"].ToString();
                                dtDepartFlight_Segment.Rows[dSegCount]["Carrier"] = dtDepartFlight.Rows[depCount]["Carrier"].ToString();

                                if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                {
                                    dtDepartFlight.Rows[depCount]["OriginTerminal"] = dtDepartFlight_Segment.Rows[dSegCount]["OriginTerminal"];
                                }
                                if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                {
                                    dtDepartFlight.Rows[depCount]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[dSegCount]["DestinationTerminal"];
                                }
                                dSegCount++;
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
    /// Collects fare rule keys for the solution's price rows. FareInfoRef rows are matched by
    /// AirPricingInfo_Id, then FareRuleKey rows whose FareInfoRef equals that ref's key are copied
    /// into dtNewFareRuleKeyInfo. FareType is then set on each row from the matching FareInfo.
    /// Errors are logged or swallowed.
    /// </summary>
    void BindFareInfoRule()
    {
        try
        {
            dtNewFareInfoRef = dtFareInfoRef.Clone();

            for (int nAfIndex = 0; nAfIndex < dtNewAirPrice.Rows.Count; nAfIndex++)
            {
                for (int fIndex = 0; fIndex < dtFareInfoRef.Rows.Count; fIndex++)
                {
                    if (dtFareInfoRef.Rows[fIndex]["AirPricingInfo_Id"].ToString() == dtNewAirPrice.Rows[nAfIndex]["AirPricingInfo_Id"].ToString())
                        dtNewFareInfoRef.ImportRow(dtFareInfoRef.Rows[fIndex]);
                }
            }

            // A new table with four text columns. FareRuleKey_Text is the name ReadXml gives to
            // the text content of an element that also has attributes.
            dtNewFareRuleKeyInfo = new DataTable();
            dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(string));
            dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(string));

            for (int nAfIndex = 0; nAfIndex < dtNewFareInfoRef.Rows.Count; nAfIndex++)
            {
                for (int fIndex = 0; fIndex < dtFareRuleKey.Rows.Count; fIndex++)
                {
                    // "key" resolves to the Key column through the case-insensitive column lookup
                    // fallback.
                    if (dtFareRuleKey.Rows[fIndex]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[nAfIndex]["key"].ToString())
                    {
                        dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[fIndex]);
                        dtNewFareRuleKeyInfo.AcceptChanges();
                    }
                }
            }

            // FareType is added after the import and filled below. The inner catch swallows any
            // error, such as more rule-key rows than ref rows, and leaves the remaining FareType
            // values empty.
            try
            {
                dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(string));

                // Rule-key row i is compared with FareInfoRef row i. This relies on one rule key
                // per ref, in the same order.
                for (int refCount = 0; refCount < dtNewFareRuleKeyInfo.Rows.Count; refCount++)
                {
                    for (int fareInfoCount = 0; fareInfoCount < dtFareInfo.Rows.Count; fareInfoCount++)
                    {
                        if (dtFareInfo.Rows[fareInfoCount]["Key"].ToString() == dtNewFareInfoRef.Rows[refCount]["key"].ToString())
                        {
                            // The PrivateFare column exists only if some FareInfo in the response
                            // had that attribute. Without it, every fare is marked
                            // PublicFaresOnly.
                            if (dtFareInfo.Columns.Contains("PrivateFare"))
                            {
                                if (dtFareInfo.Rows[fareInfoCount]["PrivateFare"].ToString() == "PrivateFare")
                                    dtNewFareRuleKeyInfo.Rows[refCount]["FareType"] = "PrivateFaresOnly";
                                else
                                    dtNewFareRuleKeyInfo.Rows[refCount]["FareType"] = "PublicFaresOnly";
                            }
                            else
                                dtNewFareRuleKeyInfo.Rows[refCount]["FareType"] = "PublicFaresOnly";
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
        }

    }

    /// <summary>
    /// Appends one variant element for an itinerary to momondoMasterXmlStr, holding the price,
    /// currencyCode, an encrypted landing link and the flight markup passed in. It also refreshes
    /// the feeStr, landingUrlStr and encryptUrlStr fields.
    /// </summary>
    void createJetRadarMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
    {

        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";

        feeStr = getFeesString(momondoTotAmt);

        // The plain query string carries the website id, the user hit, the itinerary index id
        // (such as tp_7), the cabin code and the destination. It is encrypted as a whole and
        // appended to landingUrl.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinCode + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;

        // The "IM" marketing media adds an img element from the companyLogo setting. The rest of
        // the variant is the same in both branches.
        if (marketingMediaXmlfunc.ToString() == "IM")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant>" + "<img>" + System.Configuration.ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img>" +
            "<price>" + momondoTotAmt + "</price>" +
            "<currency>" + currencyCode + "</currency>" +
            "<url>" + landingUrlStr + "</url>" +
            "<seats></seats>" +
            "<isCharter>false</isCharter>" +
            "<commission>0</commission>" +
            momondoDepSegmentStr +
            "</variant>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant>" +
            "<price>" + momondoTotAmt + "</price>" +
            "<currency>" + currencyCode + "</currency>" +
            "<url>" + landingUrlStr + "</url>" +
            "<seats></seats>" +
            "<isCharter>false</isCharter>" +
            "<commission>0</commission>" +
            momondoDepSegmentStr +
            "</variant>";
        }

    }

    /// <summary>
    /// cardType is a comma-separated list of Name-Percent pairs. Each fee is percent / 100 × total,
    /// rounded to 2 places and capped at cardMaxCharge. For a pair "CardA-2.5" and a total of 400,
    /// the fee is 10.00; with a cap of 8, the amount written is 8. Math.Round on decimal rounds
    /// half to even, so 10.125 becomes 10.12. A pair without a dash throws to the caller.
    /// </summary>
    string getFeesString(string momondoTotAmt)
    {
        string[] cardTypeArrFee = System.Configuration.ConfigurationManager.AppSettings["cardType"].ToString().Split(',');

        for (int cardTypeArrFeeCount = 0; cardTypeArrFeeCount < cardTypeArrFee.Length; cardTypeArrFeeCount++)
        {
            string[] cardCharges = cardTypeArrFee[cardTypeArrFeeCount].Split('-');

            string cardChargeModulus = Math.Round((((decimal.Parse(cardCharges[1].ToString()) / 100) * decimal.Parse(momondoTotAmt.ToString()))), 2).ToString();

            if (decimal.Parse(cardChargeModulus) <= decimal.Parse(System.Configuration.ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
                feeStr = feeStr + "<fee><paymentName>" + cardCharges[0].ToString() + "</paymentName><amount>" + cardChargeModulus + "</amount></fee>";
            else
            {
                // The cap is written as the setting's text, not as the computed value.
                feeStr = feeStr + "<fee><paymentName>" + cardCharges[0].ToString() + "</paymentName><amount>" + System.Configuration.ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";
            }
        }

        // Appends to the feeStr field, which createJetRadarMasterXml clears before calling.
        return feeStr;
    }

    /// <summary>
    /// Builds variants from stored offline offers for the airlines that GetMaster_tp saved in the
    /// session. Each offer row gives up to two outbound and two return flights, a fare per
    /// passenger type and an offer id. Returns the concatenated variants, or an empty string if
    /// anything throws.
    /// </summary>
    public string GetAirlineResponse(string DepartCode, string ArrivalCode, string DepartDate, string returndate, string cabinCode, int adtcount, int chdcount, int infcount,
        string marketingMediaTPMasterXml, string journeyType, string userHit = null, string currency = null)
    {
        // Starts a new variant string, so variants from an earlier GetMaster_tp call are not
        // included.
        momondoMasterXmlStr = "";
        Hashtable htairline = new Hashtable();
        DataTable dtFilteredAirline = new DataTable();
        DataTable dtAirlineDetails = new DataTable();
        string accountNo = System.Configuration.ConfigurationManager.AppSettings["jetRadarAccountNo"].ToString();

        // Values set by an earlier GetMaster_tp on this instance are kept; the arguments are used
        // only when those fields are empty.
        if (string.IsNullOrEmpty(userHitStr))
        {
            userHitStr = userHit;
        }
        if (string.IsNullOrEmpty(currencyCode))
            currencyCode = currency;

        if (string.IsNullOrEmpty(landingWebsiteId))
            landingWebsiteId = "websiteId=" + accountNo;
        landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString();

        dtAirlineDetails = offlineToOnline.GetDetailsOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo, null);
        // Read outside the try. This needs a current HttpContext, or it throws to the caller. If
        // the session holds no "airine" table, htairline is null, the foreach below throws, and
        // the result is an empty string.
        htairline = HttpContext.Current.Session["airine"] as Hashtable;

        try
        {
            if (!Equals(dtAirlineDetails, null))
            {
                if (dtAirlineDetails.Rows.Count > 0)
                {
                    // Hashtable enumeration order is not defined, so variants may come out in a
                    // different order from the original airline list.
                    foreach (object key in htairline.Keys)
                    {
                        string depSegmentMarkup = "";
                        string retSegmentMarkup = "";

                        // Offer rows are filtered by exact text match on the "Airline Code" column
                        // against the stored airline code.
                        var airlineRows = dtAirlineDetails.AsEnumerable().Where(s => s.Field<string>("Airline Code") == htairline[key].ToString());

                        if (airlineRows.Any())
                            dtFilteredAirline = airlineRows.CopyToDataTable();
                        else
                            dtFilteredAirline = new DataTable();

                        if (dtFilteredAirline.Rows.Count > 0)
                        {
                            for (int rowIndex = 0; rowIndex < dtFilteredAirline.Rows.Count; rowIndex++)
                            {
                                DataRow row = dtFilteredAirline.Rows[rowIndex];

                                retSegmentMarkup = "";
                                depSegmentMarkup = "";

                                // Each offer row sets its own cabin. An unrecognised code leaves
                                // cabinClassStr and cabinClassCode at their previous values.
                                cabinCode = row["Cabin Class Code"].ToString();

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

                                // Parsed with the en-GB culture, so the date string is read day
                                // first.
                                DateTime depFirstDate = Convert.ToDateTime(DepartDate);
                                int depFirstDayCount = 0;
                                // An empty day count counts as 0. Otherwise the first flight
                                // arrives that many days after the departure date.
                                if (row["d_dayCount_0"].ToString() != "")
                                    depFirstDayCount = int.Parse(row["d_dayCount_0"].ToString());
                                DateTime depFirstArrDate = depFirstDate.AddDays(depFirstDayCount);

                                depSegmentMarkup += "<flight><operatingCarrier>" + row["d_airline_0"].ToString() + "</operatingCarrier><marketingCarrier>"
                                    + row["d_airline_0"].ToString() + "</marketingCarrier><number>" + row["d_flightNumber_0"].ToString() + "</number><departure>"
                                    + row["d_origin_0"].ToString() + "</departure><departureDate>" + depFirstDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>"
                                    + row["d_departTime_0"].ToString().Trim() + "</departureTime><arrival>" + row["d_destination_0"].ToString() + "</arrival><arrivalDate>"
                                    + depFirstArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + row["d_arrivalTime_0"].ToString().Trim() + "</arrivalTime><equipment>"
                                    + row["d_equipment_0"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin>"
                                    + "<baggage></baggage><handbags></handbags> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop>"
                                    + "<technicalStop><airportCode></airportCode></technicalStop></flight>";

                                // A missing value comes back from the DataRow as DBNull rather
                                // than null, and its text is empty, so the inner check is what
                                // skips a one-flight route.
                                if (!Equals(row["d_airline_1"], null))
                                {
                                    if (row["d_airline_1"].ToString() != "")
                                    {
                                        int depSecondDayCount = 0;
                                        if (row["d_dayCount_1"].ToString() != "")
                                            depSecondDayCount = int.Parse(row["d_dayCount_1"].ToString());
                                        // The second flight is dated on the first flight's arrival
                                        // date. If the first flight arrives one day later (day
                                        // count 1), the second departs that day and arrives
                                        // d_dayCount_1 days after it.
                                        DateTime depSecondDate = depFirstArrDate;
                                        DateTime depSecondArrDate = depSecondDate.AddDays(depSecondDayCount);

                                        depSegmentMarkup += "<flight><operatingCarrier>" + row["d_airline_1"].ToString() + "</operatingCarrier><marketingCarrier>"
                                            + row["d_airline_1"].ToString() + "</marketingCarrier><number>" + row["d_flightNumber_1"].ToString() + "</number><departure>"
                                            + row["d_origin_1"].ToString() + "</departure><departureDate>" + depSecondDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>"
                                            + row["d_departTime_1"].ToString().Trim() + "</departureTime><arrival>" + row["d_destination_1"].ToString() + "</arrival><arrivalDate>"
                                            + depSecondArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + row["d_arrivalTime_1"].ToString().Trim() + "</arrivalTime><equipment>"
                                            + row["d_equipment_1"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin>"
                                            + "<baggage></baggage><handbags></handbags> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop>"
                                            + "<technicalStop><airportCode></airportCode></technicalStop></flight>";
                                    }
                                }

                                // Return flights are built only for journey type "R", from the a_
                                // columns and the return date, with the same day-count rules.
                                if (journeyType == "R")
                                {
                                    int retFirstDayCount = 0;
                                    DateTime retFirstDate = Convert.ToDateTime(returndate);
                                    if (row["a_dayCount_0"].ToString() != "")
                                        retFirstDayCount = int.Parse(row["a_dayCount_0"].ToString());
                                    DateTime retFirstArrDate = retFirstDate.AddDays(retFirstDayCount);

                                    retSegmentMarkup += "<flight><operatingCarrier>" + row["a_airline_0"].ToString() + "</operatingCarrier><marketingCarrier>"
                                        + row["a_airline_0"].ToString() + "</marketingCarrier><number>" + row["a_flightNumber_0"].ToString() + "</number><departure>"
                                        + row["a_origin_0"].ToString() + "</departure><departureDate>" + retFirstDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>"
                                        + row["a_departTime_0"].ToString().Trim() + "</departureTime><arrival>" + row["a_destination_0"].ToString() + "</arrival><arrivalDate>"
                                        + retFirstArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + row["a_arrivalTime_0"].ToString().Trim() + "</arrivalTime><equipment>"
                                        + row["a_equipment_0"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin>"
                                        + "<baggage></baggage><handbags></handbags> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop>"
                                        + "<technicalStop><airportCode></airportCode></technicalStop></flight> ";

                                    if (!Equals(row["a_airline_1"], null))
                                    {
                                        if (row["a_airline_1"].ToString() != "")
                                        {
                                            int retSecondDayCount = 0;
                                            DateTime retSecondDate = retFirstArrDate;
                                            if (row["a_dayCount_1"].ToString() != "")
                                                retSecondDayCount = int.Parse(row["a_dayCount_1"].ToString());
                                            DateTime retSecondArrDate = retSecondDate.AddDays(retSecondDayCount);

                                            retSegmentMarkup += "<flight><operatingCarrier>" + row["a_airline_1"].ToString() + "</operatingCarrier><marketingCarrier>"
                                                + row["a_airline_1"].ToString() + "</marketingCarrier><number>" + row["a_flightNumber_1"].ToString() + "</number><departure>"
                                                + row["a_origin_1"].ToString() + "</departure><departureDate>" + retSecondDate.ToString("yyyy-MM-dd") + "</departureDate><departureTime>"
                                                + row["a_departTime_1"].ToString().Trim() + "</departureTime><arrival>" + row["a_destination_1"].ToString() + "</arrival><arrivalDate>"
                                                + retSecondArrDate.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + row["a_arrivalTime_1"].ToString().Trim() + "</arrivalTime><equipment>"
                                                + row["a_equipment_1"].ToString() + "</equipment><cabin>" + cabinCode + "</cabin>"
                                                + "<baggage></baggage><handbags></handbags> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop>"
                                                + "<technicalStop><airportCode></airportCode></technicalStop></flight> ";
                                        }
                                    }
                                }

                                cabinCode = "";

                                // Counts are set here because the offline total and markup fields
                                // are shared with the online builder.
                                adtCount = adtcount;
                                chdCount = chdcount;
                                infCount = infcount;

                                // An empty fare makes Convert.ToDecimal throw, which ends the
                                // whole build with an empty result.
                                adtOfflineFare = Convert.ToDecimal(row["Fare"].ToString());
                                chdOfflineFare = Convert.ToDecimal(row["ChdFare"].ToString());
                                infOfflineFare = Convert.ToDecimal(row["InfFare"].ToString());

                                countryStr = markup_function.getCountryName(arrivalCode);

                                if (countryStr != "")
                                {
                                    countryStr = countryStr.Split('-')[1].ToString();
                                }
                                else
                                    countryStr = "0";

                                // Offline offers carry no markup, so the total is plain fare times
                                // count. For example, 200 × 2 adults plus 150 × 1 child gives 550.
                                adtMarkup = 0;
                                chdMarkup = 0;
                                infMarkup = 0;

                                string offerId = row["Offer ID"].ToString();

                                decimal offlineTotAmt = adtMarkup + adtOfflineFare * adtCount;
                                if (chdCount > 0)
                                {
                                    offlineTotAmt = offlineTotAmt + chdMarkup + chdOfflineFare * chdCount;
                                }
                                if (infCount > 0)
                                {
                                    offlineTotAmt = offlineTotAmt + infMarkup + infOfflineFare * infCount;
                                }

                                // int.Parse normalises the offer id, so "0042" gives na_42. A
                                // non-numeric id throws and empties the whole result.
                                indexIdStr = "na_" + int.Parse(offerId).ToString();
                                string airlineCode = row["Airline Code"].ToString();

                                createJetRadarMasterXml(depSegmentMarkup, retSegmentMarkup, offlineTotAmt.ToString(), airlineCode, indexIdStr, marketingMediaTPMasterXml, arrivalCode);
                            }
                        }
                    }
                }
            }

            // Also stores the result in the momondoFinalMaster field shared with GetMaster_tp.
            momondoFinalMaster = momondoMasterXmlStr;
        }
        catch (Exception)
        {
            // Any exception discards every variant built so far, not just the failing row.
            momondoFinalMaster = "";
        }

        return momondoFinalMaster;
    }
}
