// Stand-in for Travelport Universal API (1P) AirService LowFareSearch, SOAP 1.1 as posted by
// src/Travelport/Connection.cs. For every SearchAirLeg it offers a direct flight and a one-stop
// flight via the nearest hub; carriers, flight numbers, times (ISO with the airport's offset) and
// prices (per passenger type asked for, currency-prefixed) are computed from the codes, dates,
// cabin and passengers of the request. A request it cannot answer gets a SOAP fault.
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;

public static class TravelportStub
{
    private record Place(string City, string Country, double Lat, double Lon, int Offset);

    // Airports (and cities, mapped to their main airport) with country, position and UTC offset in minutes.
    private static readonly Dictionary<string, Place> airports = new Dictionary<string, Place>(StringComparer.OrdinalIgnoreCase)
    {
        ["LHR"] = new Place("LON", "GB", 51.47, -0.45, 0), ["LGW"] = new Place("LON", "GB", 51.15, -0.18, 0),
        ["MAN"] = new Place("MAN", "GB", 53.35, -2.27, 0), ["DUB"] = new Place("DUB", "IE", 53.42, -6.27, 0),
        ["JFK"] = new Place("NYC", "US", 40.64, -73.78, -300), ["LAX"] = new Place("LAX", "US", 33.94, -118.41, -480),
        ["CDG"] = new Place("PAR", "FR", 49.01, 2.55, 60), ["AMS"] = new Place("AMS", "NL", 52.31, 4.76, 60),
        ["FRA"] = new Place("FRA", "DE", 50.03, 8.57, 60), ["FCO"] = new Place("ROM", "IT", 41.80, 12.25, 60),
        ["IST"] = new Place("IST", "TR", 41.26, 28.74, 180), ["DXB"] = new Place("DXB", "AE", 25.25, 55.36, 240),
        ["DOH"] = new Place("DOH", "QA", 25.27, 51.61, 180), ["DEL"] = new Place("DEL", "IN", 28.56, 77.10, 330),
        ["BOM"] = new Place("BOM", "IN", 19.09, 72.87, 330), ["SIN"] = new Place("SIN", "SG", 1.36, 103.99, 480),
    };
    private static readonly Dictionary<string, string> cities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["LON"] = "LHR", ["NYC"] = "JFK", ["PAR"] = "CDG", ["ROM"] = "FCO",
    };
    private static readonly Dictionary<string, string> homeCarrier = new Dictionary<string, string>
    {
        ["GB"] = "BA", ["IE"] = "EI", ["US"] = "AA", ["FR"] = "AF", ["NL"] = "KL", ["DE"] = "LH", ["IT"] = "AZ",
        ["TR"] = "TK", ["AE"] = "EK", ["QA"] = "QR", ["IN"] = "AI", ["SG"] = "SQ",
    };
    private static readonly string[] hubs = { "DUB", "AMS", "FRA", "CDG", "IST", "DXB", "DOH" };
    private static readonly XNamespace air = "http://www.travelport.com/schema/air_v50_0";
    private static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";

    public static void Handle(HttpListenerContext context, string body)
    {
        string answer;
        try
        {
            answer = Search(XDocument.Parse(body));
        }
        catch (Exception ex)
        {
            // Any failure becomes one fault with faultcode Server.Business, the exception text and
            // no detail element. This includes an unknown code, a missing adult or a past date.
            // Travelport's faults also carry an ErrorInfo detail with an error code and a
            // transaction id.
            Program.Respond(context, 500, "text/xml; charset=utf-8", new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP", soap.NamespaceName),
                new XElement(soap + "Body", new XElement(soap + "Fault", new XElement("faultcode", "Server.Business"), new XElement("faultstring", ex.Message))))).ToString());
            return;
        }
        Program.Respond(context, 200, "text/xml; charset=utf-8", answer);
    }

    private static IEnumerable<XElement> Named(XContainer e, string name) => e.Descendants().Where(d => d.Name.LocalName == name);

    private static string Search(XDocument request)
    {
        // Only LowFareSearchReq is answered here. Any other Universal API request ends in the
        // fault above, where Travelport would serve it.
        XElement req = Named(request, "LowFareSearchReq").FirstOrDefault() ?? throw new Exception("Unsupported request: LowFareSearchReq expected");
        List<XElement> legs = Named(req, "SearchAirLeg").ToList();
        if (legs.Count == 0) throw new Exception("NO SEARCH AIR LEG IN REQUEST");
        var pax = Named(req, "SearchPassenger").GroupBy(p => (string)p.Attribute("Code")).ToDictionary(g => g.Key, g => g.Count());
        if (!pax.ContainsKey("ADT")) throw new Exception("AT LEAST ONE ADULT PASSENGER IS REQUIRED");
        string currency = Named(req, "AirPricingModifiers").Select(m => (string)m.Attribute("CurrencyType")).FirstOrDefault() ?? "GBP";
        List<string> permitted = Named(req, "PermittedCarriers").SelectMany(p => p.Elements()).Select(c => (string)c.Attribute("Code")).ToList();
        HashSet<string> prohibited = Named(req, "ProhibitedCarriers").SelectMany(p => p.Elements()).Select(c => (string)c.Attribute("Code")).ToHashSet();

        // Per leg: origin, destination, date, cabin; per option (0 direct, 1 via hub): segments.
        var options = new List<Seg>[2] { new List<Seg>(), new List<Seg>() };
        var legCabins = new List<string>();
        string home = homeCarrier[airports[Airport(Code(legs[0], "SearchOrigin"))].Country];
        for (int g = 0; g < legs.Count; g++)
        {
            string from = Airport(Code(legs[g], "SearchOrigin")), to = Airport(Code(legs[g], "SearchDestination"));
            if (airports[from].City == airports[to].City) throw new Exception("NO AVAILABILITY FOR THIS REQUEST");
            string time = (string)Named(legs[g], "SearchDepTime").First().Attribute("PreferredTime");
            if (!DateTime.TryParseExact(time, new[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                throw new Exception("Invalid PreferredTime '" + time + "'");
            if (date < DateTime.Today) throw new Exception("DEPARTURE DATE IS IN THE PAST");
            string cabin = Named(legs[g], "CabinClass").Select(c => (string)c.Attribute("Type")).FirstOrDefault();
            legCabins.Add(cabin = string.IsNullOrEmpty(cabin) ? legCabins.FirstOrDefault() ?? "Economy" : cabin);
            string hub = hubs.Where(h => airports[h].City != airports[from].City && airports[h].City != airports[to].City)
                .OrderBy(h => Miles(from, h) + Miles(h, to)).First();
            string direct = permitted.Count > 0 ? permitted[0] : home;
            // Only the first two permitted carriers are used: the first for the direct flight, and
            // the second, or the first again, for the connection. Travelport searches every
            // permitted carrier.
            string via = permitted.Count > 0 ? permitted[Math.Min(1, permitted.Count - 1)] : homeCarrier[airports[hub].Country];
            DateTime dep = date.AddHours(7 + Hash(direct + from + to) % 12).AddMinutes(15 * (Hash(to + from) % 4));
            options[0].Add(Flight(g, direct, from, to, dep, cabin));
            Seg first = Flight(g, via, from, hub, date.AddHours(6 + Hash(via + from) % 6).AddMinutes(5 * (Hash(hub) % 12)), cabin);
            options[1].Add(first);
            options[1].Add(Flight(g, via, hub, to, LocalAt(first.ArrivalUtc.AddMinutes(95), hub), cabin));
        }
        // At most two solutions come back, all-direct or all-via-hub, with no mix of a direct
        // outbound and a connecting return. A prohibited carrier on any segment drops its whole
        // solution. Travelport returns many priced combinations.
        var solutions = options.Where(o => !o.Any(s => prohibited.Contains(s.Carrier))).ToList();
        if (solutions.Count == 0) throw new Exception("NO AVAILABILITY FOR THIS REQUEST");

        var segs = solutions.SelectMany(o => o).ToList();
        // Segment keys here are the readable SEG1, SEG2 and so on, counted across both solutions.
        // Travelport sends opaque generated keys.
        for (int i = 0; i < segs.Count; i++) segs[i].Key = "SEG" + (i + 1);
        var rsp = new XElement(air + "LowFareSearchRsp", new XAttribute(XNamespace.Xmlns + "air", air.NamespaceName),
            new XAttribute("TransactionId", Hash(request.ToString()).ToString("X8")), new XAttribute("DistanceUnits", "MI"), new XAttribute("CurrencyType", currency),
            new XElement(air + "FlightDetailsList", segs.Select(s => new XElement(air + "FlightDetails", new XAttribute("Key", "FD" + s.Key),
                new XAttribute("Origin", s.Origin), new XAttribute("Destination", s.Destination), new XAttribute("DepartureTime", Iso(s.Departure, s.Origin)),
                new XAttribute("ArrivalTime", Iso(s.ArrivalUtc, s.Destination, true)), new XAttribute("FlightTime", s.Minutes), new XAttribute("TravelTime", s.Minutes),
                new XAttribute("Equipment", s.Equipment)))),
            new XElement(air + "AirSegmentList", segs.Select(s => new XElement(air + "AirSegment", new XAttribute("Key", s.Key), new XAttribute("Group", s.Group),
                new XAttribute("Carrier", s.Carrier), new XAttribute("FlightNumber", s.Number), new XAttribute("Origin", s.Origin), new XAttribute("Destination", s.Destination),
                new XAttribute("DepartureTime", Iso(s.Departure, s.Origin)), new XAttribute("ArrivalTime", Iso(s.ArrivalUtc, s.Destination, true)),
                new XAttribute("FlightTime", s.Minutes), new XAttribute("Distance", s.Miles), new XAttribute("ETicketability", "Yes"), new XAttribute("Equipment", s.Equipment),
                new XAttribute("ChangeOfPlane", "false"), new XAttribute("ParticipantLevel", "Secure Sell"), new XAttribute("OptionalServicesIndicator", "false"),
                new XAttribute("AvailabilitySource", "S"), new XElement(air + "FlightDetailsRef", new XAttribute("Key", "FD" + s.Key))))));
        var fareInfos = new XElement(air + "FareInfoList");
        rsp.Add(fareInfos);
        string[] types = { "ADT", "CNN", "INF" };
        for (int n = 0; n < solutions.Count; n++)
        {
            var sol = solutions[n];
            var infos = new List<XElement>();
            decimal total = 0, totalBase = 0, totalTax = 0;
            foreach (string type in types.Where(pax.ContainsKey))
            {
                decimal share = type == "ADT" ? 1m : type == "CNN" ? 0.75m : 0.1m;
                decimal baseAmt = 0, tax = 0;
                var info = new XElement(air + "AirPricingInfo", new XAttribute("Key", "API" + (n + 1) + type), new XAttribute("PricingMethod", "Auto"),
                    new XAttribute("ProviderCode", "1P"), new XAttribute("PlatingCarrier", sol[0].Carrier));
                for (int g = 0; g < legs.Count; g++)
                {
                    var legSegs = sol.Where(s => s.Group == g).ToList();
                    decimal legBase = Math.Round((40 + legSegs.Sum(s => s.Miles) * 0.09m * (legSegs.Count > 1 ? 0.8m : 1m)) * CabinFactor(legCabins[g]) * share, 2);
                    decimal legTax = Math.Round((25 + legSegs.Sum(s => s.Miles) * 0.012m) * (type == "INF" ? 0.1m : 1m), 2);
                    baseAmt += legBase; tax += legTax;
                    string fareKey = "FI" + (n + 1) + type + g, basis = legSegs[0].BookingCode + (legs.Count > 1 ? "RT" : "OW") + airports[legSegs[0].Origin].Country + (type == "ADT" ? "" : type.Substring(0, 2));
                    fareInfos.Add(new XElement(air + "FareInfo", new XAttribute("Key", fareKey), new XAttribute("FareBasis", basis), new XAttribute("PassengerTypeCode", type),
                        new XAttribute("Origin", legSegs[0].Origin), new XAttribute("Destination", legSegs[^1].Destination), new XAttribute("Amount", Money(currency, legBase)),
                        new XElement(air + "FareRuleKey", new XAttribute("FareInfoRef", fareKey), new XAttribute("ProviderCode", "1P"), Convert.ToBase64String(Encoding.ASCII.GetBytes(basis + "|" + fareKey)))));
                    info.Add(new XElement(air + "FareInfoRef", new XAttribute("Key", fareKey)));
                    info.Add(legSegs.Select(s => new XElement(air + "BookingInfo", new XAttribute("BookingCode", s.BookingCode), new XAttribute("CabinClass", legCabins[g]),
                        new XAttribute("FareInfoRef", fareKey), new XAttribute("SegmentRef", s.Key))));
                }
                info.Add(new XAttribute("TotalPrice", Money(currency, baseAmt + tax)), new XAttribute("BasePrice", Money(currency, baseAmt)), new XAttribute("Taxes", Money(currency, tax)));
                infos.Add(info);
                info.Add(Enumerable.Range(0, pax[type]).Select(i => new XElement(air + "PassengerType", new XAttribute("Code", type))));
                total += (baseAmt + tax) * pax[type]; totalBase += baseAmt * pax[type]; totalTax += tax * pax[type];
            }
            rsp.Add(new XElement(air + "AirPricingSolution", new XAttribute("Key", "APS" + (n + 1)), new XAttribute("TotalPrice", Money(currency, total)),
                new XAttribute("BasePrice", Money(currency, totalBase)), new XAttribute("Taxes", Money(currency, totalTax)),
                Enumerable.Range(0, legs.Count).Select(g => new XElement(air + "Journey", sol.Where(s => s.Group == g).Select(s => new XElement(air + "AirSegmentRef", new XAttribute("Key", s.Key))))),
                infos));
        }
        return new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP", soap.NamespaceName), new XElement(soap + "Body", rsp))).ToString();
    }

    private class Seg
    {
        public string Key, Carrier, Origin, Destination, Equipment, BookingCode;
        public int Group, Number, Minutes, Miles;
        public DateTime Departure, ArrivalUtc;
    }

    private static Seg Flight(int group, string carrier, string from, string to, DateTime localDeparture, string cabin)
    {
        int miles = Miles(from, to);
        int minutes = (int)Math.Round((miles / 500.0 * 60 + 30) / 5) * 5;
        string[] codes = cabin == "Business" ? new[] { "J", "C" } : cabin == "First" ? new[] { "F", "A" } : cabin == "PremiumEconomy" ? new[] { "W", "E" } : new[] { "M", "L" };
        return new Seg
        {
            Group = group, Carrier = carrier, Origin = from, Destination = to, Miles = miles, Minutes = minutes,
            Number = 100 + Hash(carrier + from + to) % 900, Equipment = miles < 1500 ? "320" : miles < 4500 ? "789" : "77W",
            BookingCode = codes[Hash(from + to) % 2], Departure = localDeparture,
            ArrivalUtc = localDeparture.AddMinutes(-airports[from].Offset + minutes),
        };
    }

    private static DateTime LocalAt(DateTime utc, string airport) => utc.AddMinutes(airports[airport].Offset);

    private static string Iso(DateTime time, string airport, bool fromUtc = false)
    {
        int offset = airports[airport].Offset;
        return (fromUtc ? time.AddMinutes(offset) : time).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)
            + (offset < 0 ? "-" : "+") + TimeSpan.FromMinutes(Math.Abs(offset)).ToString("hh\\:mm");
    }

    private static string Code(XElement leg, string end)
    {
        string code = Named(leg, end).SelectMany(e => e.Elements()).Select(e => (string)e.Attribute("Code")).FirstOrDefault();
        return code ?? throw new Exception("Missing " + end);
    }

    /// <summary>
    /// Only the sixteen airports in the table and the city codes LON, NYC, PAR and ROM are known.
    /// Any other code gives an invalid airport or city code fault. A city code searches only its
    /// one main airport, so LON never yields LGW. Travelport resolves airports and cities worldwide
    /// and searches every airport of a city.
    /// </summary>
    private static string Airport(string code)
    {
        if (cities.TryGetValue(code, out string main)) return main;
        if (airports.ContainsKey(code)) return code.ToUpperInvariant();
        throw new Exception("Invalid airport or city code: " + code);
    }

    private static int Miles(string a, string b)
    {
        Place p = airports[a], q = airports[b];
        double r = Math.PI / 180, dLat = (q.Lat - p.Lat) * r, dLon = (q.Lon - p.Lon) * r;
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(p.Lat * r) * Math.Cos(q.Lat * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return (int)(3959 * 2 * Math.Asin(Math.Sqrt(h)));
    }

    private static decimal CabinFactor(string cabin) => cabin == "Business" ? 3.5m : cabin == "First" ? 5.5m : cabin == "PremiumEconomy" ? 1.8m : 1m;

    private static string Money(string currency, decimal amount) => currency + amount.ToString("0.00", CultureInfo.InvariantCulture);

    private static int Hash(string text)
    {
        int h = 17;
        foreach (char c in text) h = unchecked(h * 31 + c);
        return h & 0x7fffffff;
    }
}
