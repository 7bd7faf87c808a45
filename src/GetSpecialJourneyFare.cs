/*
 * Prices the outbound part of a low-fare search against stored special fares and writes the
 * matches to a master XML file and to a feed string that is returned. GetSpecialJourneyFareDetail
 * gets offline fare rows for the search, from session or through checkOfflineFare, reads special
 * journey settings, sends a Travelport low-fare request only when no response file exists yet, and
 * loads the response into a DataSet. For each pricing solution, BindFlightDetails and its helpers
 * narrow shared tables to that solution's outbound segments, passenger prices and fare rules
 * before the caller compares totals and writes output. Most state lives in instance fields, so
 * these calls rely on this order and on one instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using Travelport.UniversalApi.Connection.CSharp;
using System.Web;
using System.Xml;
using Core.Common;
using zenvoTo;

public class GetSpecialJourneyFare
{
    /// <summary>
    /// Search values copied in only when the offline fare table has to be queried again;
    /// checkOfflineFare reads them from here rather than from parameters, so they must be set
    /// before it runs.
    /// </summary>
    string departCode;
    string arrivalCode;
    string departDate;
    string cabinClass;
    string adtCount;
    string chdCount;
    string infCount;
    /// <summary>
    /// The cabin code exactly as the caller passed it (for example "BIZ"); it goes into the class
    /// element of each flight-form feed entry.
    /// </summary>
    string cabinCodeStr;
    /// <summary>
    /// The value returned to the caller. It is assigned only after the master file is closed
    /// normally, so a run that skips the search or fails keeps whatever it held before, null on a
    /// fresh instance.
    /// </summary>
    string momondoFinalMaster;
    string indexIdStr;
    /// <summary>
    /// Base URL from app settings; each feed entry's link is this value followed by the encrypted
    /// query string.
    /// </summary>
    string landingUrl;
    string landingUrlStr;
    /// <summary>
    /// Holds "websiteId=" plus the account number and starts every encrypted landing query string.
    /// </summary>
    string landingWebsiteId;
    string encryptUrlStr;
    /// <summary>
    /// The userHit argument kept for the landing query string built inside the feed builders.
    /// </summary>
    string userHitStr;
    /// <summary>
    /// Long cabin name after mapping (for example "Economy"); written into every segment's cabin
    /// element and into the landing query string.
    /// </summary>
    string cabinClassStr;
    /// <summary>
    /// Single-letter cabin code when the input was one of the four known codes, otherwise the raw
    /// input; part of the session cache key.
    /// </summary>
    string cabinClassCode;
    /// <summary>
    /// Fee elements for the entry being built; cleared by each feed builder before getFeesString
    /// appends to it.
    /// </summary>
    string feeStr;
    /// <summary>
    /// Currency code from app settings, written unchanged into every feed entry.
    /// </summary>
    string currencyCode;
    /// <summary>
    /// Feed entries accumulate here, one per qualifying solution, and the finished string is copied
    /// into momondoFinalMaster at the end of a run.
    /// </summary>
    string momondoMasterXmlStr;
    /// <summary>
    /// These three are set by GetSepcialJourneyDetail when a matching special journey row lists one
    /// of the offline airline codes; without such a match they keep their previous values (null on
    /// a fresh instance) and the defaults below apply.
    /// </summary>
    string SplReturnDays;
    string SplInboundCabinCode;
    string SplOutboundCabinCode;

    /// <summary>
    /// Passenger counts arrive as strings: they are parsed with int.Parse, and child and infant
    /// handling compares them with the literal "0", so "00" counts as present.
    /// marketingMediaTPMasterXml equal to "IM" adds a logo element to each feed entry, and Provider
    /// "JR" picks the variant feed form over the flight form.
    /// </summary>
    public string GetSpecialJourneyFareDetail(string DepartCode, string ArrivalCode, string DepartDate, string cabinCode, string adtcount, string chdcount,string infcount,string marketingMediaTPMasterXml,string journeyType,string xmlpath,string AccountNo,string userHit,string Provider = null)
    {
        //Provider = JR or momondo
        XmlTextWriter oWriter = null;
        try
        {
            // Infants are left out of this total; it is only compared with PaxCount in the offline
            // fare filter. A non-numeric count throws here and the catch logs it, so nothing is
            // written.
            totalPax = int.Parse(adtcount) + int.Parse(chdcount);
            string tpCabinClassCode = "";
            cabinCodeStr = cabinCode;
            // Maps the request cabin code to a single-letter code and a long name, e.g. "ECO"
            // gives "Y" and "Economy". Any other code leaves tpCabinClassCode empty and cabinCode
            // unchanged.
            if (cabinCode == "BIZ")
            {
                tpCabinClassCode = "J";
                cabinCode = "Business";
            }
            else if (cabinCode == "ECO")
            {
                tpCabinClassCode = "Y";
                cabinCode = "Economy";
            }
            else if (cabinCode == "FST")
            {
                tpCabinClassCode = "F";
                cabinCode = "First";
            }
            else if (cabinCode == "FLX")
            {
                tpCabinClassCode = "P";
                cabinCode = "PremiumEconomy";
            }
            cabinClassStr = cabinCode;

            // Falls back to the raw cabin input when no letter was mapped, so an unknown code
            // still yields a usable cache key and offline lookup value.
            cabinClassCode = string.IsNullOrEmpty(tpCabinClassCode) ? cabinCode : tpCabinClassCode;
            userHitStr = userHit;
            // AppSettings returns null for a missing key, so ToString throws here and the whole
            // run ends in the catch.
            landingUrl =ConfigurationManager.AppSettings["landingUrl"].ToString();
            landingWebsiteId = "websiteId=" + AccountNo;
            currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();

            // The offline fare table is cached in session only when it has rows. An empty result
            // is therefore queried again on every call, while a non-empty one is reused for later
            // calls with the same search values.
            string offlineFareKey = DepartCode + "|" + ArrivalCode + "|" + DepartDate + "|" + cabinClassCode + "|" + adtcount + "|" + chdcount + "|" + infcount + "|" + AccountNo;
            // The key compared here is built the same way, field by field, as the one stored by
            // checkOfflineFare; the two must stay in step or the session table is never reused.
            if (object.Equals(HttpContext.Current.Session["dtofflineDBSpecialfare"], null) || !object.Equals(HttpContext.Current.Session["dtofflineDBSpecialfareKey"], offlineFareKey))
            {
                departCode = DepartCode;
                arrivalCode = ArrivalCode;
                departDate = DepartDate;
                // Same value as cabinClassCode; checkOfflineFare sends it as the cabin for the
                // offline lookup.
                cabinClass = string.IsNullOrEmpty(tpCabinClassCode) ? cabinCode : tpCabinClassCode;

                adtCount = adtcount;
                chdCount = chdcount;
                infCount = infcount;
                // Set before checkOfflineFare because it is passed on as the journey type, and it
                // also names the cached response file and the master file.
                jTypeStr = "Z";
                checkOfflineFare(AccountNo);
            }
            else
                dtofflineDBfare = HttpContext.Current.Session["dtofflineDBSpecialfare"] as DataTable;

            // With no offline rows no request is sent and no file is written; the method returns
            // the earlier momondoFinalMaster.
            if (!object.Equals(dtofflineDBfare, null))
            {
                if (dtofflineDBfare.Rows.Count > 0)
                {
                    // Distinct airline codes from the offline rows; they choose which special
                    // journey row applies and are passed to the search as its airline list.
                    List<string> AirlineCodeList = dtofflineDBfare.AsEnumerable().Select(u => u.Field<string>("Airline Code")).Distinct().ToList();
                    // tpCabinClassCode is the cabin passed here, so an unknown cabin sends an
                    // empty string, which any OutboundCabinCode value contains.
                    GetSepcialJourneyDetail(AccountNo, DepartCode, ArrivalCode, AirlineCodeList, tpCabinClassCode);

                    // The response file is a cache keyed only by xmlpath and jTypeStr; when it
                    // exists no request is sent and its contents are used whatever the current
                    // search values are.
                    if (!System.IO.File.Exists(xmlpath + "/01_1P_LowFareSearchReq_RW_Res_" + jTypeStr + ".xml"))
                    {
                        string ReturnDate = string.Empty;
                        string tpCabinClass = string.Empty;
                        // The return date is the departure date plus SplReturnDays, or plus 30
                        // days when no value is set; e.g. SplReturnDays "7" gives a return seven
                        // days after departure. A non-numeric value throws and ends the run.
                        if (string.IsNullOrEmpty(SplReturnDays))
                        {
                            DateTime depdt = DateTime.Parse(DepartDate);
                            depdt = depdt.AddDays(30);
                            ReturnDate = depdt.ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            DateTime depdt = DateTime.Parse(DepartDate);
                            depdt = depdt.AddDays(int.Parse(SplReturnDays));
                            ReturnDate = depdt.ToString("yyyy-MM-dd");
                        }

                        // Only a non-empty outbound code changes the outbound cabin, mapping J, Y,
                        // F and P to long names; any other value keeps the cabinCode mapped at the
                        // top.
                        if (string.IsNullOrEmpty(SplOutboundCabinCode))
                            tpCabinClass = SplOutboundCabinCode;
                        else
                        {
                            if (SplOutboundCabinCode == "J")
                            {
                                cabinCode = "Business";
                            }
                            else if (SplOutboundCabinCode == "Y")
                            {
                                cabinCode = "Economy";
                            }
                            else if (SplOutboundCabinCode == "F")
                            {
                                cabinCode = "First";
                            }
                            else if (SplOutboundCabinCode == "P")
                            {
                                cabinCode = "PremiumEconomy";
                            }
                        }


                        string rCabinClass = "";
                        // The inbound cabin follows the outbound cabin unless the special journey
                        // row gives its own J, Y, F or P code.
                        if (string.IsNullOrEmpty(SplInboundCabinCode))
                            rCabinClass = cabinCode;
                        else
                        {
                            if (SplInboundCabinCode == "J")
                            {
                                rCabinClass = "Business";
                            }
                            else if (SplInboundCabinCode == "Y")
                            {
                                rCabinClass = "Economy";
                            }
                            else if (SplInboundCabinCode == "F")
                            {
                                rCabinClass = "First";
                            }
                            else if (SplInboundCabinCode == "P")
                            {
                                rCabinClass = "PremiumEconomy";
                            }
                        }

                        #region TP Low Fare Search
                        // Everything the call needs is passed in; its request must be on disk as
                        // 01_1P_LowFareSearchReq_RW_Rq.xml under xmlpath by the time the next
                        // steps load it.
                        TravelPortCompressResult travelPortCompressResult = new TravelPortCompressResult();
                        // The endpoint comes from the tpUrl setting read when the object was
                        // built; an empty or malformed value makes the Uri constructor throw into
                        // the catch.
                        tpConnection.Uri = new Uri(tpUri.ToString());
                        travelPortCompressResult.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinCode, int.Parse(adtcount), int.Parse(chdcount), int.Parse(infcount), "R",  xmlpath, "", "", AirlineCodeList, null, "", null, true, AccountNo, null, rCabinClass);

                        XmlDocument x = new XmlDocument();
                        x.Load(xmlpath + "/01_1P_LowFareSearchReq_RW_Rq.xml");
                        // The loaded request document is sent over the Travelport connection and
                        // the reply comes back as an XmlDocument.
                        XmlDocument y = tpConnection.SendRequest(x);
                        // A null reply writes no file, so the ReadXml below fails on the missing
                        // file and the run ends in the catch.
                        if (!object.Equals(y, null))
                        {
                            y.Save(xmlpath.ToString() + "/01_1P_LowFareSearchReq_RW_Res_" + jTypeStr + ".xml");
                        }
                        #endregion
                    }

                    dataset = new DataSet();
                    // ReadXml infers a schema: each repeated element becomes a table, attributes
                    // and text become string columns, and nesting adds integer columns such as
                    // AirPricingSolution_Id that link child rows to their parent.
                    dataset.ReadXml(xmlpath + "/01_1P_LowFareSearchReq_RW_Res_" + jTypeStr + ".xml");

                    if (!object.Equals(dataset, null))
                    {
                        // Cleared so the markup lookups below start without a session value from
                        // earlier searches.
                        HttpContext.Current.Session["dtMarkupDetails"] = null;

                        // A table whose element is absent from the response comes back null, and
                        // the code that reads it later throws into the catch.
                        dtAirPricingSolution = dataset.Tables["AirPricingSolution"];
                        dtJourney = dataset.Tables["Journey"];
                        dtFareInfo = dataset.Tables["FareInfo"];
                        dtAirSegment = dataset.Tables["AirSegment"];
                        dtFlightDetails = dataset.Tables["FlightDetails"];
                        dtFlightDetailsRef = dataset.Tables["FlightDetailsRef"];
                        dtFareRuleKey = dataset.Tables["FareRuleKey"];
                        dtBookingCodeInfo = dataset.Tables["CodeshareInfo"];
                        dtPassengerType = dataset.Tables["PassengerType"];
                        dtBookingInfo = dataset.Tables["BookingInfo"];
                        dtAirSegmentRef = dataset.Tables["AirSegmentRef"];
                        dtAirPriceInfo = dataset.Tables["AirPricingInfo"];
                        dtFareInfoRef = dataset.Tables["FareInfoRef"];
                        dtConnection = dataset.Tables["Connection"];
                        // Clone copies only the schema, so the price columns can be retyped to
                        // decimal before any rows arrive; imported text is then converted to
                        // numbers.
                        dtPricingSolutionClone = dtAirPricingSolution.Clone();
                        dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(System.Decimal);
                        dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(System.Decimal);
                        dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(System.Decimal);

                        foreach (DataRow r in dtAirPricingSolution.Rows)
                        {
                            // The first three characters of each price are dropped so the rest
                            // parses as a number, e.g. "ABC250.00" becomes "250.00".
                            string discnt_totalPrice = r["TotalPrice"].ToString().Remove(0, 3);
                            string discnt_basePrice = r["BasePrice"].ToString().Remove(0, 3);
                            string discnt_tax = r["Taxes"].ToString().Remove(0, 3);

                            // The trimmed text is written back into the source row so ImportRow
                            // carries numeric text into the decimal columns of the clone.
                            r["TotalPrice"] = discnt_totalPrice;
                            r["BasePrice"] = discnt_basePrice;
                            r["Taxes"] = discnt_tax;
                            dtPricingSolutionClone.ImportRow(r);

                        }

                        // With no sort set, ToTable keeps row order, so solution positions here
                        // match the order of the response.
                        dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();


                        // A null encoding writes UTF-8; an existing file of the same name is
                        // replaced.
                        oWriter = new XmlTextWriter(xmlpath + "/MasterAirDetails_TP" + jTypeStr + ".xml", null);
                        oWriter.Formatting = Formatting.Indented;
                        oWriter.WriteStartDocument();
                        oWriter.WriteStartElement("MasterDetails");

                        // One pass per pricing solution; solCount also forms the index id that
                        // ties a feed entry to its ItineraryDetails element.
                        for (int solCount = 0; solCount < dtAirPricingSolution.Rows.Count; solCount++)
                        {

                            #region local variables
                            decimal totAdtBaseFare = 0, totChdBaseFare = 0, totInfBaseFare = 0, maxTotalPrice = 0, childPrice = 0, infantPrice = 0;
                            string momondoAirlineCode = "";
                            decimal markupamnt = 0;
                            // BindFlightDetails refills dtNewAirPrice, dtDepartFlight,
                            // dtDepartFlight_Segment and dtNewFareRuleKeyInfo for this solution,
                            // and everything below reads those shared tables.
                            string airPriceSolId = dtAirPricingSolution.Rows[solCount]["AirPricingSolution_Id"].ToString();
                            BindFlightDetails(airPriceSolId);
                            string departSegmentCount = (dtDepartFlight.Rows.Count - 1).ToString();
                            // After the sort by DepartureTime, row 0 is the earliest outbound
                            // flight, so its carrier and booking code represent the whole
                            // itinerary in the markup call and the offline filter.
                            string depAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();
                            string bookingCode = dtDepartFlight.Rows[0]["BookingCode"].ToString();
                            string returnSegmentCount = null;

                            // Keeps distinct combinations of the four columns, so Rows[0] below is
                            // the first distinct fare rule for this solution.
                            dtNewFareRuleKeyInfo = dtNewFareRuleKeyInfo.DefaultView.ToTable(true, "FareRuleKey_Text", "FareInfoRef", "FareType", "FareBasis");
                            
                            // Each passenger type's total is base price plus taxes from its
                            // pricing row, e.g. "ABC100.00" and "ABC20.00" give 120.00. Types
                            // other than ADT, CNN and INF are ignored, a row that fails to parse
                            // leaves that total at 0, and a later row of the same type replaces an
                            // earlier one.
                            for (int i = 0; i < dtNewAirPrice.Rows.Count; i++)
                            {
                                try
                                {
                                    string psrType = dtNewAirPrice.Rows[i]["PassengerType"].ToString();
                                    decimal basePrice = decimal.Parse(dtNewAirPrice.Rows[i]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    decimal taxPrice = decimal.Parse(dtNewAirPrice.Rows[i]["Taxes"].ToString().Remove(0, 3).ToString());
                                    if (psrType == "ADT")
                                    {
                                        totAdtBaseFare = basePrice + taxPrice;
                                    }
                                    else if (psrType == "CNN")
                                    {
                                        totChdBaseFare = basePrice + taxPrice;
                                    }
                                    else if (psrType == "INF")
                                    {
                                        totInfBaseFare = basePrice + taxPrice;
                                    }
                                }
                                catch (Exception) { }

                            }
                            // retTotTime stays 0, and depHoures and depMins stay 0 when there is
                            // no flight time.
                            decimal depTotTime = 0, retTotTime = 0, depHoures = 0, depMins = 0;
                            depTravelTime = 0;
                            // Sums the outbound segments' FlightTime values, which the duration
                            // split below treats as minutes.
                            for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                            {
                                depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[i]["FlightTime"].ToString());
                            }
                            if (depTravelTime > 0)
                            {
                                // Whole hours and remaining minutes, e.g. 135 minutes gives 2 and
                                // 15.
                                double minutes = depTravelTime / 60d;
                                depHoures = decimal.Parse(Math.Truncate(minutes).ToString());
                                depMins = depTravelTime % 60;
                            }

                            depTravelTime = 0;
                            // Packs hours and minutes into one decimal as hours.minutes rather
                            // than fractional hours: 2 hours 15 minutes becomes 2.15, and 2 hours
                            // 5 minutes becomes 2.05 because minutes are padded to two digits.
                            depTotTime = Convert.ToDecimal(depHoures.ToString() + "." + depMins.ToString("00"));
                            
                            // Stop counts are segment counts minus one; dtReturnFlight has no rows
                            // here, so the return count passed on is -1.
                            int departStopOverCount = dtDepartFlight.Rows.Count - 1;
                            int returnStopOverCount = dtReturnFlight.Rows.Count - 1;
                            // Fills adtMarkup, chdMarkup and infMarkup through ref parameters. The
                            // fare type comes from the first fare rule row, so a solution without
                            // fare rule rows throws here and ends the whole run in the catch.
                            totalMarkup = markup_function.getTotalMarkupWithMarkupType(DepartCode, ArrivalCode, depAirlineCode, tpCabinClassCode, int.Parse(adtcount), int.Parse(chdcount), int.Parse(infcount), DepartDate, "", depTotTime, retTotTime, ref adtMarkup, ref chdMarkup, ref infMarkup, AccountNo, dtNewFareRuleKeyInfo.Rows[0]["fareType"].ToString(), null, totAdtBaseFare, totChdBaseFare, totInfBaseFare, departStopOverCount, returnStopOverCount, bookingCode, returnSegmentCount, "Z", null, null);
                            decimal specialFareAmt = 0;

                            // Markup for the whole party is each per-passenger markup times its
                            // count, e.g. adult 10 × 2 plus child 5 × 1 gives 25.
                            markupamnt = adtMarkup * (int.Parse(adtcount));
                            if (chdcount != "0")
                                markupamnt = markupamnt + chdMarkup * (int.Parse(chdcount));
                            if (infcount != "0")
                                markupamnt = markupamnt + infMarkup * (int.Parse(infcount));

                            #endregion

                            // Search total plus party markup, e.g. 500 + 25 = 525; totAmt may
                            // later be replaced by the offline total, while totAmtMarkup keeps
                            // this sum.
                            string totAmt = (decimal.Parse(dtAirPricingSolution.Rows[solCount]["TotalPrice"].ToString())+ Convert.ToDecimal(markupamnt)).ToString();
                            string totAmtMarkup = (decimal.Parse(dtAirPricingSolution.Rows[solCount]["TotalPrice"].ToString()) + Convert.ToDecimal(markupamnt)).ToString();

                            //find the markup amount for specail fare
                            var specialFareResponse = dtofflineDBfare.AsEnumerable()
                            
                            .Where(myRow =>

                                myRow.Field<string>("Airline Code") == depAirlineCode &&
                                (myRow.Field<string>("ViaPoint").Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == departStopOverCount.ToString()) &&
                                (string.IsNullOrEmpty(myRow.Field<string>("BookingClass")) || myRow.Field<string>("BookingClass").Contains(bookingCode)) &&
                                (
                                string.IsNullOrEmpty(myRow.Field<string>("PaxCondition")) ? true
                                : (myRow.Field<string>("PaxCondition").Trim() == "=" ? (myRow.Field<int>("PaxCount") == totalPax ? true : false)
                                : (myRow.Field<string>("PaxCondition").Trim() == ">=" ? (myRow.Field<int>("PaxCount") <= totalPax ? true : false)
                                : (myRow.Field<string>("PaxCondition").Trim() == "<=" ? (myRow.Field<int>("PaxCount") >= totalPax ? true : false)
                                : false)))
                                )
                                
                            )
                            .OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));
                       

                        // Offline rows qualify when the airline equals the first outbound carrier;
                        // ViaPoint is blank or its first '/' part equals the stop count;
                        // BookingClass is empty or contains the booking code; and PaxCondition is
                        // empty or holds against PaxCount (">=" with PaxCount 2 and 3 passengers
                        // matches). Other conditions reject, and sorting by TotalPrice makes
                        // FirstOrDefault the cheapest. A solution with no qualifying row writes
                        // nothing at all.
                        if (specialFareResponse.Any())
                        {
                            DataRow dataRow = specialFareResponse.FirstOrDefault();
                            bool isuseMarkup = false;
                            // Prices are read by column position: column 5 is multiplied by
                            // adults, 6 by children and 7 by infants, so the offline table's
                            // column order must not change.
                            maxTotalPrice = decimal.Parse(dataRow[5].ToString());
                            // Offline total for the party, e.g. 200 × 2 adults plus 150 × 1 child
                            // gives 550; child and infant prices are only read when those counts
                            // are not "0".
                            specialFareAmt = maxTotalPrice * (int.Parse(adtcount));
                                if (chdcount != "0")
                                {
                                    childPrice = decimal.Parse(dataRow[6].ToString());
                                    specialFareAmt = specialFareAmt + childPrice * (int.Parse(chdcount));
                                }
                                if (infcount != "0")
                                {
                                    infantPrice = decimal.Parse(dataRow[7].ToString());
                                    specialFareAmt = specialFareAmt + infantPrice * (int.Parse(infcount));
                                }

                                // For example the fourth solution gets "dbso_3"; the same id goes
                                // into the landing query string, linking a feed entry to this
                                // element.
                                string dbSplIndexId = "dbso_" + solCount.ToString();

                                oWriter.WriteStartElement("ItineraryDetails");
                                oWriter.WriteAttributeString("index", dbSplIndexId);

                                // The search price with markup is used only when it is lower than
                                // the offline total; equal or higher totals fall to the offline
                                // branch. With the figures above, 525 < 550 keeps the search
                                // price.
                                if (decimal.Parse(totAmtMarkup) < specialFareAmt)
                                    isuseMarkup = true;

                                // Passenger prices here are read from dtNewAirPrice by position,
                                // row 0 for adults, row 1 for children and row 2 for infants, or
                                // row 1 for infants when there are no children; the rows must come
                                // in that order.
                                if (isuseMarkup)
                                {
                                    // adt details 
                                    oWriter.WriteStartElement("AdtCount");
                                    oWriter.WriteString(adtcount);
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("AdtBaseFare");
                                    // Base fare and row base fare carry the same trimmed value in
                                    // this branch.
                                    oWriter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("RowAdtBaseFare");
                                    oWriter.WriteString(dtNewAirPrice.Rows[0]["BasePrice"].ToString().Remove(0, 3).ToString());
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("AdtTaxFees");
                                    oWriter.WriteString(dtNewAirPrice.Rows[0]["Taxes"].ToString().Remove(0, 3).ToString());
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("AdtMiscFees");
                                    // The misc fee element carries the per-adult markup, not the
                                    // party total.
                                    oWriter.WriteString(adtMarkup.ToString());
                                    oWriter.WriteEndElement();

                                    //chd details
                                    if (chdcount != "0")
                                    {
                                        oWriter.WriteStartElement("ChdCount");
                                        oWriter.WriteString(chdcount);
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdBaseFare");
                                        oWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("RowChdBaseFare");
                                        oWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdTaxFees");
                                        oWriter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdMiscFees");
                                        oWriter.WriteString(chdMarkup.ToString());
                                        oWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        // Empty child elements keep the structure the same whether
                                        // or not children travel.
                                        oWriter.WriteStartElement("ChdCount");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdBaseFare");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdTaxFees");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdMiscFees");
                                        oWriter.WriteEndElement();
                                    }


                                    //inf details
                                    if (infcount != "0")
                                    {
                                        oWriter.WriteStartElement("InfCount");
                                        oWriter.WriteString(infcount);
                                        oWriter.WriteEndElement();
                                        // The infant pricing row moves up to row 1 when there is
                                        // no child row before it.
                                        if (chdcount != "0")
                                        {
                                            oWriter.WriteStartElement("InfBaseFare");
                                            oWriter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                            oWriter.WriteEndElement();

                                            oWriter.WriteStartElement("RowInfBaseFare");
                                            oWriter.WriteString(dtNewAirPrice.Rows[2]["BasePrice"].ToString().Remove(0, 3).ToString());
                                            oWriter.WriteEndElement();

                                            oWriter.WriteStartElement("InfTaxFees");
                                            oWriter.WriteString(dtNewAirPrice.Rows[2]["Taxes"].ToString().Remove(0, 3).ToString());
                                            oWriter.WriteEndElement();

                                        }
                                        else
                                        {
                                            oWriter.WriteStartElement("InfBaseFare");
                                            oWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                            oWriter.WriteEndElement();

                                            oWriter.WriteStartElement("RowInfBaseFare");
                                            oWriter.WriteString(dtNewAirPrice.Rows[1]["BasePrice"].ToString().Remove(0, 3).ToString());
                                            oWriter.WriteEndElement();

                                            oWriter.WriteStartElement("InfTaxFees");
                                            oWriter.WriteString(dtNewAirPrice.Rows[1]["Taxes"].ToString().Remove(0, 3).ToString());
                                            oWriter.WriteEndElement();

                                        }
                                        oWriter.WriteStartElement("InfMiscFees");
                                        oWriter.WriteString(infMarkup.ToString());
                                        oWriter.WriteEndElement();
                                    }
                                    else
                                    {
                                        oWriter.WriteStartElement("InfCount");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("InfBaseFare");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("InfTaxFees");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("InfMiscFees");
                                        oWriter.WriteEndElement();
                                    }
                                    // TotAmount and TotAmountMarkup both hold search total plus
                                    // markup, RowTotAmount holds the search total alone, and
                                    // markupAmt is their difference, e.g. 525 - 500 = 25.
                                    oWriter.WriteStartElement("TotAmount");
                                    oWriter.WriteString(totAmtMarkup);
                                    oWriter.WriteEndElement();
                                    oWriter.WriteStartElement("RowTotAmount");
                                    oWriter.WriteString(dtAirPricingSolution.Rows[solCount]["TotalPrice"].ToString());
                                    oWriter.WriteEndElement();
                                    oWriter.WriteStartElement("TotAmountMarkup");
                                    oWriter.WriteString(totAmtMarkup);
                                    oWriter.WriteEndElement();
                                    oWriter.WriteStartElement("markupAmt");
                                    oWriter.WriteString((decimal.Parse(totAmtMarkup) - (decimal.Parse(dtAirPricingSolution.Rows[solCount]["TotalPrice"].ToString()))).ToString());
                                    oWriter.WriteEndElement();

                                }
                                else
                                {
                                    // total markup not applicable
                                    //adt details 
                                    oWriter.WriteStartElement("AdtCount");
                                    oWriter.WriteString(adtcount);
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("AdtBaseFare");
                                    // The offline per-adult price stands in as the base fare, with
                                    // taxes and fees written as "0.00".
                                    oWriter.WriteString(maxTotalPrice.ToString());
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("RowAdtBaseFare");
                                    oWriter.WriteString(maxTotalPrice.ToString());
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("AdtTaxFees");
                                    oWriter.WriteString("0.00");
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("AdtMiscFees");
                                    oWriter.WriteString("0.00");
                                    oWriter.WriteEndElement();

                                    // markupamnt is reused as a running offline total, e.g. 200 ×
                                    // 2 = 400, then 150 for one child gives 550, matching
                                    // specialFareAmt.
                                    markupamnt = maxTotalPrice * (int.Parse(adtcount));

                                    //chd details
                                    if (chdcount != "0")
                                    {
                                        oWriter.WriteStartElement("ChdCount");
                                        oWriter.WriteString(chdcount);
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdBaseFare");
                                        oWriter.WriteString(childPrice.ToString());
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("RowChdBaseFare");
                                        oWriter.WriteString(childPrice.ToString());
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdTaxFees");
                                        oWriter.WriteString("0.00");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdMiscFees");
                                        oWriter.WriteString("0.00");
                                        oWriter.WriteEndElement();

                                        markupamnt += childPrice * (int.Parse(chdcount));
                                    }
                                    else
                                    {
                                        oWriter.WriteStartElement("ChdCount");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdBaseFare");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdTaxFees");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("ChdMiscFees");
                                        oWriter.WriteEndElement();
                                    }


                                    //inf details
                                    if (infcount != "0")
                                    {
                                        oWriter.WriteStartElement("InfCount");
                                        oWriter.WriteString(infcount);
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("InfBaseFare");
                                        oWriter.WriteString(infantPrice.ToString());
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("RowInfBaseFare");
                                        oWriter.WriteString(infantPrice.ToString());
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("InfTaxFees");
                                        oWriter.WriteString("0.00");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("InfMiscFees");
                                        oWriter.WriteString("0.00");
                                        oWriter.WriteEndElement();

                                        markupamnt += infantPrice * (int.Parse(infcount));

                                    }
                                    else
                                    {
                                        oWriter.WriteStartElement("InfCount");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("InfBaseFare");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("InfTaxFees");
                                        oWriter.WriteEndElement();

                                        oWriter.WriteStartElement("InfMiscFees");
                                        oWriter.WriteEndElement();
                                    }
                                    // Replacing totAmt makes the threshold check and the feed
                                    // price below use the offline total.
                                    totAmt = markupamnt.ToString();


                                    oWriter.WriteStartElement("TotAmount");
                                    oWriter.WriteString(markupamnt.ToString());
                                    oWriter.WriteEndElement();
                                

                                    oWriter.WriteStartElement("RowTotAmount");
                                    oWriter.WriteString(markupamnt.ToString());
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("TotAmountMarkup");
                                    oWriter.WriteString(markupamnt.ToString());
                                    oWriter.WriteEndElement();

                                    oWriter.WriteStartElement("markupAmt");
                                    // The difference is of a value with itself, so markupAmt is 0
                                    // in this branch.
                                    oWriter.WriteString((markupamnt - (markupamnt)).ToString());
                                    oWriter.WriteEndElement();


                                }
                            
                           

                            //airline code and airline name
					momondoAirlineCode = dtDepartFlight.Rows[0]["Carrier"].ToString();
					
                            // The first outbound carrier is written twice, as AirlineCode and as
                            // DepartAirlineCode.
                            oWriter.WriteStartElement("AirlineCode");
                            oWriter.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("DepartAirlineCode");
                            oWriter.WriteString(dtDepartFlight.Rows[0]["Carrier"].ToString());
                            oWriter.WriteEndElement();


                            // airlineCodeStr and htAirLineName are filled together and persist
                            // across solutions and calls on this instance, so a code already
                            // listed in the string is not looked up again through commonFunction.
                            if (!airlineCodeStr.Contains(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()))
                            {
                                htAirLineName.Add(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()));
                                airlineCodeStr += dtDepartFlight_Segment.Rows[0]["Carrier"].ToString() + ",";
                            }

                            oWriter.WriteStartElement("DepartAirlineName");
                            oWriter.WriteString(htAirLineName[dtDepartFlight_Segment.Rows[0]["Carrier"].ToString()].ToString());
                            oWriter.WriteEndElement();

                            //Depart detail startpoint
                            oWriter.WriteStartElement("DepartStopCount");
                            // This stop count comes from the FlightDetails rows joined to the
                            // segments, which can differ from the segment-based count used for
                            // markup and filtering.
                            oWriter.WriteString((dtDepartFlight_Segment.Rows.Count - 1).ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("DepartDepCityCode");
                            oWriter.WriteString(dtDepartFlight_Segment.Rows[0]["Origin"].ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("DepartArrCityCode");
                            // The arrival city and time come from the last joined FlightDetails
                            // row, the departure values from the first.
                            oWriter.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["Destination"].ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("DepartDepDate");
                            oWriter.WriteString(dtDepartFlight_Segment.Rows[0]["DepartureTime"].ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("DepartArrDate");
                            oWriter.WriteString(dtDepartFlight_Segment.Rows[dtDepartFlight_Segment.Rows.Count - 1]["ArrivalTime"].ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("Equipment");
                            oWriter.WriteString(dtDepartFlight_Segment.Rows[0]["Equipment"].ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("DepartBookingCode");
                            oWriter.WriteString(dtDepartFlight.Rows[0]["BookingCode"].ToString());
                            oWriter.WriteEndElement();

                            // Collects one feed fragment per outbound flight; it ends up inside
                            // the segment element of the feed entry.
                            string momondooDepLegDetail = "";
                            depTravelTime = 0;

                            // One DepartPaxRow per outbound flight in departure order, with Id
                            // equal to its position.
                            for (int depFlightPaxRow = 0; depFlightPaxRow < dtDepartFlight.Rows.Count; depFlightPaxRow++)
                            {
                                //Depart flight details start and end point
                                if (!airlineCodeStr.Contains(dtDepartFlight.Rows[depFlightPaxRow]["Carrier"].ToString()))
                                {
                                    htAirLineName.Add(dtDepartFlight.Rows[depFlightPaxRow]["Carrier"].ToString(), commonFunction.GetAirlineCode(dtDepartFlight.Rows[depFlightPaxRow]["Carrier"].ToString()));
                                    airlineCodeStr += dtDepartFlight.Rows[depFlightPaxRow]["Carrier"].ToString() + ",";
                                }

                                // Airport names are cached the same way as airline names, by
                                // substring test on airportCodeStr.
                                if (!airportCodeStr.Contains(dtDepartFlight.Rows[depFlightPaxRow]["Origin"].ToString()))
                                {
                                    htAirportName.Add(dtDepartFlight.Rows[depFlightPaxRow]["Origin"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[depFlightPaxRow]["Origin"].ToString()));
                                    airportCodeStr += dtDepartFlight.Rows[depFlightPaxRow]["Origin"].ToString() + ",";
                                }

                                if (!airportCodeStr.Contains(dtDepartFlight.Rows[depFlightPaxRow]["Destination"].ToString()))
                                {
                                    htAirportName.Add(dtDepartFlight.Rows[depFlightPaxRow]["Destination"].ToString(), commonFunction.GetAirportName(dtDepartFlight.Rows[depFlightPaxRow]["Destination"].ToString()));
                                    airportCodeStr += dtDepartFlight.Rows[depFlightPaxRow]["Destination"].ToString() + ",";
                                }

                                oWriter.WriteStartElement("DepartPaxRow");
                                oWriter.WriteAttributeString("Id", depFlightPaxRow.ToString());

                                oWriter.WriteStartElement("DepartAirlineCode");
                                oWriter.WriteString(dtDepartFlight.Rows[depFlightPaxRow]["Carrier"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("DepartAirlineName");
                                oWriter.WriteString(htAirLineName[dtDepartFlight.Rows[depFlightPaxRow]["Carrier"].ToString()].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("DepartDepCityName");
                                oWriter.WriteString(htAirportName[dtDepartFlight.Rows[depFlightPaxRow]["Origin"].ToString()].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("DepartDepCityCode");
                                oWriter.WriteString(dtDepartFlight.Rows[depFlightPaxRow]["Origin"].ToString());
                                oWriter.WriteEndElement();

                                // DateTimeOffset keeps the offset written in the response, so
                                // "HH:mm" prints the clock time as given there, not converted to
                                // server time.
                                DateTimeOffset DepDepTime = DateTimeOffset.Parse(dtDepartFlight.Rows[depFlightPaxRow]["DepartureTime"].ToString());
                                oWriter.WriteStartElement("DepartDepTime");
                                oWriter.WriteString(DepDepTime.ToString("HH:mm"));
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("DepartDepDate");
                                // Day and month names come from the current culture.
                                oWriter.WriteString(DepDepTime.ToString("ddd, dd MMM yyyy"));
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("DepartDepFlightno");
                                oWriter.WriteString(dtDepartFlight.Rows[depFlightPaxRow]["FlightNumber"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("DepartArrCityName");
                                oWriter.WriteString(htAirportName[dtDepartFlight.Rows[depFlightPaxRow]["Destination"].ToString()].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("DepartArrCityCode");
                                oWriter.WriteString(dtDepartFlight.Rows[depFlightPaxRow]["Destination"].ToString());
                                oWriter.WriteEndElement();

                                DateTimeOffset DepArrTime = DateTimeOffset.Parse(dtDepartFlight.Rows[depFlightPaxRow]["ArrivalTime"].ToString());
                                oWriter.WriteStartElement("DepartArrTime");
                                oWriter.WriteString(DepArrTime.ToString("HH:mm"));
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("DepartArrDate");
                                oWriter.WriteString(DepArrTime.ToString("ddd, dd MMM yyyy"));
                                oWriter.WriteEndElement();

                                // BindSegmentRefDetails adds both terminal columns and fills them
                                // only when FlightDetails rows carry terminal values, so these
                                // elements can come out empty.
                                if (dtDepartFlight.Columns.Contains("OriginTerminal"))
                                {
                                    oWriter.WriteStartElement("OriginTerminal");
                                    oWriter.WriteString(dtDepartFlight.Rows[depFlightPaxRow]["OriginTerminal"].ToString());
                                    oWriter.WriteEndElement();
                                }
                                else
                                {
                                    oWriter.WriteStartElement("OriginTerminal");
                                    oWriter.WriteEndElement();
                                }
                                if (dtDepartFlight.Columns.Contains("DestinationTerminal"))
                                {
                                    oWriter.WriteStartElement("DestinationTerminal");
                                    oWriter.WriteString(dtDepartFlight.Rows[depFlightPaxRow]["DestinationTerminal"].ToString());
                                    oWriter.WriteEndElement();
                                }
                                else
                                {
                                    oWriter.WriteStartElement("DestinationTerminal");
                                    oWriter.WriteEndElement();
                                }

                                // The segment's FlightTime is written as given; the total below
                                // adds these same values.
                                oWriter.WriteStartElement("TravelTime");
                                oWriter.WriteString(dtDepartFlight.Rows[depFlightPaxRow]["FlightTime"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("Equipment");
                                oWriter.WriteString(dtDepartFlight.Rows[depFlightPaxRow]["Equipment"].ToString());
                                oWriter.WriteEndElement();


                                oWriter.WriteEndElement();

                                // depTravelTime is a shared field, reset before this loop so this
                                // total covers only the current solution.
                                depTravelTime = depTravelTime + int.Parse(dtDepartFlight.Rows[depFlightPaxRow]["FlightTime"].ToString());

                                // "JR" builds flight fragments with operating and marketing
                                // carrier both set to the segment carrier; any other Provider,
                                // including null, builds leg fragments.
                                if(Provider == "JR")
                                {
                                    momondooDepLegDetail = momondooDepLegDetail + "<flight><operatingCarrier>" + dtDepartFlight.Rows[depFlightPaxRow]["Carrier"].ToString() + "</operatingCarrier><marketingCarrier>" + dtDepartFlight.Rows[depFlightPaxRow]["Carrier"].ToString() + "</marketingCarrier><number>" + dtDepartFlight.Rows[depFlightPaxRow]["FlightNumber"].ToString() + "</number><departure>" + dtDepartFlight.Rows[depFlightPaxRow]["Origin"].ToString() + "</departure><departureDate>" + DepDepTime.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + DepDepTime.ToString("HH:mm").Trim() + "</departureTime><arrival>" + dtDepartFlight.Rows[depFlightPaxRow]["Destination"].ToString() + "</arrival><arrivalDate>" + DepArrTime.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + DepArrTime.ToString("HH:mm") + "</arrivalTime><equipment>" + dtDepartFlight.Rows[depFlightPaxRow]["Equipment"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                                }
                                else
                                {
                                    // Every leg gets the fare basis of the first fare rule row,
                                    // whichever segment it belongs to.
                                    momondooDepLegDetail = momondooDepLegDetail + "<leg><operatingAirline>" + dtDepartFlight.Rows[depFlightPaxRow]["Carrier"].ToString() + "</operatingAirline><flightNumber>" + dtDepartFlight.Rows[depFlightPaxRow]["FlightNumber"].ToString() + "</flightNumber><origin>" + dtDepartFlight.Rows[depFlightPaxRow]["Origin"].ToString() + "</origin><departureDate>" + DepDepTime.ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + DepDepTime.ToString("HH:mm").Trim() + "</departureTime><destination>" + dtDepartFlight.Rows[depFlightPaxRow]["Destination"].ToString() + "</destination><arrivalDate>" + DepArrTime.ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + DepArrTime.ToString("HH:mm") + "</arrivalTime><equipment>" + dtDepartFlight.Rows[depFlightPaxRow]["Equipment"].ToString() + "</equipment><cabin>" + cabinClassStr + "</cabin><fareBasis>" + (dtNewFareRuleKeyInfo.AsEnumerable().Select(x => x.Field<string>("FareBasis")).FirstOrDefault()) + "</fareBasis></leg>";
                                }
                            }

                            if (depTravelTime > 0)
                            {
                                // Duration is written as hours and minutes without padding, e.g.
                                // 125 minutes gives "2h 5m", unlike the padded form used for
                                // markup.
                                double minutes = depTravelTime / 60d;
                                decimal hours = decimal.Parse(Math.Truncate(minutes).ToString());
                                decimal minutes2 = depTravelTime % 60;

                                oWriter.WriteStartElement("DepartDuration");
                                oWriter.WriteString(hours.ToString() + "h " + minutes2.ToString() + "m");
                                oWriter.WriteEndElement();
                            }
                            else
                            {
                                oWriter.WriteStartElement("DepartDuration");
                                oWriter.WriteString("0h 0m");
                                oWriter.WriteEndElement();
                            }

                            // Nothing fills this string, so both feed builders close the entry
                            // right after the outbound segment.
                            string momondoRetSegmentStr = "";

                            // Written as an XML comment in the file, ahead of the MiscDetails
                            // element.
                            oWriter.WriteComment("Misc Details");
                            oWriter.WriteStartElement("MiscDetails");
                            // One DepartMiscDetails per outbound flight, copying segment
                            // attributes as read from the response.
                            for (int miscCount = 0; miscCount < dtDepartFlight.Rows.Count; miscCount++)
                            {
                                oWriter.WriteStartElement("DepartMiscDetails");
                                oWriter.WriteAttributeString("Id", miscCount.ToString());

                                oWriter.WriteStartElement("Key");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["Key"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("Group");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["Group"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("DepartureTime");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["DepartureTime"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("ArrivalTime");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["ArrivalTime"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("FlightTime");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["FlightTime"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("Distance");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["Distance"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("ETicketability");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["ETicketability"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("Equipment");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["Equipment"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("ChangeOfPlane");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["ChangeOfPlane"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("ParticipantLevel");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["ParticipantLevel"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("OptionalServicesIndicator");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["OptionalServicesIndicator"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("AvailabilitySource");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["AvailabilitySource"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("BookingCounts");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["BookingCounts"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("BookingCode");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["BookingCode"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("Origin");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["Origin"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("Destination");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["Destination"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("Carrier");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["Carrier"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteStartElement("FlightNumber");
                                oWriter.WriteString(dtDepartFlight.Rows[miscCount]["FlightNumber"].ToString());
                                oWriter.WriteEndElement();

                                oWriter.WriteEndElement();
                            }

                            // Fare rule values come from the first distinct fare rule row and are
                            // written inside MiscDetails, which is still open here.
                            oWriter.WriteStartElement("FareRuleKey");
                            oWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareRuleKey_Text"].ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("FareInfoRef");
                            oWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareInfoRef"].ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("FareType");
                            oWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareType"].ToString());
                            oWriter.WriteEndElement();

                            oWriter.WriteStartElement("FareBasis");
                            oWriter.WriteString(dtNewFareRuleKeyInfo.Rows[0]["FareBasis"].ToString());
                            oWriter.WriteEndElement();

                            // The first call closes MiscDetails and the second closes
                            // ItineraryDetails.
                            oWriter.WriteEndElement();
                            oWriter.WriteEndElement();

                                // Only solutions with a total above 80 get a feed entry; the ones
                                // below still appear in the master file. The total is the
                                // marked-up search total or the offline total, depending on the
                                // branch taken.
                                if (Convert.ToDecimal(totAmt) > 80)
                                {
                                    // "JR" selects the variant-form builder, any other Provider
                                    // the flight form; both append to momondoMasterXmlStr.
                                    if (Provider == "JR")
                                        createJetRadarMasterXml(momondooDepLegDetail, momondoRetSegmentStr, totAmt, momondoAirlineCode, dbSplIndexId, marketingMediaTPMasterXml, arrivalCode);
                                    else
                                        createMomondoMasterXml(momondooDepLegDetail, momondoRetSegmentStr, totAmt, momondoAirlineCode, dbSplIndexId, marketingMediaTPMasterXml, arrivalCode);
                                }
                            }
                        }

                        // This closes MasterDetails. After an exception the catch below closes the
                        // writer.
                        oWriter.WriteEndElement();
                        // Closes the document and releases the file before the feed string is
                        // published as the result.
                        oWriter.WriteEndDocument();
                        oWriter.Close();
                        momondoFinalMaster = momondoMasterXmlStr;
                    }
                    
                }
            }
        }
        catch (Exception e)
        {
            // Only the stack trace is logged; a writer already open is closed, leaving a partly
            // written master file, and the method returns the earlier result.
            exceptionHandler.WriteApplicationError(e.StackTrace);
            if (oWriter != null)
                oWriter.Close();
        }
        return momondoFinalMaster;
    }

    /// <summary>
    /// Fills the shared offlineMaster from fields the caller sets just before. ChdCount and
    /// InfCount are assigned only when not "0", so otherwise they keep whatever offlineMaster
    /// already held.
    /// </summary>
    void checkOfflineFare(string accountNo)
    {
        offlineMaster.Depart = departCode;
        offlineMaster.Destination = arrivalCode;
        offlineMaster.DateFrom = DateTime.Parse(departDate);
        offlineMaster.CabinClassCode = cabinClass;

        offlineMaster.AdtCount = int.Parse(adtCount);
        if (chdCount != "0")
            offlineMaster.ChdCount = int.Parse(chdCount);
        if (infCount != "0")
            offlineMaster.InfCount = int.Parse(infCount);

        offlineMaster.AccountNo = accountNo;
        offlineMaster.jType = jTypeStr;

        // The result lands in the field the caller reads right after this call; an empty or null
        // table is not cached, so the next call queries again.
        dtofflineDBfare = offlineMasterHelper.GetOfflineDBfare(offlineMaster);
        if (!object.Equals(dtofflineDBfare, null))
        {
            if (dtofflineDBfare.Rows.Count > 0)
            {
                HttpContext.Current.Session["dtofflineDBSpecialfare"] = dtofflineDBfare;
                // Must be built exactly like the key the caller compares against, in the same
                // field order with "|" between values.
                HttpContext.Current.Session["dtofflineDBSpecialfareKey"] = departCode + "|" + arrivalCode + "|" + departDate + "|" + cabinClass + "|" + adtCount + "|" + chdCount + "|" + infCount + "|" + accountNo;
            }
        }
    }

    #region Other methods
    /// <summary>
    /// Narrows the response tables to one pricing solution: its journeys, its pricing rows with
    /// passenger type, and their booking rows, then segments and fare rules through the two
    /// helpers. An exception is logged and the remaining shared tables keep whatever they held
    /// before.
    /// </summary>
    private void BindFlightDetails(string AirPriceSolId)
    {
        try
        {
            dtNewJouney = dtJourney.Clone();
            if (!object.Equals(dtJourney, null))
            {
                for (int i = 0; i <= dtJourney.Rows.Count - 1; i++)
                {
                    // AirPricingSolution_Id is the link column ReadXml creates between a solution
                    // and its nested Journey rows.
                    if (dtJourney.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                        dtNewJouney.ImportRow(dtJourney.Rows[i]);
                }
            }

            dtNewAirPrice = dtAirPriceInfo.Clone();
            // Added to the copy so each pricing row can carry its passenger code for the fare
            // totals and markup.
            dtNewAirPrice.Columns.Add("PassengerType");
            // Tracks the position of the row just imported, since the copy holds only matching
            // rows; e.g. source rows 4 and 5 become rows 0 and 1.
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
                            // The code comes from the PassengerType row nested under the same
                            // pricing row. First throws when there is none; that is logged,
                            // PassengerType stays empty and the row is then left out of the fare
                            // totals.
                            string paxType = dtPassengerType.AsEnumerable()
                                        .Where(r => r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString()))
                                        .Select(r => r.Field<string>("Code")).First();

                            dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = paxType;
                        }
                        catch (Exception e)
                        {
                            exceptionHandler.WriteApplicationError(e.StackTrace);
                        }
                        airPriceCount++;
                    }
                }
            }

            dtBookingInfoClone = dtBookingInfo.Clone();
            // Booking rows are gathered in pricing-row order; BindSegmentRefDetails reads them to
            // attach a booking code to each segment.
            for (int airPriceRow = 0; airPriceRow < dtNewAirPrice.Rows.Count; airPriceRow++)
            {
                for (int bkngRow = 0; bkngRow < dtBookingInfo.Rows.Count; bkngRow++)
                {
                    if (dtNewAirPrice.Rows[airPriceRow]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[bkngRow]["AirPricingInfo_Id"].ToString())
                        dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[bkngRow]);
                }
            }
            BindSegmentRefDetails();
            // BindSegmentRefDetails sets isFareVisible to true, so fare rules are rebuilt for
            // every solution.
            if (isFareVisible)
                BindFareInfoRule();
        }
        catch (Exception e)
        {
            exceptionHandler.WriteApplicationError(e.StackTrace);
        }
    }

    /// <summary>
    /// Follows the chain journey, segment reference, segment; moves Group "0" segments into
    /// dtDepartFlight in departure order; adds booking codes; and joins FlightDetails rows, with
    /// flight number, carrier and terminals, into dtDepartFlight_Segment.
    /// </summary>
    private void BindSegmentRefDetails()
    {
        try
        {
            isFareVisible = true;

            dtNewAirSegmentRef = dtAirSegmentRef.Clone();
            for (int newJrnyRefRow = 0; newJrnyRefRow < dtNewJouney.Rows.Count; newJrnyRefRow++)
            {
                for (int segmntRefRow = 0; segmntRefRow < dtAirSegmentRef.Rows.Count; segmntRefRow++)
                {
                    // Journey_Id links each segment reference to its Journey element.
                    if (dtAirSegmentRef.Rows[segmntRefRow]["Journey_Id"].ToString() == dtNewJouney.Rows[newJrnyRefRow]["Journey_Id"].ToString())
                        dtNewAirSegmentRef.ImportRow(dtAirSegmentRef.Rows[segmntRefRow]);
                }
            }

            dtNewAirSeg = dtAirSegment.Clone();

            for (int newSegRow = 0; newSegRow < dtNewAirSegmentRef.Rows.Count; newSegRow++)
            {
                for (int segRow = 0; segRow < dtAirSegment.Rows.Count; segRow++)
                {
                    // A segment reference points at its segment through the shared Key value.
                    if (dtAirSegment.Rows[segRow]["Key"].ToString() == dtNewAirSegmentRef.Rows[newSegRow]["Key"].ToString())
                        dtNewAirSeg.ImportRow(dtAirSegment.Rows[segRow]);
                }
            }

            dtDepartFlight = dtNewAirSeg.Clone();
            
            string departDate = "";
            int departTime = 0;
            // i stays 0: each Group "0" row is imported and then removed, so the next row moves
            // into index 0. The loop ends when no rows remain or the first remaining row is Group
            // "1"; groups 0, 0, 1 import two rows and stop.
            for (int i = 0; i <= dtNewAirSeg.Rows.Count - 1; )
            {
                if (dtNewAirSeg.Rows.Count > 0)
                {
                    if (dtNewAirSeg.Rows[i]["Group"].ToString() == "0")
                    {

                        dtDepartFlight.ImportRow(dtNewAirSeg.Rows[i]);
                        dtNewAirSeg.Rows.RemoveAt(i);
                        dtNewAirSeg.AcceptChanges();
                    }
                    else if (dtNewAirSeg.Rows[i]["Group"].ToString() == "1")
                    {
                        break;
                    }
                    departTime++;
                }
            }

            DataView dataView = dtDepartFlight.DefaultView;
            // DepartureTime is a string column from the inferred schema, so the sort is by text.
            dataView.Sort = "DepartureTime asc";
            dtDepartFlight = dataView.ToTable();
            // BookingCode is filled from the booking row whose SegmentRef equals the segment Key;
            // when several match, the last one wins.
            dtDepartFlight.Columns.Add("BookingCounts");
            dtDepartFlight.Columns.Add("BookingCode");
            for (int g = 0; g < dtDepartFlight.Rows.Count; g++)
            {
                for (int l = 0; l < dtBookingInfoClone.Rows.Count; l++)
                {
                    if (dtDepartFlight.Rows[g]["Key"].ToString() == dtBookingInfoClone.Rows[l]["SegmentRef"].ToString())
                    {
                        dtDepartFlight.Rows[g]["BookingCode"] = dtBookingInfoClone.Rows[l]["BookingCode"].ToString();
                        dtDepartFlight.AcceptChanges();
                    }
                }
            }

            // FlightDetails rows get two extra columns so each joined row also carries the flight
            // number and carrier of its segment.
            dtDepartFlight_Segment = dtFlightDetails.Clone();
            dtDepartFlight.Columns.Add("OriginTerminal");
            dtDepartFlight.Columns.Add("DestinationTerminal");

            dtDepartFlight_Segment.Columns.Add("FlightNumber");
            dtDepartFlight_Segment.Columns.Add("Carrier");
            
            // Position of the row just imported into dtDepartFlight_Segment, needed because
            // ImportRow does not return the new row.
            int departFltSegRowCount = 0;
            int returnFltSegRowCount = 0;

            for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
            {
                for (int j1 = 0; j1 < dtFlightDetailsRef.Rows.Count; j1++)
                {
                    // A segment reaches its FlightDetails through FlightDetailsRef: first by
                    // AirSegment_Id, then by Key.
                    if (dtFlightDetailsRef.Rows[j1]["AirSegment_Id"].ToString() == dtDepartFlight.Rows[j]["AirSegment_Id"].ToString())
                    {
                        for (int k = 0; k < dtFlightDetails.Rows.Count; k++)
                        {
                            if (dtFlightDetails.Rows[k]["Key"].ToString() == dtFlightDetailsRef.Rows[j1]["Key"].ToString())
                            {
                                dtDepartFlight_Segment.ImportRow(dtFlightDetails.Rows[k]);
                                dtDepartFlight_Segment.Rows[departFltSegRowCount]["FlightNumber"] = dtDepartFlight.Rows[j]["FlightNumber"].ToString();
                                dtDepartFlight_Segment.Rows[departFltSegRowCount]["Carrier"] = dtDepartFlight.Rows[j]["Carrier"].ToString();
                                //Code to fetch Terminal Details Begins
                                if (dtDepartFlight_Segment.Columns.Contains("OriginTerminal"))
                                {
                                    // Terminal values are copied back onto the segment; with
                                    // several detail rows for one segment, the last one's values
                                    // remain.
                                    dtDepartFlight.Rows[j]["OriginTerminal"] = dtDepartFlight_Segment.Rows[departFltSegRowCount]["OriginTerminal"];
                                }
                                if (dtDepartFlight_Segment.Columns.Contains("DestinationTerminal"))
                                {
                                    dtDepartFlight.Rows[j]["DestinationTerminal"] = dtDepartFlight_Segment.Rows[departFltSegRowCount]["DestinationTerminal"];
                                }
                                departFltSegRowCount++;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            exceptionHandler.WriteApplicationError(e.StackTrace);
        }
    }

    /// <summary>
    /// Builds dtNewFareRuleKeyInfo for the current solution from FareInfoRef, FareRuleKey and
    /// FareInfo rows, adding fare type and fare basis; the caller reads its first row for markup,
    /// feed and output.
    /// </summary>
    private void BindFareInfoRule()
    {
        try
        {
            dtNewFareInfoRef = dtFareInfoRef.Clone();

            for (int airPriceRow = 0; airPriceRow < dtNewAirPrice.Rows.Count; airPriceRow++)
            {
                for (int fareRefRow = 0; fareRefRow < dtFareInfoRef.Rows.Count; fareRefRow++)
                {
                    // Keeps the fare references nested under this solution's pricing rows, in
                    // pricing-row order.
                    if (dtFareInfoRef.Rows[fareRefRow]["AirPricingInfo_Id"].ToString() == dtNewAirPrice.Rows[airPriceRow]["AirPricingInfo_Id"].ToString())
                        dtNewFareInfoRef.ImportRow(dtFareInfoRef.Rows[fareRefRow]);
                }
            }

            // A fresh table each time; ImportRow copies only values whose column names exist here,
            // so FareRuleKey's FareInfoRef and text column FareRuleKey_Text are kept.
            dtNewFareRuleKeyInfo = new DataTable();
            dtNewFareRuleKeyInfo.Columns.Add("FareInfoRef", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("ProviderCode", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("FareRuleKey_Text", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("FareInfo_Id", typeof(System.String));
            dtNewFareRuleKeyInfo.Columns.Add("FareBasis", typeof(System.String));

            for (int fareInfoRefRow = 0; fareInfoRefRow < dtNewFareInfoRef.Rows.Count; fareInfoRefRow++)
            {
                for (int fareRuleKeyRow = 0; fareRuleKeyRow < dtFareRuleKey.Rows.Count; fareRuleKeyRow++)
                {
                    // FareRuleKey_Text is the column ReadXml creates for the element's text, since
                    // the element also has attributes.
                    if (dtFareRuleKey.Rows[fareRuleKeyRow]["FareInfoRef"].ToString() == dtNewFareInfoRef.Rows[fareInfoRefRow]["key"].ToString())
                    {
                        dtNewFareRuleKeyInfo.ImportRow(dtFareRuleKey.Rows[fareRuleKeyRow]);
                        dtNewFareRuleKeyInfo.AcceptChanges();
                    }
                }
            }

            try
            {
                dtNewFareRuleKeyInfo.Columns.Add("FareType", typeof(System.String));
                // Rule rows and fare reference rows are paired by position, which assumes exactly
                // one rule key per fare reference.
                for (int fareInfoRow = 0; fareInfoRow < dtNewFareRuleKeyInfo.Rows.Count; fareInfoRow++)
                {
                    for (int fareRefRow = 0; fareRefRow < dtFareInfo.Rows.Count; fareRefRow++)
                    {
                        if (dtFareInfo.Rows[fareRefRow]["Key"].ToString() == dtNewFareInfoRef.Rows[fareInfoRow]["key"].ToString())
                        {
                            if (dtFareInfo.Columns.Contains("PrivateFare"))
                            {
                                // A PrivateFare value of "PrivateFare" gives "PrivateFaresOnly";
                                // any other value, or no such column, gives "PublicFaresOnly". The
                                // markup call receives this as the fare type.
                                if (dtFareInfo.Rows[fareRefRow]["PrivateFare"].ToString() == "PrivateFare")
                                    dtNewFareRuleKeyInfo.Rows[fareInfoRow]["FareType"] = "PrivateFaresOnly";
                                else
                                    dtNewFareRuleKeyInfo.Rows[fareInfoRow]["FareType"] = "PublicFaresOnly";
                            }
                            else
                                dtNewFareRuleKeyInfo.Rows[fareInfoRow]["FareType"] = "PublicFaresOnly";
                            // FareBasis is taken from the FareInfo row whose Key matches the
                            // paired fare reference.
                            dtNewFareRuleKeyInfo.Rows[fareInfoRow]["FareBasis"] = dtFareInfo.Rows[fareRefRow]["FareBasis"].ToString();
                        }
                    }
                }
            }
            catch
            {
            }
        }
        catch (Exception e)
        {
            exceptionHandler.WriteApplicationError(e.StackTrace);
        }
    }

    /// <summary>
    /// Appends one flight-form entry to momondoMasterXmlStr: price, currency, raw cabin code, card
    /// fees, encrypted landing link, airline and the outbound segment. With "IM", an img element
    /// from the companyLogo setting comes first.
    /// </summary>
    private void createMomondoMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
    {
        // feeStr is cleared because getFeesString appends to it rather than starting a new string.
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";
        feeStr = getFeesString(momondoTotAmt);
        // The query string carries website id, userHit, index id, long cabin name and arrival
        // code; only the encrypted form goes into the link.
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;

        if (marketingMediaXmlfunc.ToString() == "IM")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<flight><img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinCodeStr + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<flight><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinCodeStr + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
        }

        // A non-empty return string would be wrapped as a second segment element before the entry
        // is closed.
        if (momondoRetSegmentStr != "")
            momondoMasterXmlStr = momondoMasterXmlStr + "<segment>" + momondoRetSegmentStr + "</segment></flight>";
        else
            momondoMasterXmlStr = momondoMasterXmlStr + "</flight>";
    }

    /// <summary>
    /// The cardType setting is a comma-separated list of name-percent pairs. Each card's fee is
    /// percent / 100 × total, rounded to two places with banker's rounding, and capped at
    /// cardMaxCharge; e.g. 2.5 on 525 gives 13.125, which rounds to 13.12, and a cap of 10 writes
    /// 10.
    /// </summary>
    private string getFeesString(string momondoTotAmt)
    {
        string[] cardDetails = ConfigurationManager.AppSettings["cardType"].ToString().Split(',');

        for (int i = 0; i < cardDetails.Length; i++)
        {
            // An entry without '-' leaves no second part and throws when it is read.
            string[] cardStr = cardDetails[i].Split('-');
            string fareAmtaFees = Math.Round((decimal.Parse(cardStr[1].ToString()) / 100) * decimal.Parse(momondoTotAmt.ToString()), 2).ToString();
            if (decimal.Parse(fareAmtaFees) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
                feeStr = feeStr + "<fee><paymentName>" + cardStr[0].ToString() + "</paymentName><amount>" + fareAmtaFees + "</amount></fee>";
            else
                feeStr = feeStr + "<fee><paymentName>" + cardStr[0].ToString() + "</paymentName><amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";
        }

        // Returns the field it appended to, so callers must clear feeStr first or fees from an
        // earlier entry would repeat.
        return feeStr;
    }

    /// <summary>
    /// Reads the account's special journey rows through the same offlineMaster used for offline
    /// fares; only Type and AccountNo are set here, and other properties keep their earlier values.
    /// Any exception is swallowed, leaving the three special fields as they were.
    /// </summary>
    public void GetSepcialJourneyDetail(string websiteid, string origin = null, string destination = null, List<string> airlineCodeList = null, string cabin = null)
    {
        try
        {
            DataTable dtSpecialJourney = new DataTable();
            offlineMaster.Type = "S";
            offlineMaster.AccountNo = websiteid;
            dtSpecialJourney = offlineMasterHelper.GetSepcialJourney(offlineMaster);
            if (!object.Equals(dtSpecialJourney, null))
            {
                if (dtSpecialJourney.Rows.Count > 0)
                {
                    // The first row wins where Origin, Destination and OutboundCabinCode are each
                    // empty or contain the given value as a substring, e.g. an Origin of "AAA,BBB"
                    // matches "BBB". A null argument makes Contains throw, and the catch swallows
                    // it.
                    DataRow specialJourneyRow = dtSpecialJourney.AsEnumerable()
                        .Where(x =>
                            (string.IsNullOrEmpty(x.Field<string>("Origin")) || x.Field<string>("Origin").Contains(origin)) &&
                            (string.IsNullOrEmpty(x.Field<string>("Destination")) || x.Field<string>("Destination").Contains(destination)) &&
                            (string.IsNullOrEmpty(x.Field<string>("OutboundCabinCode")) || x.Field<string>("OutboundCabinCode").Contains(cabin)))
                        .FirstOrDefault();

                    if (specialJourneyRow != null)
                    {
                        // The row's settings apply only when its AirlineCode text contains one of
                        // the offline airline codes; the first such code stops the search.
                        foreach (string airlineCode in airlineCodeList)
                        {
                            if (specialJourneyRow["AirlineCode"].ToString().Contains(airlineCode))
                            {
                                SplReturnDays = specialJourneyRow["SpecialReturnDays"].ToString();
                                SplInboundCabinCode = specialJourneyRow["InboundCabinCode"].ToString();
                                SplOutboundCabinCode = specialJourneyRow["OutboundCabinCode"].ToString();
                                break;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Same as the Momondo entry, but in variant form for "JR". Both forms close the variant
    /// after the segments.
    /// </summary>
    private void createJetRadarMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
    {
        // Fees and the link are built exactly as in the flight form; this form adds fixed seats,
        // isCharter and commission elements and leaves out cabin class and marketing airline.
        feeStr = "";
        landingUrlStr = "";
        encryptUrlStr = "";
        feeStr = getFeesString(momondoTotAmt);
        encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr + "&desCode=" + arrivalCode);
        landingUrlStr = landingUrl + encryptUrlStr;
        if (marketingMediaXmlfunc.ToString() == "IM")
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant><img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><url>" + landingUrlStr + "</url><seats></seats><isCharter>false</isCharter><commission>0</commission><segment>" + momondoDepSegmentStr + "</segment>";
        }
        else
        {
            momondoMasterXmlStr = momondoMasterXmlStr + "<variant><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><url>" + landingUrlStr + "</url><seats></seats><isCharter>false</isCharter><commission>0</commission><segment>" + momondoDepSegmentStr + "</segment>";
        }

        // The entry is closed after the outbound segment, or after a second segment when a return
        // string is supplied.
        if (momondoRetSegmentStr != "")
            momondoMasterXmlStr = momondoMasterXmlStr + "<segment>" + momondoRetSegmentStr + "</segment></variant>";
        else
            momondoMasterXmlStr = momondoMasterXmlStr + "</variant>";
    }

    #endregion

    #region GDS TP Approach Objects
    /// <summary>
    /// One connection per instance; its Uri is set from tpUri just before each request is sent.
    /// </summary>
    Travelport.UniversalApi.Connection.CSharp.Connection tpConnection = new Travelport.UniversalApi.Connection.CSharp.Connection();
    /// <summary>
    /// Read once when the object is created, so a changed setting takes effect only on a new
    /// instance.
    /// </summary>
    string tpUri = System.Configuration.ConfigurationManager.AppSettings["tpUrl"];
    string gdsProvider = "1P";
    string targetBranch = "TARGET_BRANCH";
    /// <summary>
    /// Gates fare rule building in BindFlightDetails; BindSegmentRefDetails sets it to true before
    /// that check runs.
    /// </summary>
    bool isFareVisible = true;
    #endregion
    Encrypt encrypt = new Encrypt();

    ExceptionHandler exceptionHandler = new ExceptionHandler();
    OfflineMaster offlineMaster = new OfflineMaster();
    OfflineMasterHelper offlineMasterHelper = new OfflineMasterHelper();

    /// <summary>
    /// Names the response and master files and goes to the offline lookup as the journey type.
    /// </summary>
    string jTypeStr = "Z";
    /// <summary>
    /// Offline fare rows for the current search, either loaded from session or queried by
    /// checkOfflineFare.
    /// </summary>
    DataTable dtofflineDBfare = new DataTable();

    DataSet dataset = new DataSet();
    DataTable dt = new DataTable();
    DataTable dtAirPricingSolution = new DataTable();
    DataTable dtJourney = new DataTable();
    DataTable dtFareInfo = new DataTable();
    DataTable dtAirSegment = new DataTable();

    DataTable dtFlightDetails = new DataTable();
    DataTable dtFlightDetailsRef = new DataTable();
    DataTable dtAirPriceInfo = new DataTable();
    DataTable dtAirSegmentRef = new DataTable();
    DataTable dtNewJouney = new DataTable();
    DataTable dtNewAirSegmentRef = new DataTable();
    DataTable dtNewAirSeg = new DataTable();

    /// <summary>
    /// Outbound segments of the current solution, sorted by departure time, with booking code and
    /// terminal columns added; rebuilt by BindSegmentRefDetails for each solution.
    /// </summary>
    DataTable dtDepartFlight = new DataTable();
    /// <summary>
    /// Only its row count is read, for the return stop count passed to the markup call.
    /// </summary>
    DataTable dtReturnFlight = new DataTable();
    DataTable dtFareInfoRef = new DataTable();
    DataTable dtFareRuleKey = new DataTable();
    DataTable dtNewFareInfoRef = new DataTable();
    /// <summary>
    /// Pricing rows of the current solution plus a PassengerType column; the output code reads them
    /// by position as adult, child and infant.
    /// </summary>
    DataTable dtNewAirPrice = new DataTable();
    /// <summary>
    /// Fare rule rows of the current solution with FareType and FareBasis; made distinct before use
    /// in the solution loop.
    /// </summary>
    DataTable dtNewFareRuleKeyInfo = new DataTable();
    DataTable dtBookingCodeInfo = new DataTable();
    DataTable dtConnection = new DataTable();
    DataTable dtPricingSolutionClone = new DataTable();
    DataTable dtBookingInfo = new DataTable();
    DataTable dtBookingInfoClone = new DataTable();
    DataTable dtPassengerType = new DataTable();
    DataTable dtGDSReturnData = new DataTable();
    DataTable dtDepartFlight_Segment = new DataTable();
    /// <summary>
    /// Per-passenger markups filled through ref parameters by the markup call for each solution.
    /// </summary>
    decimal adtMarkup = 0, chdMarkup = 0, infMarkup = 0, totalMarkup = 0;
    Markup_Function markup_function = new Markup_Function();
    /// <summary>
    /// Shared by the two flight-time loops in the solution loop, each resetting it before summing
    /// minutes.
    /// </summary>
    int depTravelTime = 0;
    /// <summary>
    /// Adults plus children, set at the start of each call and compared with PaxCount in the
    /// offline filter.
    /// </summary>
    int totalPax = 0;
    CommonFunction commonFunction=new CommonFunction();
    /// <summary>
    /// Name lookups cached per instance; the comma-joined strings below record which codes are
    /// already in these tables.
    /// </summary>
    Hashtable htAirLineName = new Hashtable();
    Hashtable htAirportName = new Hashtable();
    string airlineCodeStr = "";
    string airportCodeStr = "";
}
