// Stand-in for the PC API FlightBookingService (SOAP 1.1, namespace http://tempuri.org/), as the
// generated client zenvoTo.PCApi.FlightBookingServiceSoapClient calls it. It serves SearchFare only:
// the InputSTR is the plain XML of the search (SearchFare: DepartDate/ReturnDate dd/MM/yyyy,
// DepartCode, ArrivalCode, Cabin J/Y/F/P, AdtCount, ChdCount, InfCount, JourneyType O/R) and the
// result is the plain XML of the itineraries (a direct and a one-stop one, each way), computed from it.
// Any other action gets a SOAP fault.
using System.Globalization;
using System.Net;
using System.Xml.Linq;

public static class PcStub
{
    private static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace ns = "http://tempuri.org/";

    public static void Handle(HttpListenerContext context, string body)
    {
        XElement operation = XDocument.Parse(body).Root.Element(soap + "Body").Elements().First();
        if (operation.Name != ns + "SearchFare")
        {
            XElement fault = new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", "Action not served: " + context.Request.Headers["SOAPAction"]));
            Program.Respond(context, 500, "text/xml; charset=utf-8", new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", fault)).ToString());
            return;
        }
        XElement search = XElement.Parse(operation.Element(ns + "InputSTR").Value);
        string from = (string)search.Element("DepartCode"), to = (string)search.Element("ArrivalCode"), cabin = (string)search.Element("Cabin");
        int[] counts = { (int)search.Element("AdtCount"), (int)search.Element("ChdCount"), (int)search.Element("InfCount") };
        XElement itineraries = new XElement("Itineraries");
        for (int stops = 0; stops < 2; stops++)
        {
            XElement itinerary = new XElement("Itinerary", new XElement("FareType", "PublicFaresOnly"));
            // Adult fare from the route, the cabin, the stops and the date; a child pays 75%, an infant 10%.
            DateTime date = DateTime.ParseExact((string)search.Element("DepartDate"), "dd/MM/yyyy", CultureInfo.InvariantCulture);
            decimal adult = (180 + (from + to).Sum(c => c) % 200 + date.Day * 3 - stops * 40) * ("YPJF".IndexOf(cabin) + 1) * ((string)search.Element("JourneyType") == "R" ? 1.8m : 1m);
            decimal total = 0;
            string[] paxTypes = { "ADT", "CHD", "INF" };
            decimal[] shares = { 1m, 0.75m, 0.1m };
            for (int p = 0; p < 3; p++)
            {
                if (counts[p] == 0) continue;
                decimal baseFare = Math.Round(adult * shares[p], 2), tax = p == 2 ? 0m : 62.40m;
                total += (baseFare + tax) * counts[p];
                itinerary.Add(new XElement("Fare", new XElement("PaxType", paxTypes[p]), new XElement("BaseFare", baseFare.ToString("0.00", CultureInfo.InvariantCulture)), new XElement("Tax", tax.ToString("0.00", CultureInfo.InvariantCulture))));
            }
            itinerary.Add(new XElement("TotalFare", total.ToString("0.00", CultureInfo.InvariantCulture)));
            itinerary.Add(Leg("Depart", from, to, date, cabin, stops));
            if ((string)search.Element("JourneyType") == "R")
                itinerary.Add(Leg("Return", to, from, DateTime.ParseExact((string)search.Element("ReturnDate"), "dd/MM/yyyy", CultureInfo.InvariantCulture), cabin, stops));
            itineraries.Add(itinerary);
        }
        XElement response = new XElement(ns + "SearchFareResponse", new XElement(ns + "SearchFareResult", itineraries.ToString(SaveOptions.DisableFormatting)));
        Program.Respond(context, 200, "text/xml; charset=utf-8", new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", response)).ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>One leg: direct, or with one stop at a hub taken from the codes; carrier, numbers and times come from the codes and the date.</summary>
    private static XElement Leg(string name, string from, string to, DateTime date, string cabin, int stops)
    {
        int seed = (from + to).Sum(c => c);
        string carrier = "P" + (char)('A' + seed % 26);
        string[] hubs = { "AMS", "CDG", "FRA", "DUB", "MAD" };
        string[] others = hubs.Where(h => h != from && h != to).ToArray();
        string hub = others[seed % others.Length];
        string[] points = stops == 0 ? new[] { from, to } : new[] { from, hub, to };
        DateTime time = date.AddHours(6 + seed % 12 + stops);
        XElement leg = new XElement(name);
        for (int i = 0; i < points.Length - 1; i++)
        {
            int minutes = 75 + (points[i] + points[i + 1]).Sum(c => c) % 400;
            DateTime arrival = time.AddMinutes(minutes);
            leg.Add(new XElement("Segment", new XElement("Carrier", carrier), new XElement("FlightNumber", 100 + (seed + date.Day * 7 + i * 31 + stops * 500) % 900),
                new XElement("Origin", points[i]), new XElement("Destination", points[i + 1]),
                new XElement("DepartureDate", time.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)), new XElement("DepartureTime", time.ToString("HH:mm", CultureInfo.InvariantCulture)),
                new XElement("ArrivalDate", arrival.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)), new XElement("ArrivalTime", arrival.ToString("HH:mm", CultureInfo.InvariantCulture)),
                new XElement("FlightTime", minutes), new XElement("Equipment", stops == 0 ? "777" : "320"), new XElement("BookingCode", cabin == "P" ? "W" : cabin)));
            time = arrival.AddMinutes(95);
        }
        return leg;
    }
}
