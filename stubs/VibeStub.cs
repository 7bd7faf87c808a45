// Stand-in for the Vibe fare consolidator API (POST {vibeUrl}search/flight, Basic auth, XML
// FlightSearchReq in, FlightSearchRes out, gzip when the caller accepts it), as read by
// Vibe_DecompressResult.postXMLData and Vibe_MasterXmlFunction.getMasterAirDetails. Per request it
// answers a direct and a one-stop itinerary (and the same inbound on a return search) whose
// carriers, flight numbers, times and prices are derived from the airports, dates, cabin and
// passenger counts asked for.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;

public static class VibeStub
{
    private static readonly string[] carriers = { "EK", "BA", "VS", "QR", "EY", "LH", "AF", "KL" };
    private static readonly string[] hubs = { "AMS", "FRA", "CDG", "IST", "DOH", "AUH" };

    public static void Handle(HttpListenerContext context, string body)
    {
        if (!context.Request.Url.AbsolutePath.EndsWith("/search/flight") || context.Request.HttpMethod != "POST")
        {
            Program.Respond(context, 404, "text/plain", "unknown Vibe operation");
            return;
        }
        if (!(context.Request.Headers["Authorization"] ?? "").StartsWith("Basic "))
        {
            Program.Respond(context, 401, "text/xml", "<FlightSearchRes><Error>Basic authorization required</Error></FlightSearchRes>");
            return;
        }
        XElement req = XElement.Parse(body);
        XElement outFlight = req.Element("OutboundFlight"), inFlight = req.Element("InboundFlight");
        string cabin = (string)req.Element("CabinClass") ?? "E";
        int adt = req.Descendants("Passenger").Count(p => (string)p.Attribute("Type") == "adult");
        int chd = req.Descendants("Passenger").Count(p => (string)p.Attribute("Type") == "child");
        int inf = req.Descendants("Passenger").Count(p => (string)p.Attribute("Type") == "infant");

        XElement res = new XElement("FlightSearchRes");
        for (int stops = 0; stops <= 1; stops++)
        {
            string id = "VB" + stops + "-" + (string)outFlight.Element("Departure") + (string)outFlight.Element("Destination") + ((string)outFlight.Element("Date")).Replace("-", "");
            XElement results = new XElement("Results", new XElement("Result", id + "-O"));
            if (inFlight != null) results.Add(new XElement("Result", id + "-I"));
            decimal fare = 0;
            XElement outLegs = new XElement("OutboundLegs", Legs(outFlight, stops, cabin, ref fare));
            XElement inLegs = inFlight == null ? null : new XElement("InboundLegs", Legs(inFlight, stops, cabin, ref fare));
            XElement prices = new XElement("PriceBreakdown", Pax("Adult", fare, 30 + fare / 10));
            if (chd > 0) prices.Add(Pax("Child", Math.Round(fare * 0.75m, 2), 30 + fare / 10));
            if (inf > 0) prices.Add(Pax("Infant", Math.Round(fare * 0.1m, 2), 10));
            outLegs.Add(new XElement("PriceDetails", prices));
            res.Add(new XElement("Flight", new XElement("ID", id + "-" + adt + chd + inf), results, outLegs, inLegs));
        }
        byte[] bytes = Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "utf-8", null), res).ToString());
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/xml; charset=utf-8";
        if ((context.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
        {
            MemoryStream zipped = new MemoryStream();
            using (GZipStream gzip = new GZipStream(zipped, CompressionLevel.Optimal, true)) gzip.Write(bytes, 0, bytes.Length);
            bytes = zipped.ToArray();
            context.Response.AddHeader("Content-Encoding", "gzip");
        }
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    /// <summary>Legs of one direction: direct (stops 0) or through a hub (stops 1); adds their fare to fare.</summary>
    private static IEnumerable<XElement> Legs(XElement flight, int stops, string cabin, ref decimal fare)
    {
        string from = (string)flight.Element("Departure"), to = (string)flight.Element("Destination");
        DateTime date = DateTime.Parse((string)flight.Element("Date"));
        int route = (from + to).Sum(c => c), seed = route + date.DayOfYear;
        string hub = hubs.Where(h => h != from && h != to).ElementAt(seed % (hubs.Length - 2));
        string[] points = stops == 0 ? new[] { from, to } : new[] { from, hub, to };
        DateTime dep = date.AddHours(6 + seed % 12).AddMinutes(seed % 4 * 15 + stops * 45);
        decimal factor = cabin == "F" ? 4.5m : cabin == "B" ? 3m : cabin == "P" ? 1.6m : 1m;
        List<XElement> legs = new List<XElement>();
        for (int i = 0; i < points.Length - 1; i++)
        {
            int minutes = 150 + (points[i] + points[i + 1]).Sum(c => c) * 7 % 300;
            DateTime arr = dep.AddMinutes(minutes);
            string airline = carriers[(route + stops + i * stops) % carriers.Length];
            legs.Add(new XElement("Leg",
                new XElement("AirlineCode", airline), new XElement("AirlineName", airline + " Airways"),
                new XElement("FlightNumber", (100 + (seed * (i + 3) + stops * 37) % 900).ToString()),
                new XElement("DepartureAirportCode", points[i]), new XElement("DepartureAirportName", points[i] + " Airport"),
                new XElement("DestinationAirportCode", points[i + 1]), new XElement("DestinationAirportName", points[i + 1] + " Airport"),
                new XElement("DepartureDate", dep.ToString("yyyy-MM-dd")), new XElement("DepartureTime", dep.ToString("HH:mm")),
                new XElement("ArrivalDate", arr.ToString("yyyy-MM-dd")), new XElement("ArrivalTime", arr.ToString("HH:mm")),
                new XElement("Class", cabin == "F" ? "F" : cabin == "B" ? "J" : cabin == "P" ? "W" : "Y"),
                new XElement("OriginTerminal", (1 + seed % 3).ToString()), new XElement("DestinationTerminal", (1 + (seed + i) % 3).ToString())));
            fare += Math.Round((40 + minutes / 5 + date.Day % 7 * 3) * factor * (stops == 0 ? 1m : 0.8m), 2);
            dep = arr.AddMinutes(90 + seed % 4 * 30);
        }
        return legs;
    }

    private static XElement Pax(string type, decimal basePrice, decimal tax)
    {
        return new XElement("Passenger", new XAttribute("Type", type), new XElement("BasePrice", basePrice.ToString("0.00")), new XElement("Tax", Math.Round(tax, 2).ToString("0.00")));
    }
}
