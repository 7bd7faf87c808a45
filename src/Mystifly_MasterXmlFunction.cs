/*
 * Runs a low-fare flight search through MystiflyAPICall and turns a successful reply into a
 * summary XML file of priced itineraries. GetMaster_tp stores the search parameters in instance
 * fields and picks a carrier filter. It then calls the supplier and saves the reply under xmlPath
 * only when the reply reports success. getMasterAirDetails reads that saved file back into a
 * DataSet and, for each itinerary up to the MaxSolutions setting, calls
 * GetItinerararyPriceDetails, which fills the shared dtDepartFlight, dtReturnFlight and dtPrice
 * tables that the writer reads right after. The written file holds fares per passenger type, one
 * row per flight segment, leg durations and a layover band, with many elements left empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Caching;
using System.Web;
using zenvoTo;

/// <summary>
/// The methods pass data through instance fields rather than parameters, so
/// GetItinerararyPriceDetails must run for an itinerary before any element of that itinerary is
/// written. The airline and airport name caches are fields too, so they keep growing across
/// itineraries and across calls on the same instance.
/// </summary>
public class Mystifly_MasterXmlFunction
{
    /// <summary>
    /// jType is read by GetItinerararyPriceDetails to decide whether return segments are loaded, so
    /// GetMaster_tp must set it before getMasterAirDetails runs.
    /// </summary>
    private string jType, momondoFinalMaster, marketingMediaMasterXml, flightBookingRes, userHitStr, currencyCode, departCode, arrivalCode, departDt, websiteId;
    private string returnDt, cabinClassCode, landingUrl, landingWebsiteId = "", cabinCode;
    int adtCount = 0, chdCount = 0, infCount = 0;
    private string DepartType, ReturnType, xmlNameSuffix;
    private string indexIdStr, momondoTotAmt, momondoAirlineCode;
    /// <summary>
    /// Scratch values and running totals for the layover band. day, hours and minutes hold one gap
    /// between segments. depLayOverTime and depLayOverMinutes sum whole hours and leftover minutes
    /// over a leg. layOverDepart counts down the segments still to visit.
    /// </summary>
    int hours, minutes, day, depLayOverTime, retLayOverTime, layOverDepart, layOverReturn;
    int depLayOverMinutes, retLayOverMinutes;

    private Markup_Function markup_function = new Markup_Function();
    private CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    private CommonFunction commonFunction = new CommonFunction();
    /// <summary>
    /// Name caches keyed by carrier or airport code. airlineCodeStr and airportCodeStr list the
    /// codes already added, each followed by a comma, so Hashtable.Add, which throws on a duplicate
    /// key, runs once per code.
    /// </summary>
    private Hashtable htAirLineName = new Hashtable(), htAirportName = new Hashtable();
    private string airlineCodeStr = "", airportCodeStr = "";
    DataSet dataset = new DataSet();
    decimal adtOfflineFare = 0, chdOfflineFare = 0, infOfflineFare = 0;
    bool isOnlineFare = true, isFareVisible = true;
    decimal adtTotFare = 0, chdTotFare = 0, infTotFare = 0;
    /// <summary>
    /// depTravelTime sums the segment JourneyDuration values of the leg being written, in minutes,
    /// and is reused for the return leg.
    /// </summary>
    int depTravelTime = 0, retTravelTime = 0;
    /// <summary>
    /// Tables read from the saved reply. getMasterAirDetails reassigns them on each run, and
    /// GetItinerararyPriceDetails filters them by itinerary id.
    /// </summary>
    DataTable dtOriginDestinations = new DataTable();
    DataTable dtPricedItineraries = new DataTable();
    DataTable dtFlightSegmentList = new DataTable();
    DataTable dtPassengerFare = new DataTable();

    DataTable dtOutboundLegs = new DataTable();
    DataTable dtFlightSeg = new DataTable();
    DataTable dtOutboundLegsClone = new DataTable();
    DataTable dtInboundLegsClone = new DataTable();

    DataTable dtResults = new DataTable();
    DataTable dtResultClone = new DataTable();

    DataTable dtPriceDetailsClone = new DataTable();
    DataTable dtPassenger = new DataTable();
    DataTable dtLeg = new DataTable();
    /// <summary>
    /// Segment rows of the current itinerary's outbound and return legs, replaced by
    /// GetItinerararyPriceDetails for each itinerary. dtReturnFlight is only refreshed for journey
    /// type R.
    /// </summary>
    DataTable dtDepartFlight = new DataTable(), dtReturnFlight = new DataTable();
    /// <summary>
    /// Passenger fare rows of the current itinerary. The writer takes row 0 as the adult fare and
    /// looks up child and infant rows by PaxType CHD and INF.
    /// </summary>
    DataTable dtPrice = new DataTable();
    DataTable dtResult = new DataTable();

    /// <summary>
    /// Sets en-GB as both culture and UI culture on the current thread. Later decimal and date
    /// parsing therefore uses a dot as the decimal separator, and written dates use English day and
    /// month names. The setting stays for everything else that runs on that thread afterwards.
    /// </summary>
    public Mystifly_MasterXmlFunction()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        System.Globalization.CultureInfo newCulture = new System.Globalization.CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = newCulture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = newCulture;
    }

    /// <summary>
    /// This runs a low-fare search, saves the raw reply, then writes the per-itinerary summary
    /// file. It returns "&lt;Success&gt;&lt;/Success&gt;" or a fault element, also when the reply is
    /// empty or does not report success.
    /// </summary>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount,
       int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo,
        bool? isonlyPermittedCarrier = null)
    {
        // Search parameters are kept in fields because getMasterAirDetails and
        // GetItinerararyPriceDetails read some of them later. accountNo must not be null, since
        // ToString is called on it.
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        websiteId = accountNo.ToString();
        departDt = DepartDate;
        adtCount = AdtCount;
        chdCount = ChdCount;
        infCount = Infcount;
        returnDt = ReturnDate;
        cabinClassCode = cabinClass;
        // Indexing AppSettings gives null for a missing key. A missing landingUrl or currencyCode
        // therefore throws here, before any search is sent.
        landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo.ToString();
        userHitStr = userHit;
        jType = journeyType;
        currencyCode = System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString();

        // Maps the site's cabin codes to one-letter supplier codes: BIZ to B, ECO to Y, FST to F
        // and FLX to P.
        if (cabinClassCode == "BIZ") { cabinCode = "B"; }
        else if (cabinClassCode == "ECO") { cabinCode = "Y"; }
        else if (cabinClassCode == "FST") { cabinCode = "F"; }
        else if (cabinClassCode == "FLX") { cabinCode = "P"; }

        // Any other code is sent as it was given, as long as cabinCode holds no value yet.
        if (string.IsNullOrEmpty(cabinCode)) cabinCode = cabinClassCode;

        List<string> airlineCodeList = null, permittedCarriers = null;

        // There are three carrier filters. True sends the list from FindListOfAirlines and sets
        // the _OFF file suffix. Null sends permittedCarriers from FindListOfAirlinesCode. False
        // sends neither list.
        if (isonlyPermittedCarrier.HasValue)
        {
            if (isonlyPermittedCarrier.Value == true)
            {
                xmlNameSuffix = "_OFF";
                airlineCodeList = offlineToOnline.FindListOfAirlines(DepartCode, ArrivalCode, DepartDate, cabinCode, accountNo);

                // The airline list is also put in the session under the key airine, as a Hashtable
                // keyed by position, so three codes give keys 0, 1 and 2. This step needs a live
                // HttpContext.
                Hashtable htAirlines = new Hashtable();

                if (!object.Equals(airlineCodeList, null))
                {
                    for (int j = 0; j < airlineCodeList.Count(); j++)
                    {
                        htAirlines.Add(j, airlineCodeList[j]);
                    }

                    HttpContext.Current.Session["airine"] = htAirlines;
                }
            }
        }
        else
            permittedCarriers = offlineToOnline.FindListOfAirlinesCode(accountNo, departCode, arrivalCode);

        // DepartType and ReturnType are passed as the fields hold them. xmlNameSuffix is only set
        // in the true branch above.
        var objResFlights = new MystiflyAPICall();
        var responseXml = objResFlights.GetLowFareSearchRes(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinCode, AdtCount, ChdCount, Infcount,
            journeyType, xmlPath, DepartType, ReturnType, airlineCodeList, permittedCarriers, xmlNameSuffix, null, false,accountNo,null);

        // The fault text is the default. It stays when the reply is empty, has no success flag, or
        // the summary file cannot be written.
        flightBookingRes = "<faultError>Server error!!</faultError>";
        if (!string.IsNullOrEmpty(responseXml))
        {
            // The success test is a plain substring search on the raw reply text, done before any
            // parsing.
            if (responseXml.ToString().Contains("<Success>true"))
            {
                System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                xmlDocument.LoadXml(responseXml);
                // getMasterAirDetails reads the reply back from this same path pattern, so both
                // places must change together. For journey type R the file is named
                // 01_MY_LowFareSearchReq_RW_Res.xml.
                xmlDocument.Save(xmlPath + "/01_MY_LowFareSearchReq_" + journeyType + "W_Res.xml");

                // The out argument writes into the momondoFinalMaster field, which
                // getMasterAirDetails sets to an empty string.
                if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMediaMasterXml, accountNo))
                {
                    flightBookingRes = "<Success></Success>";
                }
                else
                    flightBookingRes = "<faultError>Server error!!</faultError>";
            }
        }

        return flightBookingRes;
    }

    /// <summary>
    /// This builds MasterAirDetailsPre_MY.xml from the saved reply, with one ItineraryDetails
    /// element for each priced itinerary, up to the MaxSolutions setting. Any exception ends the
    /// writing early and is swallowed. The method then returns false, and true otherwise.
    /// </summary>
    private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        momondoFinalMaster = "";
        System.Xml.XmlTextWriter xmlWriter = null;
        try
        {
            dataset = new DataSet();
            // ReadXml infers one table per repeated element and links nested tables with generated
            // integer columns such as PricedItineraries_Id. The lookups below depend on those
            // inferred names and types.
            dataset.ReadXml(xmlPath + "/01_MY_LowFareSearchReq_" + jType + "W_Res.xml");

            if (!object.Equals(dataset, null))
            {
                // Keeps one row per itinerary id, the first in order of appearance.
                // OriginDestinations rows with ids 0, 0, 1, 1, 2 give three rows, for ids 0, 1 and
                // 2. A missing table throws, and the outer catch turns that into false.
                var distinctOrder = dataset.Tables["OriginDestinations"].AsEnumerable().GroupBy(x => x.Field<int>("PricedItineraries_Id")).Select(x => x.FirstOrDefault()).CopyToDataTable();

                dtFlightSegmentList = dataset.Tables["FlightSegmentList"];
                dtOriginDestinations = dataset.Tables["OriginDestinations"];
                dtPricedItineraries = dataset.Tables["PricedItineraries"];
                dtPassengerFare = dataset.Tables["PassengerFare"];

                // The itinerary count is the smaller of MaxSolutions and the number of distinct
                // ids, so MaxSolutions 50 with 120 ids writes 50. A missing or non-numeric setting
                // throws and ends in the catch.
                int orderCount = int.Parse(System.Configuration.ConfigurationManager.AppSettings["MaxSolutions"].ToString()) < distinctOrder.Rows.Count ? int.Parse(System.Configuration.ConfigurationManager.AppSettings["MaxSolutions"].ToString()) : distinctOrder.Rows.Count;

                // A null encoding makes XmlTextWriter write UTF-8 with no encoding attribute in
                // the declaration. The file is overwritten on each run.
                xmlWriter = new System.Xml.XmlTextWriter(xmlPath + "/MasterAirDetailsPre_MY.xml", null);
                xmlWriter.Formatting = System.Xml.Formatting.Indented;
                xmlWriter.WriteStartDocument();

                xmlWriter.WriteStartElement("MasterDetails");

                for (int i = 0; i <= orderCount - 1; i++)
                {
                    // This call must come first. It replaces dtDepartFlight, dtReturnFlight and
                    // dtPrice with this itinerary's rows, which every element below reads.
                    GetItinerararyPriceDetails(int.Parse(distinctOrder.Rows[i]["PricedItineraries_Id"].ToString()));

                    xmlWriter.WriteStartElement("ItineraryDetails");
                    // Index values run MY_0, MY_1 and so on, in the order of distinctOrder.
                    xmlWriter.WriteAttributeString("index", "MY_" + i.ToString());

                    decimal totalFare = 0;
                    decimal baseFare = 0;
                    decimal taxFare = 0;

                    xmlWriter.WriteStartElement("AdtCount");
                    xmlWriter.WriteString(Adt);
                    xmlWriter.WriteEndElement();

                    // Adult figures come from the first fare row of the itinerary, so that row is
                    // taken to be the adult fare. The supplier fares are per passenger and stay so,
                    // as the feed multiplies them by the count; only the total is multiplied here.
                    // For example, base 100 and total 130 with 2 adults gives AdtBaseFare 100,
                    // AdtTaxFees 30 and TotAmount 260.
                    baseFare = decimal.Parse(dtPrice.Rows[0]["BaseFare"].ToString());
                    taxFare = decimal.Parse(dtPrice.Rows[0]["TotalFare"].ToString()) - baseFare;
                    totalFare = (baseFare + taxFare) * int.Parse(Adt);

                    xmlWriter.WriteStartElement("AdtBaseFare");
                    xmlWriter.WriteString(baseFare.ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("RowAdtBaseFare");
                    xmlWriter.WriteString(baseFare.ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("AdtTaxFees");
                    xmlWriter.WriteString(taxFare.ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("AdtMiscFees");
                    xmlWriter.WriteEndElement();


                    // Counts arrive as strings, so only the exact text 0 skips this block. When
                    // children are present but no CHD fare row exists, CopyToDataTable throws on
                    // the empty result and the whole file fails.
                    if (Chd != "0")
                    {
                        baseFare = 0;
                        taxFare = 0;
                        var dtPriceChd = dtPrice.AsEnumerable().Where(x => x.Field<string>("PaxType") == "CHD").CopyToDataTable();

                        baseFare = decimal.Parse(dtPriceChd.Rows[0]["BaseFare"].ToString());
                        taxFare = decimal.Parse(dtPriceChd.Rows[0]["TotalFare"].ToString()) - baseFare;
                        // The child total per passenger is multiplied by the count. For example, 1
                        // child with base 80 and total 100 adds 100 to TotAmount.
                        totalFare += (baseFare + taxFare) * int.Parse(Chd);


                        xmlWriter.WriteStartElement("ChdCount");
                        xmlWriter.WriteString(Chd);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("ChdBaseFare");
                        xmlWriter.WriteString(baseFare.ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("RowChdBaseFare");
                        xmlWriter.WriteString(baseFare.ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("ChdTaxFees");
                        xmlWriter.WriteString(taxFare.ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("ChdMiscFees");
                        xmlWriter.WriteEndElement();

                    }
                    else
                    {
                        // Without children the elements are still written, empty, to keep the
                        // shape. No RowChdBaseFare element is written in this case.
                        xmlWriter.WriteStartElement("ChdCount");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("ChdBaseFare");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("ChdTaxFees");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("ChdMiscFees");
                        xmlWriter.WriteEndElement();

                    }


                    //Infant price 
                    //-------------------------------------------------------------------
                    if (Inf != "0")
                    {
                        xmlWriter.WriteStartElement("InfCount");
                        xmlWriter.WriteString(Inf);
                        xmlWriter.WriteEndElement();

                        // Same lookup as for children: a missing INF row throws and fails the
                        // file. For example, 1 infant with total 20 adds 20 to TotAmount.
                        var result = dtPrice.AsEnumerable().Where(x => x.Field<string>("PaxType") == "INF").CopyToDataTable();

                        baseFare = 0;
                        taxFare = 0;

                        baseFare = decimal.Parse(result.Rows[0]["BaseFare"].ToString());
                        taxFare = decimal.Parse(result.Rows[0]["TotalFare"].ToString()) - baseFare;
                        totalFare += (baseFare + taxFare) * int.Parse(Inf);


                        xmlWriter.WriteStartElement("InfBaseFare");
                        xmlWriter.WriteString(baseFare.ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("RowInfBaseFare");
                        xmlWriter.WriteString(baseFare.ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("InfTaxFees");
                        xmlWriter.WriteString(taxFare.ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("InfMiscFees");
                        xmlWriter.WriteEndElement();

                    }
                    else
                    {
                        // Without infants the elements are written empty, and no RowInfBaseFare
                        // element is written.
                        xmlWriter.WriteStartElement("InfCount");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("InfBaseFare");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("InfTaxFees");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("InfMiscFees");
                        xmlWriter.WriteEndElement();
                    }
                    //-------------Personal yth
                    xmlWriter.WriteStartElement("YthCount");
                    xmlWriter.WriteEndElement();

                    // Youth elements are always left empty, since no youth count is taken.
                    xmlWriter.WriteStartElement("YthBaseFare");
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("YthTaxFees");
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("YthMiscFees");
                    xmlWriter.WriteEndElement();

                    // TotAmount is the sum over all passenger types. 2 adults at 130, 1 child at
                    // 100 and 1 infant at 20 give 380. RowTotAmount repeats the same value.
                    xmlWriter.WriteStartElement("TotAmount");
                    xmlWriter.WriteString(totalFare.ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("RowTotAmount");
                    xmlWriter.WriteString(totalFare.ToString());
                    xmlWriter.WriteEndElement();

                    // Markup elements are written empty here.
                    xmlWriter.WriteStartElement("TotAmountMarkup");
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("markupAmt");
                    xmlWriter.WriteEndElement();

                    //-------------------------

                    // Airline details

                    xmlWriter.WriteStartElement("AirlineCode");
                    // The top-level airline code is that of the first outbound segment only.
                    xmlWriter.WriteString(dtDepartFlight.Rows[0]["MarketingCarriercode"].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("DepartAirlineCode");
                    xmlWriter.WriteString(dtDepartFlight.Rows[0]["MarketingCarriercode"].ToString());
                    xmlWriter.WriteEndElement();


                    // Leg counters are fields shared with the return leg, so they are reset here
                    // for each itinerary.
                    depTravelTime = 0;
                    layOverDepart = dtDepartFlight.Rows.Count;
                    string layOverColor = "";
                    depLayOverTime = 0;
                    depLayOverMinutes = 0;

                    for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
                    {
                        // Contains is a substring test on the comma list. A code found there is
                        // not added to the cache again.
                        if (!airlineCodeStr.Contains(dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString()))
                        {
                            // The value from GetAirlineCode is stored under the carrier code and
                            // written below as DepartAirlineName.
                            htAirLineName.Add(dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString()));
                            airlineCodeStr += dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString() + ",";
                        }
                        if (!airportCodeStr.Contains(dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString()))
                        {
                            htAirportName.Add(dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString()));
                            airportCodeStr += dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString() + ",";
                        }
                        if (!airportCodeStr.Contains(dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()))
                        {
                            htAirportName.Add(dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()));
                            airportCodeStr += dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString() + ",";
                        }

                        xmlWriter.WriteStartElement("DepartPaxRow");
                        xmlWriter.WriteAttributeString("Id", j.ToString());

                        xmlWriter.WriteStartElement("DepartAirlineCode");
                        xmlWriter.WriteString(dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("DepartAirlineName");
                        xmlWriter.WriteString(htAirLineName[dtDepartFlight.Rows[j]["MarketingCarriercode"].ToString()].ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("DepartDepCityName");
                        xmlWriter.WriteString(htAirportName[dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString()].ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("DepartDepCityCode");
                        xmlWriter.WriteString(dtDepartFlight.Rows[j]["DepartureAirportLocationCode"].ToString());
                        xmlWriter.WriteEndElement();

                        // DateTimeOffset.Parse keeps the clock time as the supplier wrote it, so
                        // HH:mm is not converted to another zone. The date is written as day name,
                        // two-digit day, month abbreviation and year.
                        DateTimeOffset depDate = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["DepartureDateTime"].ToString());

                        xmlWriter.WriteStartElement("DepartDepTime");
                        xmlWriter.WriteString(depDate.ToString("HH:mm"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("DepartDepDate");
                        xmlWriter.WriteString(depDate.ToString("ddd, dd MMM yyyy"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("DepartDepFlightno");
                        xmlWriter.WriteString(dtDepartFlight.Rows[j]["MarketingFlightNumber"].ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("DepartArrCityName");
                        xmlWriter.WriteString(htAirportName[dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()].ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("DepartArrCityCode");
                        xmlWriter.WriteString(dtDepartFlight.Rows[j]["ArrivalAirportLocationCode"].ToString());
                        xmlWriter.WriteEndElement();

                        DateTimeOffset arrDate = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["ArrivalDateTime"].ToString());

                        xmlWriter.WriteStartElement("DepartArrTime");
                        xmlWriter.WriteString(arrDate.ToString("HH:mm"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("DepartArrDate");
                        xmlWriter.WriteString(arrDate.ToString("ddd, dd MMM yyyy"));
                        xmlWriter.WriteEndElement();

                        // ReadXml creates terminal columns only if some segment in the reply had
                        // them. When the column is missing, an empty element is written so every
                        // row keeps the same shape.
                        if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                        {
                            xmlWriter.WriteStartElement("OriginTerminal");
                            xmlWriter.WriteString(dtDepartFlight.Rows[j]["OriginTerminal"].ToString());
                            xmlWriter.WriteEndElement();
                        }
                        else { xmlWriter.WriteStartElement("OriginTerminal"); xmlWriter.WriteEndElement(); }

                        if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                        {
                            xmlWriter.WriteStartElement("DestinationTerminal");
                            xmlWriter.WriteString(dtDepartFlight.Rows[j]["DestinationTerminal"].ToString());
                            xmlWriter.WriteEndElement();
                        }
                        else { xmlWriter.WriteStartElement("DestinationTerminal"); xmlWriter.WriteEndElement(); }

                        xmlWriter.WriteStartElement("TravelTime");
                        xmlWriter.WriteString(dtDepartFlight.Rows[j]["JourneyDuration"].ToString());
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("Equipment");
                        xmlWriter.WriteString(dtDepartFlight.Rows[j]["Equipment"].ToString());
                        xmlWriter.WriteEndElement();


                        // BookingCode is written empty.
                        xmlWriter.WriteStartElement("BookingCode");
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteEndElement();

                        // JourneyDuration is summed as whole minutes and covers flight time only,
                        // not the gaps between segments. int.Parse throws on an empty value.
                        depTravelTime += int.Parse(dtDepartFlight.Rows[j]["JourneyDuration"].ToString());
                        // layOverDepart counts the segments left, including this one. A value
                        // above 1 means a next segment exists, so j + 1 is in range. The gap runs
                        // from this arrival to the next departure.
                        if ((layOverDepart) > 1)
                        {
                            DateTimeOffset a = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["ArrivalDateTime"].ToString());
                            DateTimeOffset d = DateTimeOffset.Parse(dtDepartFlight.Rows[j + 1]["DepartureDateTime"].ToString());
                            day = 0; hours = 0; minutes = 0;
                            TimeSpan diff = d.Subtract(a);
                            day = diff.Days;

                            // Whole days are turned into hours. A gap of 1 day 2 hours 15 minutes
                            // adds 26 to the hour total and 15 to the minute total.
                            if (day > 0)
                            {
                                hours = (day * 24) + diff.Hours;
                            }
                            else
                            {
                                hours = diff.Hours;
                            }

                            depLayOverTime = hours + depLayOverTime;


                            minutes = diff.Minutes;
                            depLayOverMinutes = minutes + depLayOverMinutes;
                        }

                        layOverDepart--;
                    }

                    // Folds the minute total into hours, then sets the layover band. Gaps of 1h50
                    // and 2h40 give 3 hours and 90 minutes. 90/60 = 1.5, so the hours become 4 and
                    // the minutes 30.
                    try
                    {
                        string actualMins = "";



                        if (depLayOverMinutes < 60)
                        {
                            actualMins = depLayOverMinutes.ToString();
                        }
                        else
                        {
                            double hrs = depLayOverMinutes / 60d;
                            decimal hrs1 = decimal.Parse(Math.Truncate(hrs).ToString());
                            decimal decHrs = (decimal.Parse(hrs.ToString()) - hrs1);
                            decimal minus = Math.Floor(decHrs * 60);


                            actualMins = Math.Round(minus, 2).ToString();
                            depLayOverTime = (int)hrs1 + depLayOverTime;
                        }

                        if (depLayOverTime != 0)
                        {
                            // The band value is the text hours.minutes read as a decimal, not a
                            // fraction of an hour, so 4 hours 30 gives 4.30 and falls in band 2.
                            // Up to 4 is band 1, above 4 up to 8 is band 2, and more is band 3. A
                            // total under one hour is band 1.
                            decimal appMinsT = decimal.Parse(depLayOverTime.ToString() + "." + actualMins.ToString());

                            if (appMinsT <= 4) layOverColor = "1";
                            else if (appMinsT > 4 && appMinsT <= 8) layOverColor = "2";
                            else layOverColor = "3";
                        }
                        else layOverColor = "1";
                    }
                    catch (Exception ex)
                    { }

                    // A failure in the banding above leaves layOverColor empty, and that empty
                    // value is written for a leg with more than one segment. A single-segment leg
                    // always gets band 1.
                    if (dtDepartFlight.Rows.Count > 1)
                    {
                        xmlWriter.WriteStartElement("DepStopDurationColor");
                        xmlWriter.WriteString(layOverColor);
                        xmlWriter.WriteEndElement();
                    }
                    else
                    {
                        xmlWriter.WriteStartElement("DepStopDurationColor");
                        xmlWriter.WriteString("1");
                        xmlWriter.WriteEndElement();
                    }



                    // Builds the duration text from the summed minutes: 245 minutes gives 4h 5m,
                    // and a zero sum gives 0h 0m.
                    if (depTravelTime > 0)
                    {
                        double hrs = depTravelTime / 60d;
                        decimal hrs1 = decimal.Parse(Math.Truncate(hrs).ToString());
                        decimal minus = depTravelTime % 60;

                        xmlWriter.WriteStartElement("DepartDuration");
                        xmlWriter.WriteString(hrs1.ToString() + "h " + minus.ToString() + "m");
                        xmlWriter.WriteEndElement();
                    }
                    else
                    {
                        xmlWriter.WriteStartElement("DepartDuration");
                        xmlWriter.WriteString("0h 0m");
                        xmlWriter.WriteEndElement();
                    }


                    // The same counters are reused for the return leg. layOverDepart now counts
                    // return segments.
                    depTravelTime = 0;
                    layOverDepart = dtReturnFlight.Rows.Count;
                    layOverColor = "";
                    depLayOverTime = 0;
                    depLayOverMinutes = 0;

                    // Return segments are written only for journey type R. Other types get no
                    // ReturnPaxRow, RetStopDurationColor or ReturnDuration.
                    if (jType == "R")
                    {

                        // Mirrors the outbound loop with Return element names and uses the same
                        // name caches.
                        for (int j = 0; j < dtReturnFlight.Rows.Count; j++)
                        {
                            if (!airlineCodeStr.Contains(dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString()))
                            {
                                htAirLineName.Add(dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString(), commonFunction.GetAirlineCode(dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString()));
                                airlineCodeStr += dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString() + ",";
                            }
                            if (!airportCodeStr.Contains(dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString()))
                            {
                                htAirportName.Add(dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString(), commonFunction.GetAirportName(dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString()));
                                airportCodeStr += dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString() + ",";
                            }
                            if (!airportCodeStr.Contains(dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()))
                            {
                                htAirportName.Add(dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString(), commonFunction.GetAirportName(dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()));
                                airportCodeStr += dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString() + ",";
                            }

                            xmlWriter.WriteStartElement("ReturnPaxRow");
                            xmlWriter.WriteAttributeString("Id", j.ToString());

                            xmlWriter.WriteStartElement("ReturnAirlineCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnAirlineName");
                            xmlWriter.WriteString(htAirLineName[dtReturnFlight.Rows[j]["MarketingCarriercode"].ToString()].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnDepCityName");
                            xmlWriter.WriteString(htAirportName[dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString()].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnDepCityCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[j]["DepartureAirportLocationCode"].ToString());
                            xmlWriter.WriteEndElement();

                            DateTimeOffset returndepDate = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["DepartureDateTime"].ToString());

                            xmlWriter.WriteStartElement("ReturnDepTime");
                            xmlWriter.WriteString(returndepDate.ToString("HH:mm"));
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnDepDate");
                            xmlWriter.WriteString(returndepDate.ToString("ddd, dd MMM yyyy"));
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnDepFlightno");
                            xmlWriter.WriteString(dtReturnFlight.Rows[j]["MarketingFlightNumber"].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnArrCityName");
                            xmlWriter.WriteString(htAirportName[dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString()].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnArrCityCode");
                            xmlWriter.WriteString(dtReturnFlight.Rows[j]["ArrivalAirportLocationCode"].ToString());
                            xmlWriter.WriteEndElement();


                            DateTimeOffset returnarrDate = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["ArrivalDateTime"].ToString());

                            xmlWriter.WriteStartElement("ReturnArrTime");
                            xmlWriter.WriteString(returnarrDate.ToString("HH:mm"));
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("ReturnArrDate");
                            xmlWriter.WriteString(returnarrDate.ToString("ddd, dd MMM yyyy"));
                            xmlWriter.WriteEndElement();

                            if (dtReturnFlight.Columns.Contains("OriginTerminal"))
                            {
                                xmlWriter.WriteStartElement("OriginTerminal");
                                xmlWriter.WriteString(dtReturnFlight.Rows[j]["OriginTerminal"].ToString());
                                xmlWriter.WriteEndElement();
                            }
                            else { xmlWriter.WriteStartElement("OriginTerminal"); xmlWriter.WriteEndElement(); }

                            if (dtReturnFlight.Columns.Contains("DestinationTerminal"))
                            {
                                xmlWriter.WriteStartElement("DestinationTerminal");
                                xmlWriter.WriteString(dtReturnFlight.Rows[j]["DestinationTerminal"].ToString());
                                xmlWriter.WriteEndElement();
                            }
                            else { xmlWriter.WriteStartElement("DestinationTerminal"); xmlWriter.WriteEndElement(); }

                            xmlWriter.WriteStartElement("TravelTime");
                            xmlWriter.WriteString(dtReturnFlight.Rows[j]["JourneyDuration"].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("Equipment");
                            xmlWriter.WriteString(dtReturnFlight.Rows[j]["Equipment"].ToString());
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("BookingCode");
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteEndElement();

                            depTravelTime += int.Parse(dtReturnFlight.Rows[j]["JourneyDuration"].ToString());

                            if ((layOverDepart) > 1)
                            {
                                DateTimeOffset a = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["ArrivalDateTime"].ToString());
                                DateTimeOffset d = DateTimeOffset.Parse(dtReturnFlight.Rows[j + 1]["DepartureDateTime"].ToString());
                                day = 0; hours = 0; minutes = 0;
                                TimeSpan diff = d.Subtract(a);
                                day = diff.Days;

                                if (day > 0)
                                {
                                    hours = (day * 24) + diff.Hours;
                                }
                                else
                                {
                                    hours = diff.Hours;
                                }

                                depLayOverTime = hours + depLayOverTime;

                                minutes = diff.Minutes;
                                depLayOverMinutes = diff.Minutes + depLayOverMinutes;
                            }

                            layOverDepart--;
                        }

                        // Same minute folding and banding as outbound, applied to the return leg's
                        // gaps.
                        try
                        {
                            string actualMins = "";

                            if (depLayOverMinutes < 60)
                            {
                                actualMins = depLayOverMinutes.ToString();
                            }
                            else
                            {
                                double hrs = depLayOverMinutes / 60d;
                                decimal hrs1 = decimal.Parse(Math.Truncate(hrs).ToString());
                                decimal decHrs = (decimal.Parse(hrs.ToString()) - hrs1);
                                decimal minus = Math.Floor(decHrs * 60);

                                actualMins = Math.Round(minus, 2).ToString();
                                depLayOverTime = (int)hrs1 + depLayOverTime;
                            }

                            if (depLayOverTime != 0)
                            {
                                decimal appMinsT = decimal.Parse(depLayOverTime.ToString() + "." + actualMins.ToString());

                                if (appMinsT <= 4) layOverColor = "1";
                                else if (appMinsT > 4 && appMinsT <= 8) layOverColor = "2";
                                else layOverColor = "3";
                            }
                            else layOverColor = "1";
                        }
                        catch (Exception ex)
                        { }

                        // A single-segment return leg always gets band 1. An empty value is
                        // written if the banding above failed.
                        if (dtReturnFlight.Rows.Count > 1)
                        {
                            xmlWriter.WriteStartElement("RetStopDurationColor");
                            xmlWriter.WriteString(layOverColor);
                            xmlWriter.WriteEndElement();
                        }
                        else
                        {
                            xmlWriter.WriteStartElement("RetStopDurationColor");
                            xmlWriter.WriteString("1");
                            xmlWriter.WriteEndElement();
                        }


                        // Return duration text from the summed minutes, in the same hours and
                        // minutes form as DepartDuration.
                        if (depTravelTime > 0)
                        {
                            double hrs = depTravelTime / 60d;
                            decimal hrs1 = decimal.Parse(Math.Truncate(hrs).ToString());
                            decimal minus = depTravelTime % 60;

                            xmlWriter.WriteStartElement("ReturnDuration");
                            xmlWriter.WriteString(hrs1.ToString() + "h " + minus.ToString() + "m");
                            xmlWriter.WriteEndElement();
                        }
                        else
                        {
                            xmlWriter.WriteStartElement("ReturnDuration");
                            xmlWriter.WriteString("0h 0m");
                            xmlWriter.WriteEndElement();
                        }

                    }


                    // Misc and fare elements are written empty. FareRuleKey, FareInfoRef, FareType
                    // and FareBasis sit inside MiscDetails, which closes after them.
                    xmlWriter.WriteComment("Misc Details");
                    xmlWriter.WriteStartElement("MiscDetails");
                    xmlWriter.WriteStartElement("DepartMiscDetails");
                    xmlWriter.WriteAttributeString("Id", "0");
                    xmlWriter.WriteStartElement("Key");
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    if (jType == "R")
                    {
                        xmlWriter.WriteStartElement("ReturnMiscDetails");
                        xmlWriter.WriteAttributeString("Id", "0");
                        xmlWriter.WriteStartElement("Key");
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteStartElement("FareRuleKey");
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("FareInfoRef");
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("FareType");
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("FareBasis");
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();


                    //Minor details
                    xmlWriter.WriteStartElement("DepartAirlineName");
                    // Leg summary for the outbound side. It takes the first segment's airline name
                    // and departure city, the last segment's arrival city, and stops as segments
                    // minus one, so three segments give 2.
                    xmlWriter.WriteString(htAirLineName[dtDepartFlight.Rows[0]["MarketingCarriercode"].ToString()].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("DepartStopCount");
                    xmlWriter.WriteString((dtDepartFlight.Rows.Count - 1).ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("DepartDepCityCode");
                    xmlWriter.WriteString(dtDepartFlight.Rows[0]["DepartureAirportLocationCode"].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("DepartArrCityCode");
                    xmlWriter.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalAirportLocationCode"].ToString());
                    xmlWriter.WriteEndElement();

                    // DepartDepDate and DepartArrDate here carry only the HH:mm time of the first
                    // departure and the last arrival, unlike the dated values in each
                    // DepartPaxRow.
                    DateTimeOffset _miscDepDate = DateTimeOffset.Parse(dtDepartFlight.Rows[0]["DepartureDateTime"].ToString());

                    xmlWriter.WriteStartElement("DepartDepDate");
                    xmlWriter.WriteString(_miscDepDate.ToString("HH:mm"));
                    xmlWriter.WriteEndElement();

                    DateTimeOffset _miscarrDate = DateTimeOffset.Parse(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalDateTime"].ToString());

                    xmlWriter.WriteStartElement("DepartArrDate");
                    xmlWriter.WriteString(_miscarrDate.ToString("HH:mm"));
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("Equipment");
                    xmlWriter.WriteString(dtDepartFlight.Rows[0]["Equipment"].ToString());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("DepartBookingCode");
                    xmlWriter.WriteEndElement();

                    // Closes ItineraryDetails. The next loop turn starts by reloading the shared
                    // tables.
                    xmlWriter.WriteEndElement();
                    //------------------------
                }
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndDocument();
                // Close flushes the file. An exception before this point leaves the file
                // incomplete.
                xmlWriter.Close();
            }
        }
        catch (Exception ex)
        {
            // Closing releases the file handle so a later run can overwrite the file. The method
            // reports failure, and the partial file stays on disk.
            if (xmlWriter != null) xmlWriter.Close();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Loads one itinerary's rows into the shared tables. LegIndicator 0 marks outbound legs and 1
    /// marks return legs. Segments come from joining FlightSegmentList on SegmentRef. Join keeps
    /// FlightSegmentList order, and the layover math pairs neighbouring rows, so that order must be
    /// chronological within a leg. A Where with no match makes CopyToDataTable throw, which ends
    /// the caller's write.
    /// </summary>
    private void GetItinerararyPriceDetails(int resultId)
    {

        dtOutboundLegsClone = dtOriginDestinations.AsEnumerable().Where(x => x.Field<int>("PricedItineraries_Id") == resultId && x.Field<string>("LegIndicator") == "0").CopyToDataTable();
        if (dtOutboundLegsClone.Rows.Count > 0)
        {
            dtDepartFlight = dtFlightSegmentList.AsEnumerable().Join(dtOutboundLegsClone.AsEnumerable(), e1 => e1.Field<string>("SegmentRef"), e2 => e2.Field<string>("SegmentRef"), (e1, e2) => e1).CopyToDataTable();
        }

        // Reads the jType field set by GetMaster_tp. For other journey types, dtReturnFlight keeps
        // whatever it held before.
        if (jType == "R")
        {
            dtInboundLegsClone = dtOriginDestinations.AsEnumerable().Where(x => x.Field<int>("PricedItineraries_Id") == resultId && x.Field<string>("LegIndicator") == "1").CopyToDataTable();
            if (dtInboundLegsClone.Rows.Count > 0)
            {
                dtReturnFlight = dtFlightSegmentList.AsEnumerable().Join(dtInboundLegsClone.AsEnumerable(), e1 => e1.Field<string>("SegmentRef"), e2 => e2.Field<string>("SegmentRef"), (e1, e2) => e1).CopyToDataTable();
            }
        }

        // FareRef holds the id of a FlightFaresList, and that list's PassengerFare rows become
        // dtPrice. If no priced itinerary has this id, dtPrice keeps the previous itinerary's
        // rows.
        var PriceDetailsClone = dtPricedItineraries.AsEnumerable().Where(x => x.Field<int>("PricedItineraries_Id") == resultId).FirstOrDefault();
        if (PriceDetailsClone != null)
        {
            dtPrice = dtPassengerFare.AsEnumerable().Where(x => x.Field<int>("FlightFaresList_Id") == int.Parse(PriceDetailsClone["FareRef"].ToString())).CopyToDataTable();
        }


    }

}
