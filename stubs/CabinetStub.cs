// Stand-in for the Cabinet flight search (POST .../cabinet/search, called by CabinetAPI with login
// and password headers). It reads the JSON search (segmentList with departure/destination iata and
// departureDate day/month/year, requestPassengerTypeList, searchOptions cabinClassList and
// maxNumberOfStops) and answers {"success":true,"fareList":[...]} with the apihubFlowId header:
// a direct and (when stops are allowed) a one-stop fare, each with one itinerary per requested
// segment, whose carrier, flight numbers, times and per-passenger amounts derive from the request.
using System.Net;
using System.Text.Json.Nodes;

public static class CabinetStub
{
    private static readonly string[] carriers = { "EK", "BA", "EY", "QR", "LH", "TK", "AF", "KL" };
    private static readonly string[] hubs = { "MUC", "IST", "CDG", "AMS", "DOH", "FRA" };

    public static void Handle(HttpListenerContext context, string body)
    {
        if (!context.Request.Url.AbsolutePath.EndsWith("/search"))
        {
            Program.Respond(context, 404, "application/json", "{\"success\":false,\"message\":\"unknown action\"}");
            return;
        }
        if (string.IsNullOrEmpty(context.Request.Headers["login"]) || string.IsNullOrEmpty(context.Request.Headers["password"]))
        {
            Program.Respond(context, 401, "application/json", "{\"success\":false,\"message\":\"no credentials\"}");
            return;
        }
        JsonNode q = JsonNode.Parse(body);
        JsonArray requested = q["segmentList"].AsArray();
        string from = (string)requested[0]["departure"]["iata"], to = (string)requested[0]["destination"]["iata"];
        string cabin = (string)q["searchOptions"]["cabinClassList"][0];
        decimal factor = cabin == "BUSINESS" ? 3.2m : cabin == "FIRST" ? 5.5m : cabin == "PREMIUM_ECONOMY" ? 1.6m : 1m;
        string bookingClass = cabin == "BUSINESS" ? "C" : cabin == "FIRST" ? "F" : cabin == "PREMIUM_ECONOMY" ? "W" : "Y";
        JsonArray fareList = new JsonArray();
        for (int stops = 0; stops <= Math.Min(1, (int)q["searchOptions"]["maxNumberOfStops"]); stops++)
        {
            string carrier = carriers[(Hash(from + to) + stops * 5) % carriers.Length];
            string fareId = "CB" + Hash(body + stops);
            JsonArray legs = new JsonArray();
            for (int i = 0; i < requested.Count; i++)
            {
                JsonNode d = requested[i]["departureDate"];
                DateTime day = new DateTime((int)d["year"], (int)d["month"], (int)d["day"]);
                legs.Add(Leg(fareId + "-" + i, (string)requested[i]["departure"]["iata"], (string)requested[i]["destination"]["iata"], day, carrier, stops, bookingClass));
            }
            decimal baseAmount = Math.Round((170 + Hash(carrier + from + to) % 280 + requested.Count * 60) * factor * (stops == 0 ? 1.25m : 1m), 2);
            decimal taxAmount = Math.Round(baseAmount * 0.1m + 55 * requested.Count, 2);
            JsonArray paxFares = new JsonArray();
            foreach (JsonNode pax in q["requestPassengerTypeList"].AsArray())
            {
                string code = (string)pax["passengerTypeCode"];
                decimal share = code == "CHD" ? 0.75m : code == "INF" ? 0.1m : 1m;
                paxFares.Add(new JsonObject { ["passengerTypeCode"] = code, ["count"] = (int)pax["count"], ["baseAmount"] = Math.Round(baseAmount * share, 2), ["taxAmount"] = Math.Round(taxAmount * (code == "INF" ? 0.2m : 1m), 2) });
            }
            fareList.Add(new JsonObject { ["fareId"] = fareId, ["validatingCarrier"] = carrier, ["currency"] = "GBP", ["passengerTypeFareList"] = paxFares, ["legList"] = legs });
        }
        context.Response.Headers["apihubFlowId"] = "flow-" + Hash(body);
        Program.Respond(context, 200, "application/json", new JsonObject { ["success"] = true, ["fareList"] = fareList }.ToJsonString());
    }

    /// <summary>One itinerary: direct, or via a hub on the same carrier.</summary>
    private static JsonObject Leg(string itineraryId, string from, string to, DateTime day, string carrier, int stops, string bookingClass)
    {
        DateTime dep = day.AddHours(7 + Hash(carrier + from + to + stops) % 13).AddMinutes(5 * (Hash(from + to) % 12));
        string route = string.CompareOrdinal(from, to) < 0 ? from + to : to + from;
        int minutes = 150 + Hash(route) % 450;
        JsonArray segments = new JsonArray();
        if (stops == 0)
        {
            segments.Add(Segment(carrier, from, to, dep, minutes, bookingClass));
        }
        else
        {
            string hub = hubs.Where(h => h != from && h != to).ElementAt(Hash(route) % (hubs.Length - 2));
            int first = minutes / 3;
            segments.Add(Segment(carrier, from, hub, dep, first, bookingClass));
            segments.Add(Segment(carrier, hub, to, dep.AddMinutes(first + 70 + Hash(hub + to) % 200), minutes - first + 60, bookingClass));
        }
        return new JsonObject { ["itineraryId"] = itineraryId, ["flightSegmentList"] = segments };
    }

    private static JsonObject Segment(string carrier, string from, string to, DateTime dep, int minutes, string bookingClass)
    {
        return new JsonObject
        {
            ["marketingCarrier"] = carrier,
            ["operatingCarrier"] = carrier,
            ["flightNumber"] = (10 + Hash(carrier + from + to) % 990).ToString(),
            ["departure"] = new JsonObject { ["iata"] = from, ["terminal"] = ((char)('A' + Hash(from) % 4)).ToString() },
            ["arrival"] = new JsonObject { ["iata"] = to, ["terminal"] = ((char)('A' + Hash(to) % 4)).ToString() },
            ["departureDateTime"] = dep.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["arrivalDateTime"] = dep.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:ss"),
            ["equipment"] = minutes > 300 ? "77W" : "321",
            ["bookingClass"] = bookingClass,
        };
    }

    private static int Hash(string text)
    {
        int hash = 17;
        foreach (char c in text) hash = (hash * 31 + c) % 100003;
        return hash;
    }
}
