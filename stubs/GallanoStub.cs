// Stand-in for the Gallano flight search (POST .../gallano/BSFlight/flightsearch, called by
// GallanoAPI with Basic authorization). It reads the JSON search (journey OW/RT, origin,
// destination, inventory, outboundDate, inboundDate, cabin, paxADT/paxCHD/paxINF) and answers
// {"status":"OK","flights":[...]}: a direct and a one-stop itinerary whose carriers (the inventory
// list when given), flight numbers, times and per-person fares derive from the codes, dates and cabin.
using System.Net;
using System.Text.Json.Nodes;

public static class GallanoStub
{
    private static readonly string[] carriers = { "AI", "BA", "VS", "EK", "QR", "LH", "KL", "TK" };
    private static readonly string[] hubs = { "FRA", "DOH", "IST", "AMS", "DXB", "MUC" };

    public static void Handle(HttpListenerContext context, string body)
    {
        if (!context.Request.Url.AbsolutePath.EndsWith("/BSFlight/flightsearch"))
        {
            Program.Respond(context, 404, "application/json", "{\"status\":\"ERROR\",\"message\":\"unknown action\"}");
            return;
        }
        if (!(context.Request.Headers["Authorization"] ?? "").StartsWith("Basic "))
        {
            Program.Respond(context, 401, "application/json", "{\"status\":\"ERROR\",\"message\":\"no credentials\"}");
            return;
        }
        JsonNode q = JsonNode.Parse(body);
        string from = (string)q["origin"], to = (string)q["destination"], cabin = (string)q["cabin"];
        string[] inventory = ((string)q["inventory"])?.Split(',');
        decimal factor = cabin == "Business" ? 3.5m : cabin == "First" ? 6m : cabin == "PremiumEconomy" ? 1.7m : 1m;
        string bookingClass = cabin == "Business" ? "J" : cabin == "First" ? "F" : cabin == "PremiumEconomy" ? "W" : "Y";
        DateTime outDate = DateTime.Parse((string)q["outboundDate"]);
        JsonArray flights = new JsonArray();
        for (int stops = 0; stops < 2; stops++)
        {
            string carrier = inventory != null ? inventory[stops % inventory.Length] : carriers[(Hash(from + to) + stops * 3) % carriers.Length];
            string partner = carriers[(Array.IndexOf(carriers, carrier) + 1 + Hash(to) % (carriers.Length - 1)) % carriers.Length];
            decimal baseFare = Math.Round((150 + Hash(carrier + from + to) % 300 + outDate.DayOfYear % 40) * factor * (stops == 0 ? 1.2m : 1m), 2);
            decimal tax = Math.Round(baseFare * 0.12m + 40, 2);
            JsonObject fares = new JsonObject { ["adult"] = Fare("ADT", baseFare, tax) };
            if ((string)q["paxCHD"] != "0") fares["child"] = Fare("CNN", Math.Round(baseFare * 0.75m, 2), tax);
            if ((string)q["paxINF"] != "0") fares["infant"] = Fare("INF", Math.Round(baseFare * 0.1m, 2), Math.Round(tax * 0.2m, 2));
            JsonObject flight = new JsonObject
            {
                ["id"] = "BR" + Hash(from + to + outDate.ToString("yyyyMMdd") + (string)q["inboundDate"] + cabin + stops),
                ["validatingCarrier"] = carrier,
                ["currency"] = "GBP",
                ["fares"] = fares,
                ["outbound"] = Leg(from, to, outDate, carrier, partner, stops, bookingClass),
            };
            if ((string)q["journey"] == "RT") flight["inbound"] = Leg(to, from, DateTime.Parse((string)q["inboundDate"]), carrier, partner, stops, bookingClass);
            flights.Add(flight);
        }
        Program.Respond(context, 200, "application/json", new JsonObject { ["status"] = "OK", ["flights"] = flights }.ToJsonString());
    }

    private static JsonObject Fare(string paxType, decimal baseFare, decimal tax)
    {
        return new JsonObject { ["paxType"] = paxType, ["baseFare"] = baseFare, ["tax"] = tax };
    }

    /// <summary>One direction: direct, or via a hub with the second segment operated by a partner.</summary>
    private static JsonObject Leg(string from, string to, DateTime day, string carrier, string partner, int stops, string bookingClass)
    {
        DateTime dep = day.Date.AddHours(6 + Hash(carrier + from + to) % 14).AddMinutes(5 * (Hash(to + from) % 12));
        string route = string.CompareOrdinal(from, to) < 0 ? from + to : to + from;
        int minutes = 180 + Hash(route) % 420;
        JsonArray segments = new JsonArray();
        if (stops == 0)
        {
            segments.Add(Segment(carrier, carrier, from, to, dep, minutes, bookingClass));
        }
        else
        {
            string hub = hubs.Where(h => h != from && h != to).ElementAt(Hash(route) % (hubs.Length - 2));
            int first = minutes / 2;
            segments.Add(Segment(carrier, carrier, from, hub, dep, first, bookingClass));
            segments.Add(Segment(carrier, partner, hub, to, dep.AddMinutes(first + 95 + Hash(hub) % 120), minutes - first + 45, bookingClass));
        }
        return new JsonObject { ["segments"] = segments };
    }

    private static JsonObject Segment(string marketing, string operating, string from, string to, DateTime dep, int minutes, string bookingClass)
    {
        return new JsonObject
        {
            ["marketingCarrier"] = marketing,
            ["operatingCarrier"] = operating,
            ["flightNumber"] = (100 + Hash(marketing + from + to) % 900).ToString(),
            ["origin"] = from,
            ["destination"] = to,
            ["originTerminal"] = (1 + Hash(from) % 5).ToString(),
            ["destinationTerminal"] = (1 + Hash(to) % 5).ToString(),
            ["departure"] = dep.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["arrival"] = dep.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:ss"),
            ["equipment"] = minutes > 360 ? "789" : "320",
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
