/*
 * Sends one SearchFare request to the PC SOAP service, prices each returned Itinerary with the
 * account's markup, and appends it as an ItineraryDetails element to MasterAirDetails_TP.xml in
 * xmlPath. The file is loaded, extended and saved in one pass, then MetaFormatter reads it back to
 * build the feed for the provider field, which the JetRadar subclass changes. AddLegs adds the
 * segment rows and leg durations. Any exception is logged by stack trace and answered with the
 * faultError string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using zenvoTo.function.metaProvider;
using zenvoTo.PCApi;

/// <summary>
/// PC API search: asks FlightBookingServiceSoap.SearchFare, adds the markup as TP_MasterXmlFunction
/// does, appends the itineraries ("pc_" indices) to MasterAirDetails_TP.xml, the file the services
/// merge, and returns them in the feed of "provider" (jc flights here, jr variants in the JetRadar
/// subclass) as MetaFormatter builds it from that file. Dates come as dd/MM/yyyy.
/// </summary>
public class PC_MasterXmlFunction
{
    /// <summary>
    /// Read when the feed is built; the JetRadar subclass's constructor sets jr.
    /// </summary>
    protected string provider = "jc";
    Markup_Function markup_function = new Markup_Function();
    ExceptionHandler exceptionHandler = new ExceptionHandler();

    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier = null)
    {
        try
        {
            // Accepts both the site codes and single letters, e.g. BIZ, C or J all give J;
            // anything else is Y.
            string cabinCode = cabinClass == "BIZ" || cabinClass == "C" || cabinClass == "J" ? "J" : cabinClass == "FST" || cabinClass == "F" ? "F" : cabinClass == "FLX" || cabinClass == "P" ? "P" : "Y";
            XElement search = new XElement("SearchFare", new XElement("DepartDate", DepartDate), new XElement("ReturnDate", ReturnDate), new XElement("DepartCode", DepartCode),
                new XElement("ArrivalCode", ArrivalCode), new XElement("Cabin", cabinCode), new XElement("AdtCount", AdtCount), new XElement("ChdCount", ChdCount),
                new XElement("InfCount", Infcount), new XElement("JourneyType", journeyType));
            string answer;
            using (FlightBookingServiceSoapClient client = new FlightBookingServiceSoapClient())
            {
                // The request goes as one unformatted XML string, and the client is disposed as
                // soon as the answer arrives.
                answer = client.SearchFare(search.ToString(SaveOptions.DisableFormatting));
            }
            string countryStr = markup_function.getCountryName(ArrivalCode);
            // Keeps the text after the first '-' of the country lookup, or "0" when the lookup is
            // empty; a non-empty value without '-' throws and fails the search.
            countryStr = countryStr != "" ? countryStr.Split('-')[1] : "0";

            string masterFile = xmlPath + "/MasterAirDetails_TP.xml";
            // Earlier content of the TP master file is kept, and these itineraries are added after
            // it.
            XDocument master = File.Exists(masterFile) ? XDocument.Load(masterFile) : new XDocument(new XElement("MasterDetails"));
            // Counts from 0 on each call, giving pc_0, pc_1 in answer order.
            int index = 0;
            foreach (XElement itinerary in XElement.Parse(answer).Elements("Itinerary"))
            {
                XElement[] depart = itinerary.Elements("Depart").Elements("Segment").ToArray();
                XElement[] ret = itinerary.Elements("Return").Elements("Segment").ToArray();
                // Picks the first Fare per passenger type, in ADT, CHD, INF order, or null when
                // there is none.
                XElement[] fares = new[] { "ADT", "CHD", "INF" }.Select(paxType => itinerary.Elements("Fare").FirstOrDefault(f => (string)f.Element("PaxType") == paxType)).ToArray();
                // Per-person base plus tax, 0 for a missing type, passed to the markup.
                decimal[] paxFare = fares.Select(f => f == null ? 0 : (decimal)f.Element("BaseFare") + (decimal)f.Element("Tax")).ToArray();
                int[] paxCount = { AdtCount, ChdCount, Infcount };
                // Sums FlightTime over the leg's segments only, so layovers are not counted; a
                // one-way answer gives 0 for the return.
                int depMinutes = depart.Sum(s => (int)s.Element("FlightTime")), retMinutes = ret.Sum(s => (int)s.Element("FlightTime"));
                // Durations go to the markup as TP_MasterXmlFunction builds them: hours "." minutes.
                decimal depDuration = decimal.Parse(depMinutes / 60 + "." + (depMinutes % 60).ToString("00"), CultureInfo.InvariantCulture);
                // E.g. 135 minutes becomes "2.15", the decimal 2.15, not 2.25 hours.
                decimal retDuration = decimal.Parse(retMinutes / 60 + "." + (retMinutes % 60).ToString("00"), CultureInfo.InvariantCulture);
                // Carrier and booking code come from the first outbound segment; an itinerary with
                // no Depart segment throws here.
                string carrier = (string)depart[0].Element("Carrier");
                decimal[] paxMarkup = new decimal[3];
                // Fills the per-person markup for adult, child and infant through the ref
                // arguments; stop counts are segments minus one, and the return booking code is
                // null when there is no return.
                markup_function.getTotalMarkupWithMarkupType(DepartCode, ArrivalCode, carrier, cabinCode, AdtCount, ChdCount, Infcount, DepartDate, ReturnDate, depDuration, retDuration, ref paxMarkup[0], ref paxMarkup[1], ref paxMarkup[2], accountNo, (string)itinerary.Element("FareType"), countryStr, paxFare[0], paxFare[1], paxFare[2], depart.Length - 1, ret.Length - 1, (string)depart[0].Element("BookingCode"), ret.Length > 0 ? (string)ret[0].Element("BookingCode") : null, null, null, null);
                decimal rowTotal = (decimal)itinerary.Element("TotalFare");
                // E.g. markup 10 per adult for 2 adults and 5 for 1 child gives 25.
                decimal markupTotal = paxMarkup[0] * AdtCount + paxMarkup[1] * ChdCount + paxMarkup[2] * Infcount;

                XElement details = new XElement("ItineraryDetails", new XAttribute("index", "pc_" + index++));
                for (int p = 0; p < 3; p++)
                {
                    string pax = new[] { "Adt", "Chd", "Inf" }[p];
                    // Types with count 0 get empty elements, adults included; a counted type with
                    // no Fare in the answer throws on fares[p].
                    bool any = paxCount[p] != 0;
                    // MiscFees carries the per-person markup for the type.
                    details.Add(new XElement(pax + "Count", any ? paxCount[p].ToString() : null), new XElement(pax + "BaseFare", any ? fares[p].Element("BaseFare").Value : null),
                        new XElement("Row" + pax + "BaseFare", any ? fares[p].Element("BaseFare").Value : null), new XElement(pax + "TaxFees", any ? fares[p].Element("Tax").Value : null),
                        new XElement(pax + "MiscFees", any ? paxMarkup[p].ToString(CultureInfo.InvariantCulture) : null));
                }
                // TotAmount and TotAmountMarkup add the party markup to the service's TotalFare,
                // while RowTotAmount keeps it unmarked. E.g. TotalFare 500 with markup 25 gives
                // 525.
                details.Add(new XElement("TotAmount", rowTotal + markupTotal), new XElement("RowTotAmount", rowTotal), new XElement("TotAmountMarkup", rowTotal + markupTotal),
                    new XElement("markupAmt", markupTotal), new XElement("AirlineCode", carrier), new XElement("DepartAirlineCode", carrier),
                    new XElement("DepartStopCount", depart.Length - 1), new XElement("DepartBookingCode", (string)depart[0].Element("BookingCode")));
                AddLegs(details, "Depart", depart, depMinutes);
                if (ret.Length > 0)
                    AddLegs(details, "Return", ret, retMinutes);
                details.Add(new XElement("FareType", (string)itinerary.Element("FareType")));
                master.Root.Add(details);
            }
            // Saved only after all itineraries are added, so an exception earlier leaves the file
            // as it was.
            master.Save(masterFile);

            string feed = new MetaFormatter().GetProviderFormatString(provider, accountNo, userHit, cabinClass, journeyType, null);
            // An empty feed from MetaFormatter is answered with the fault string.
            return feed != "" ? feed : "<faultError>Server error!!</faultError>";
        }
        catch (Exception ex)
        {
            exceptionHandler.WriteApplicationError(ex.StackTrace);
            return "<faultError>Server error!!</faultError>";
        }
    }

    /// <summary>Writes one DepartPaxRow/ReturnPaxRow per segment and the leg's duration ("2h 15m").</summary>
    private static void AddLegs(XElement details, string leg, XElement[] segments, int minutes)
    {
        // Segment times are read as dd/MM/yyyy HH:mm and rewritten as HH:mm and ddd, dd MMM yyyy
        // in the current culture; a missing element throws.
        for (int i = 0; i < segments.Length; i++)
        {
            XElement s = segments[i];
            DateTime dep = DateTime.ParseExact(s.Element("DepartureDate").Value + " " + s.Element("DepartureTime").Value, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            DateTime arr = DateTime.ParseExact(s.Element("ArrivalDate").Value + " " + s.Element("ArrivalTime").Value, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            // Id counts segments from 0 within the leg; TravelTime and Equipment are copied as
            // given.
            details.Add(new XElement(leg + "PaxRow", new XAttribute("Id", i), new XElement(leg + "AirlineCode", s.Element("Carrier").Value),
                new XElement(leg + "DepCityCode", s.Element("Origin").Value), new XElement(leg + "DepTime", dep.ToString("HH:mm")), new XElement(leg + "DepDate", dep.ToString("ddd, dd MMM yyyy")),
                new XElement(leg + "DepFlightno", s.Element("FlightNumber").Value), new XElement(leg + "ArrCityCode", s.Element("Destination").Value),
                new XElement(leg + "ArrTime", arr.ToString("HH:mm")), new XElement(leg + "ArrDate", arr.ToString("ddd, dd MMM yyyy")),
                new XElement("TravelTime", s.Element("FlightTime").Value), new XElement("Equipment", s.Element("Equipment").Value)));
        }
        // Minutes come from flight times only, e.g. 135 gives "2h 15m".
        details.Add(new XElement(leg == "Depart" ? "DepartDuration" : "ReturnDuration", minutes / 60 + "h " + minutes % 60 + "m"));
    }
}
