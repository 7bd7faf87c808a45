// Stand-in for the Sabre SOAP web services at the sabreUrl setting: SessionCreateRQ answers an
// "Approved" session with a BinarySecurityToken derived from the ConversationId;
// OTA_AirLowFareSearchRQ (LLS) with that token answers status "Complete" and two PricedItinerary
// entries, a direct and a one-stop one (both ways for two legs), whose carriers, flight numbers,
// times and prices follow from the origin, destination, dates, passenger counts and cabin asked.
using System.Globalization;
using System.Net;
using System.Xml.Linq;

public static class SabreStub
{
    private static readonly XNamespace ota = "http://www.opentravel.org/OTA/2003/05";
    private static readonly string[] carriers = { "BA", "VS", "AA", "DL", "UA", "EI" };
    private static readonly string[] hubs = { "DUB", "KEF", "AMS", "CDG", "FRA" };
    private static readonly string[] equipment = { "789", "333", "77W", "359", "321" };

    public static void Handle(HttpListenerContext context, string body)
    {
        XDocument request = XDocument.Parse(body);
        Func<string, XElement> find = name => request.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
        // The token is the fixed prefix plus the request's ConversationId, and no session is
        // stored or timed out: any later search that carries the same ConversationId and this
        // token is accepted. Sabre instead issues its own token on SessionCreateRQ and ends the
        // session after a timeout or on SessionCloseRQ.
        string token = "Shared/IDL:IceSess\\/SessMgr:1\\.0.IDL/Common/!ICESMS\\/STUB!" + (string)find("ConversationId");
        if (find("SessionCreateRQ") != null)
        {
            Answer(context, 200, "<soap-env:Header><wsse:Security xmlns:wsse=\"http://schemas.xmlsoap.org/ws/2002/12/secext\"><wsse:BinarySecurityToken valueType=\"String\" EncodingType=\"wsse:Base64Binary\">"
                + token + "</wsse:BinarySecurityToken></wsse:Security></soap-env:Header>", new XElement("SessionCreateRS", new XAttribute("status", "Approved"), new XElement("ConversationId", (string)find("ConversationId"))));
        }
        else if (find("OTA_AirLowFareSearchRQ") != null && (string)find("BinarySecurityToken") == token)
        {
            List<XElement> legs = request.Descendants(ota + "OriginDestinationInformation").ToList();
            string cabin = (string)find("CabinPref").Attribute("Cabin");
            List<(string code, int count)> passengers = request.Descendants(ota + "PassengerTypeQuantity").Select(p => ((string)p.Attribute("Code"), (int)p.Attribute("Quantity"))).ToList();
            XElement priced = new XElement(ota + "PricedItineraries");
            for (int stops = 0; stops < 2; stops++)
            {
                priced.Add(Itinerary(legs, cabin, passengers, stops, priced.Elements().Count() + 1));
            }
            // Each search is answered with exactly two itineraries and status Complete, whatever
            // it asks for: the direct one with sequence 1, then the one-stop one with sequence 2.
            // Sabre's low fare search returns as many options as it finds, or none.
            Answer(context, 200, "", new XElement(ota + "OTA_AirLowFareSearchRS", new XAttribute("Version", "2.0.0"), new XElement(ota + "ApplicationResults", new XAttribute("status", "Complete")), priced));
        }
        else
        {
            // Every request that is neither a session create nor a search with a matching token
            // gets this same invalid-token fault, even a valid session calling another Sabre
            // service, which the real web services would serve.
            Answer(context, 500, "", new XElement("Fault", new XElement("faultcode", "soap-env:Client.InvalidSecurityToken"), new XElement("faultstring", "no valid session")));
        }
    }

    private static XElement Itinerary(List<XElement> legs, string cabin, List<(string code, int count)> passengers, int stops, int sequence)
    {
        string from = (string)legs[0].Element(ota + "OriginLocation").Attribute("LocationCode"), to = (string)legs[0].Element(ota + "DestinationLocation").Attribute("LocationCode");
        int seed = Seed(from + to);
        DateTime depDate = DateTime.Parse((string)legs[0].Element(ota + "DepartureDateTime"), CultureInfo.InvariantCulture);
        string carrier = carriers[(seed + stops) % carriers.Length];
        decimal cabinFactor = cabin == "F" ? 5m : cabin == "J" ? 3m : cabin == "P" ? 1.6m : 1m;
        decimal adultBase = Math.Round((180 + seed % 150 + depDate.DayOfYear % 30 * 3) * cabinFactor * (stops == 0 ? 1m : 0.8m) * (legs.Count == 2 ? 1.8m : 1m), 2);
        decimal adultTax = (60 + seed % 40) * legs.Count;
        XElement itinerary = new XElement(ota + "PricedItinerary", new XAttribute("SequenceNumber", sequence));
        decimal total = 0;
        foreach ((string code, int count) in passengers)
        {
            decimal share = code == "ADT" ? 1m : code == "CNN" ? 0.75m : 0.1m;
            decimal baseFare = Math.Round(adultBase * share, 2), totalFare = baseFare + Math.Round(adultTax * share, 2);
            total += totalFare * count;
            itinerary.Add(new XElement(ota + "AirItineraryPricingInfo", new XElement(ota + "PTC_FareBreakdown",
                new XElement(ota + "PassengerTypeQuantity", new XAttribute("Code", code), new XAttribute("Quantity", count)),
                new XElement(ota + "FareBasis", new XAttribute("Code", cabin + (legs.Count == 2 ? "RT" : "OW") + (stops == 0 ? "X" : "C") + code[0]), new XAttribute("GlobalInd", "AT")),
                new XElement(ota + "PassengerFare", new XElement(ota + "BaseFare", Amount(baseFare)), new XElement(ota + "TotalFare", Amount(totalFare)), new XElement(ota + "Commission", Amount(0))),
                new XElement(ota + "FareCalculation", new XElement(ota + "Text", from + " " + carrier + " " + to + " " + Amount(baseFare).Value + "END")))));
        }
        itinerary.SetAttributeValue("TotalAmount", Amount(total).Value);
        foreach (XElement leg in legs)
        {
            itinerary.Add(Option((string)leg.Element(ota + "OriginLocation").Attribute("LocationCode"), (string)leg.Element(ota + "DestinationLocation").Attribute("LocationCode"),
                DateTime.Parse((string)leg.Element(ota + "DepartureDateTime"), CultureInfo.InvariantCulture), carrier, cabin, stops));
        }
        return itinerary;
    }

    // One direction: the direct flight, or two flights over a hub that is neither end.
    private static XElement Option(string from, string to, DateTime date, string carrier, string cabin, int stops)
    {
        int seed = Seed(from + to);
        string hub = hubs.Where(h => h != from && h != to).ElementAt(seed % (hubs.Length - 2));
        int minutes = 300 + seed % 240;
        DateTime departure = date.AddHours(7 + seed % 12).AddMinutes(seed % 4 * 15 + stops * 40);
        DateTime start = departure;
        XElement option = new XElement(ota + "OriginDestinationOption");
        string[] points = stops == 0 ? new[] { from, to } : new[] { from, hub, to };
        for (int i = 0; i + 1 < points.Length; i++)
        {
            int elapsed = stops == 0 ? minutes : i == 0 ? 60 + seed % 60 : minutes - 30;
            int number = 100 + (Seed(points[i] + points[i + 1]) * 7 + date.Day) % 900;
            option.Add(new XElement(ota + "FlightSegment", new XAttribute("DepartureDateTime", departure.ToString("yyyy-MM-ddTHH:mm:ss")),
                new XAttribute("ArrivalDateTime", departure.AddMinutes(elapsed).ToString("yyyy-MM-ddTHH:mm:ss")), new XAttribute("FlightNumber", number),
                new XAttribute("ElapsedTime", elapsed), new XAttribute("ResBookDesigCode", cabin), new XAttribute("StopQuantity", 0),
                new XElement(ota + "OriginLocation", new XAttribute("LocationCode", points[i])), new XElement(ota + "DestinationLocation", new XAttribute("LocationCode", points[i + 1])),
                new XElement(ota + "Equipment", new XAttribute("AirEquipType", equipment[(seed + i) % equipment.Length])),
                new XElement(ota + "MarketingAirline", new XAttribute("Code", carrier), new XAttribute("FlightNumber", number)),
                new XElement(ota + "OperatingAirline", new XAttribute("Code", carrier))));
            departure = departure.AddMinutes(elapsed + 95);
        }
        option.SetAttributeValue("ElapsedTime", (int)(departure.AddMinutes(-95) - start).TotalMinutes);
        return option;
    }

    private static int Seed(string text)
    {
        int seed = 0;
        foreach (char c in text) seed = (seed * 31 + c) % 10007;
        return seed;
    }

    private static XAttribute Amount(decimal amount)
    {
        return new XAttribute("Amount", amount.ToString("0.00", CultureInfo.InvariantCulture));
    }

    private static void Answer(HttpListenerContext context, int status, string header, XElement body)
    {
        Program.Respond(context, status, "text/xml; charset=utf-8", "<soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\">" + header + "<soap-env:Body>" + body + "</soap-env:Body></soap-env:Envelope>");
    }
}
