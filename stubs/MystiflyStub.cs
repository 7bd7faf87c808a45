// Stand-in for the Mystifly REST API ({mystiflyUrl}CreateSession and {mystiflyUrl}v2/Search/Flight,
// JSON in and out, Bearer session token on the search), as read by MystiflyAPICall and
// Mystifly_MasterXmlFunction. The search answers a direct and a one-stop itinerary per request
// (with inbound segments on a return search) whose carriers, flight numbers, times and prices are
// derived from the airports, dates, cabin and passenger counts asked for.
using System.Net;
using System.Text.Json.Nodes;

public static class MystiflyStub
{
    private static readonly string[] carriers = { "AI", "BA", "VS", "EK", "QR", "LH", "TK", "EY" };
    private static readonly string[] hubs = { "DXB", "DOH", "IST", "FRA", "AUH", "MCT" };

    public static void Handle(HttpListenerContext context, string body)
    {
        string path = context.Request.Url.AbsolutePath;
        JsonNode req = JsonNode.Parse(body);
        if (path.EndsWith("/CreateSession"))
        {
            bool known = !string.IsNullOrEmpty((string)req?["UserName"]) && !string.IsNullOrEmpty((string)req?["Password"]);
            JsonObject session = known ? new JsonObject { ["SessionId"] = "MYS-" + ((string)req["AccountNumber"] + (string)req["UserName"]).Sum(c => c) + "-" + DateTime.UtcNow.Ticks % 100000 } : null;
            Program.Respond(context, 200, "application/json", new JsonObject { ["Success"] = known, ["Data"] = session }.ToJsonString());
            return;
        }
        if (!path.EndsWith("/v2/Search/Flight"))
        {
            Program.Respond(context, 404, "text/plain", "unknown Mystifly operation");
            return;
        }
        if (!(context.Request.Headers["Authorization"] ?? "").StartsWith("Bearer MYS-"))
        {
            Program.Respond(context, 401, "application/json", "{\"Success\":false,\"Message\":\"invalid session\"}");
            return;
        }
        string cabin = (string)req["TravelPreferences"]["CabinPreference"] ?? "Y";
        int Count(string code) => req["PassengerTypeQuantities"].AsArray().Where(p => ((string)p["Code"]).ToUpper() == code).Sum(p => (int)p["Quantity"]);
        JsonArray itineraries = new JsonArray(), segments = new JsonArray(), fares = new JsonArray();
        for (int stops = 0; stops <= 1; stops++)
        {
            JsonArray refs = new JsonArray();
            decimal fare = 0;
            JsonArray odis = req["OriginDestinationInformations"].AsArray();
            for (int leg = 0; leg < odis.Count; leg++)
            {
                foreach (JsonObject segment in Segments(odis[leg], stops, cabin, ref fare))
                {
                    segment["SegmentRef"] = "S" + segments.Count;
                    refs.Add(new JsonObject { ["SegmentRef"] = "S" + segments.Count, ["LegIndicator"] = leg.ToString() });
                    segments.Add(segment);
                }
            }
            itineraries.Add(new JsonObject { ["FareRef"] = fares.Count.ToString(), ["OriginDestinations"] = refs });
            JsonArray pax = new JsonArray(Pax("ADT", fare, 35 + fare / 8));
            if (Count("CHD") > 0) pax.Add(Pax("CHD", Math.Round(fare * 0.75m, 2), 35 + fare / 8));
            if (Count("INF") > 0) pax.Add(Pax("INF", Math.Round(fare * 0.1m, 2), 12));
            fares.Add(new JsonObject { ["PassengerFare"] = pax });
        }
        JsonObject data = new JsonObject { ["PricedItineraries"] = itineraries, ["FlightSegmentList"] = segments, ["FlightFaresList"] = fares };
        Program.Respond(context, 200, "application/json", new JsonObject { ["Success"] = true, ["Data"] = data }.ToJsonString());
    }

    /// <summary>Segments of one direction: direct (stops 0) or through a hub (stops 1); adds their fare to fare.</summary>
    private static List<JsonObject> Segments(JsonNode odi, int stops, string cabin, ref decimal fare)
    {
        string from = (string)odi["OriginLocationCode"], to = (string)odi["DestinationLocationCode"];
        DateTime date = DateTime.Parse((string)odi["DepartureDateTime"]);
        int route = (from + to).Sum(c => c), seed = route + date.DayOfYear;
        string hub = hubs.Where(h => h != from && h != to).ElementAt(seed % (hubs.Length - 2));
        string[] points = stops == 0 ? new[] { from, to } : new[] { from, hub, to };
        DateTime dep = date.AddHours(7 + seed % 13).AddMinutes(seed % 4 * 10 + stops * 35);
        decimal factor = cabin == "F" ? 4.5m : cabin == "B" ? 3m : cabin == "P" ? 1.6m : 1m;
        List<JsonObject> list = new List<JsonObject>();
        for (int i = 0; i < points.Length - 1; i++)
        {
            int minutes = 160 + (points[i] + points[i + 1]).Sum(c => c) * 11 % 320;
            DateTime arr = dep.AddMinutes(minutes);
            list.Add(new JsonObject
            {
                ["MarketingCarriercode"] = carriers[(route + stops + i * stops) % carriers.Length],
                ["MarketingFlightNumber"] = (100 + (seed * (i + 5) + stops * 41) % 900).ToString(),
                ["DepartureAirportLocationCode"] = points[i],
                ["ArrivalAirportLocationCode"] = points[i + 1],
                ["DepartureDateTime"] = dep.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["ArrivalDateTime"] = arr.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["JourneyDuration"] = minutes,
                ["Equipment"] = stops == 0 ? "77W" : "320",
                ["OriginTerminal"] = (1 + seed % 3).ToString(),
                ["DestinationTerminal"] = (1 + (seed + i) % 3).ToString(),
            });
            fare += Math.Round((45 + minutes / 5 + date.Day % 7 * 4) * factor * (stops == 0 ? 1m : 0.8m), 2);
            dep = arr.AddMinutes(80 + seed % 4 * 25);
        }
        return list;
    }

    private static JsonObject Pax(string type, decimal baseFare, decimal tax)
    {
        return new JsonObject { ["PaxType"] = type, ["BaseFare"] = baseFare, ["TotalFare"] = Math.Round(baseFare + tax, 2) };
    }
}
