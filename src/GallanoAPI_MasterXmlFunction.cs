/*
 * Runs a GallanoAPI low-fare search limited to the airlines permitted for the account and route,
 * saves the raw reply, and turns each flights element into an Offer with per-person fares.
 * WriteMasterPre, shared with the Cabinet adapter, writes every Offer as one ItineraryDetails
 * element with a running index, party totals, segment rows, durations and the keys that later
 * price calls take. Day and Time produce the date and time strings that WriteDuration parses back,
 * so their formats must stay in step. Any exception or an empty result gives the faultError
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using zenvoTo;

/// <summary>
/// Gallano (BR): searches through GallanoAPI and writes MasterAirDetailsPre_BR.xml, which
/// CommonFilter turns into MasterAirDetails_BR.xml. Also holds the Pre-file writer that the Cabinet
/// adapter shares.
/// </summary>
public class GallanoAPI_MasterXmlFunction
{
    /// <summary>One priced itinerary of a supplier reply; fares are per person, index 0/1/2 = adult/child/infant.</summary>
    public class Offer
    {
        /// <summary>
        /// The three keys go into MiscDetails; PaxType is written only for BR.
        /// </summary>
        public string AirlineCode, PaxType, DepartKey, ReturnKey, FareRuleKey;
        public decimal[] BaseFare = new decimal[3], Tax = new decimal[3];
        /// <summary>
        /// Return is null for a one-way offer, and WriteMasterPre relies on that to skip return
        /// output; Depart needs at least one segment.
        /// </summary>
        public List<SG_Result.FlightSegment> Depart, Return;
    }

    public string GetMaster_BR(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo)
    {
        try
        {
            // Same mapping as the Cabinet adapter except the premium name, PremiumEconomy here.
            string cabinCode = cabinClass == "BIZ" ? "Business" : cabinClass == "FST" ? "First" : cabinClass == "FLX" ? "PremiumEconomy" : "Economy";
            // The permitted airline codes for this account and route are passed into the search
            // request.
            List<string> permittedAirline = new CheckOffline_OnlineFare().FindListOfPermittedAirlinesCode(accountNo, DepartCode, ArrivalCode);
            string fareSearchResponse = new GallanoAPI().SearchLowFareSearch(DepartCode, ArrivalCode, "", DepartDate, ReturnDate, cabinCode, AdtCount, ChdCount, Infcount, 0, xmlPath, journeyType, false, false, permittedAirline);
            if (fareSearchResponse != null)
            {
                XElement root = XElement.Parse(fareSearchResponse);
                root.Save(xmlPath + "/01_BR_LowFareSearchReq_" + journeyType + "W_Res.xml");
                List<Offer> offers = new List<Offer>();
                foreach (XElement flight in root.Elements("flights"))
                {
                    XElement fares = flight.Element("fares");
                    string id = (string)flight.Element("id");
                    // Gallano gives one id per flight, used as depart, return and fare rule key
                    // alike. The adult paxType is read unconditionally, so a flight without an
                    // adult element throws and fails the search. A missing inbound gives a null
                    // Return, and the offer is written as one-way.
                    Offer offer = new Offer { AirlineCode = (string)flight.Element("validatingCarrier"), PaxType = (string)fares.Element("adult").Element("paxType"), DepartKey = id, ReturnKey = id, FareRuleKey = id, Depart = Segments(flight.Element("outbound")), Return = Segments(flight.Element("inbound")) };
                    string[] paxNames = { "adult", "child", "infant" };
                    for (int p = 0; p < 3; p++)
                    {
                        // Absent child or infant fares are skipped, leaving 0 in that slot.
                        if (fares.Element(paxNames[p]) == null) continue;
                        offer.BaseFare[p] = (decimal)fares.Element(paxNames[p]).Element("baseFare");
                        offer.Tax[p] = (decimal)fares.Element(paxNames[p]).Element("tax");
                    }
                    offers.Add(offer);
                }
                if (WriteMasterPre("BR", offers, AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), xmlPath))
                    return "<Success></Success>";
            }
        }
        catch (Exception ex)
        {
            new ExceptionHandler().WriteAPIError(ex.StackTrace);
        }
        return "<faultError>Server error!!</faultError>";
    }

    private static List<SG_Result.FlightSegment> Segments(XElement leg)
    {
        // Null in, null out, which is how a one-way flight keeps Return null.
        if (leg == null) return null;
        return leg.Elements("segments").Select(s => new SG_Result.FlightSegment
        {
            AirlineCode = (string)s.Element("marketingCarrier"), AirlineName = (string)s.Element("marketingCarrier"),
            DepCityCode = (string)s.Element("origin"), DepCityName = (string)s.Element("origin"), DepDate = Day((string)s.Element("departure")), DepTime = Time((string)s.Element("departure")),
            FlightNo = (string)s.Element("flightNumber"),
            ArrCityCode = (string)s.Element("destination"), ArrCityName = (string)s.Element("destination"), ArrDate = Day((string)s.Element("arrival")), ArrTime = Time((string)s.Element("arrival")),
            OriginTerminal = (string)s.Element("originTerminal") ?? "", DestinationTerminal = (string)s.Element("destinationTerminal") ?? "",
            Equipment = (string)s.Element("equipment"), BookingCode = (string)s.Element("bookingClass") ?? "",
            Carrier = (string)s.Element("marketingCarrier"), TicketCarrier = (string)s.Element("operatingCarrier")
        }).ToList();
    }

    /// <summary>
    /// Reformats any value DateTime.Parse accepts to weekday, day, month abbreviation and year in
    /// the invariant culture; an unparseable value throws to the caller's catch.
    /// </summary>
    public static string Day(string dateTime)
    {
        return DateTime.Parse(dateTime, CultureInfo.InvariantCulture).ToString("ddd, dd MMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 24-hour hours and minutes; seconds are dropped.
    /// </summary>
    public static string Time(string dateTime)
    {
        return DateTime.Parse(dateTime, CultureInfo.InvariantCulture).ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes MasterAirDetailsPre_{apiType}.xml in the shape CommonFilter reads: per-person fares,
    /// TotAmount for the whole party, one DepartPaxRow/ReturnPaxRow per segment, "Xh Ym" durations
    /// and misc keys; AdtPaxType only for BR. Returns false when there is nothing to write.
    /// </summary>
    public static bool WriteMasterPre(string apiType, List<Offer> offers, string Adt, string Chd, string Inf, string xmlPath)
    {
        // Nothing is written for zero offers, so an earlier Pre file for this apiType is left as
        // it was.
        if (offers.Count == 0) return false;
        string[] pax = { "Adt", "Chd", "Inf" }, counts = { Adt, Chd, Inf };
        // The file is created or overwritten in xmlPath; the using block closes it even if a write
        // throws midway.
        using (XmlTextWriter xtw = new XmlTextWriter(xmlPath + "/MasterAirDetailsPre_" + apiType + ".xml", null))
        {
            xtw.Formatting = Formatting.Indented;
            xtw.WriteStartDocument();
            xtw.WriteStartElement("MasterDetails");
            for (int i = 0; i < offers.Count; i++)
            {
                Offer offer = offers[i];
                xtw.WriteStartElement("ItineraryDetails");
                // Indices run from 0 on each write, e.g. BR_0, BR_1, in reply order.
                xtw.WriteAttributeString("index", apiType + "_" + i.ToString());
                decimal tot = 0;
                for (int p = 0; p < 3; p++)
                {
                    // Adults are always priced; child and infant blocks are priced only when their
                    // count string is not "0", and otherwise their elements are written empty.
                    bool priced = p == 0 || counts[p] != "0";
                    xtw.WriteElementString(pax[p] + "Count", priced ? counts[p] : "");
                    xtw.WriteElementString(pax[p] + "BaseFare", priced ? offer.BaseFare[p].ToString() : "");
                    xtw.WriteElementString("Row" + pax[p] + "BaseFare", priced ? offer.BaseFare[p].ToString() : "");
                    xtw.WriteElementString(pax[p] + "TaxFees", priced ? offer.Tax[p].ToString() : "");
                    xtw.WriteElementString(pax[p] + "MiscFees", "");
                    if (p == 0 && apiType == "BR") xtw.WriteElementString("AdtPaxType", offer.PaxType);
                    // Party total is per-person base plus tax times the count. E.g. 2 adults at
                    // 100 + 20 and 1 child at 75 + 20 give 240 + 95 = 335; an infant count of "0"
                    // adds nothing.
                    if (priced) tot += (offer.BaseFare[p] + offer.Tax[p]) * int.Parse(counts[p]);
                }
                // Youth is never priced here; the empty elements keep the element set complete.
                foreach (string name in new[] { "YthCount", "YthBaseFare", "YthTaxFees", "YthMiscFees" }) xtw.WriteElementString(name, "");
                xtw.WriteElementString("TotAmount", tot.ToString());
                xtw.WriteElementString("RowTotAmount", tot.ToString());
                xtw.WriteElementString("TotAmountMarkup", "");
                xtw.WriteElementString("markupAmt", "");
                // The depart summary uses the first segment's departure and the last segment's
                // arrival; an empty Depart list throws here.
                SG_Result.FlightSegment first = offer.Depart[0], last = offer.Depart[offer.Depart.Count - 1];
                xtw.WriteElementString("AirlineCode", offer.AirlineCode);
                xtw.WriteElementString("DepartAirlineCode", first.AirlineCode);
                xtw.WriteElementString("DepartAirlineName", first.AirlineName);
                // Stops are segments minus one, e.g. 3 segments give 2.
                xtw.WriteElementString("DepartStopCount", (offer.Depart.Count - 1).ToString());
                xtw.WriteElementString("DepartDepCityCode", first.DepCityCode);
                xtw.WriteElementString("DepartArrCityCode", last.ArrCityCode);
                xtw.WriteElementString("DepartDepDate", first.DepDate);
                xtw.WriteElementString("DepartArrDate", last.ArrDate);
                xtw.WriteElementString("Equipment", "");
                xtw.WriteElementString("DepartBookingCode", first.BookingCode);
                // SG_Result.WriteFlightSegment writes the rows for this direction, followed by its
                // layover colour and duration.
                SG_Result.WriteFlightSegment(xtw, "DepartPaxRow", offer.Depart, "Depart");
                WriteDuration(xtw, offer.Depart, "DepStopDurationColor", "DepartDuration");
                if (offer.Return != null)
                {
                    SG_Result.WriteFlightSegment(xtw, "ReturnPaxRow", offer.Return, "Return");
                    WriteDuration(xtw, offer.Return, "RetStopDurationColor", "ReturnDuration");
                }
                // Each direction's key sits in its own element with Id 0; the return key is
                // written only when Return exists, and FareRuleKey follows inside MiscDetails.
                xtw.WriteStartElement("MiscDetails");
                xtw.WriteStartElement("DepartMiscDetails");
                xtw.WriteAttributeString("Id", "0");
                xtw.WriteElementString("Key", offer.DepartKey);
                xtw.WriteEndElement();
                if (offer.Return != null)
                {
                    xtw.WriteStartElement("ReturnMiscDetails");
                    xtw.WriteAttributeString("Id", "0");
                    xtw.WriteElementString("Key", offer.ReturnKey);
                    xtw.WriteEndElement();
                }
                xtw.WriteElementString("FareRuleKey", offer.FareRuleKey);
                foreach (string name in new[] { "FareInfoRef", "FareType", "FareBasis" }) xtw.WriteElementString(name, "");
                // Closes MiscDetails, then the ItineraryDetails of this offer.
                xtw.WriteEndElement();
                xtw.WriteEndElement();
            }
            xtw.WriteEndElement();
            xtw.WriteEndDocument();
        }
        return true;
    }

    /// <summary>Layover colour (up to 4h, up to 8h, longer) and first-departure-to-last-arrival duration of one direction.</summary>
    private static void WriteDuration(XmlTextWriter xtw, List<SG_Result.FlightSegment> segments, string colorName, string durationName)
    {
        // Parses the strings Day and Time produced, in the same invariant format; changing either
        // of them without this one makes every write throw.
        Func<string, string, DateTime> at = (date, time) => DateTime.ParseExact(date + " " + time, "ddd, dd MMM yyyy HH:mm", CultureInfo.InvariantCulture);
        double layoverHours = 0;
        // Layover is the sum of gaps between one segment's arrival and the next one's departure; a
        // single segment gives 0.
        for (int j = 1; j < segments.Count; j++)
            layoverHours += (at(segments[j].DepDate, segments[j].DepTime) - at(segments[j - 1].ArrDate, segments[j - 1].ArrTime)).TotalHours;
        TimeSpan duration = at(segments[segments.Count - 1].ArrDate, segments[segments.Count - 1].ArrTime) - at(segments[0].DepDate, segments[0].DepTime);
        // E.g. gaps of 2h and 3.5h total 5.5h, colour 2; exactly 4h is still 1, and anything over
        // 8h is 3.
        xtw.WriteElementString(colorName, layoverHours <= 4 ? "1" : layoverHours <= 8 ? "2" : "3");
        // TotalHours keeps hours beyond a day, so 26 hours 5 minutes prints "26h 5m"; minutes are
        // not zero-padded.
        xtw.WriteElementString(durationName, (int)duration.TotalHours + "h " + duration.Minutes + "m");
    }
}
