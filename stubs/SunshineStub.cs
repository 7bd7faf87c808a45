// Stand-in for the Sunshine supplier (SunShinesunAPI.SearchLowFareSearch, read by SG_Result):
// GET .../Search/SearchOffers.dll?depart=&arrive=&depdate= (one-way) or &Startdate=&EndDate=&duration=
// (return), dates dd/MM/yyyy, answered with <Results><status>OK</status><Offers><Offer .../></Offers></Results>.
// Each search gets a direct offer and a longer, cheaper one-stop offer of another carrier (an offer holds
// one flight number a way, so the stop shows only in its times); carriers, flight numbers, times and
// prices derive from the codes and dates (the request carries no cabin or passenger counts).
using System.Globalization;
using System.Net;
using System.Security;

public static class SunshineStub
{
    // ICAO, IATA, name; every ICAO code here is listed in src/zenvoTo/function/Sunshine/Airlines.xml.
    private static readonly string[][] carriers =
    {
        new[] { "UAE", "EK", "Emirates" }, new[] { "BAW", "BA", "British Airways" }, new[] { "QTR", "QR", "Qatar Airways" },
        new[] { "ETD", "EY", "Etihad Airways" }, new[] { "THY", "TK", "Turkish Airlines" }, new[] { "KLM", "KL", "KLM Royal Dutch Airlines" },
    };

    private static readonly Dictionary<string, string> airports = new Dictionary<string, string>
    {
        ["MAN"] = "Manchester", ["DXB"] = "Dubai", ["LHR"] = "London Heathrow", ["LGW"] = "London Gatwick",
        ["JFK"] = "New York JFK", ["AGP"] = "Malaga", ["DEL"] = "Delhi", ["BOM"] = "Mumbai",
    };

    public static void Handle(HttpListenerContext context, string body)
    {
        var q = context.Request.QueryString;
        string dep = (q["depart"] ?? "").ToUpperInvariant(), arr = (q["arrive"] ?? "").ToUpperInvariant();
        bool isReturn = q["EndDate"] != null;
        if (!context.Request.Url.AbsolutePath.EndsWith("/SearchOffers.dll") || dep.Length != 3 || arr.Length != 3
            || !TryDate(isReturn ? q["Startdate"] : q["depdate"], out DateTime outDay)
            || !TryDate(isReturn ? q["EndDate"] : q["depdate"], out DateTime inDay))
        {
            Program.Respond(context, 200, "text/xml", "<Results><status>FAIL</status><errorCode>1</errorCode><errorText>bad search</errorText></Results>");
            return;
        }
        int h = (dep + arr).Sum(c => c * 7) + outDay.DayOfYear;
        int block = 150 + h % 360;
        string offers = Offer(h, dep, arr, outDay, inDay, isReturn, 0, block, 1m)
            + Offer(h, dep, arr, outDay, inDay, isReturn, 1 + h % (carriers.Length - 1), block + 110 + h % 140, 0.8m);
        Program.Respond(context, 200, "text/xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><Results><status>OK</status><Offers>" + offers + "</Offers></Results>");
    }

    private static string Offer(int h, string dep, string arr, DateTime outDay, DateTime inDay, bool isReturn, int shift, int minutes, decimal factor)
    {
        string[] c = carriers[(h + shift) % carriers.Length];
        int number = 10 + (h * 3 + shift * 211) % 900;
        DateTime outDep = outDay.AddMinutes(360 + (h * 7 + shift * 190) % 720 / 5 * 5);
        DateTime inDep = inDay.AddMinutes(480 + (h * 11 + shift * 170) % 660 / 5 * 5);
        decimal net = Math.Round((90m + h % 260 + minutes / 10m) * factor * (isReturn ? 1.8m : 1m), 2);
        return "<Offer Refnum=\"" + c[1] + number + dep + arr + outDay.ToString("yyyyMMdd") + "\""
            + " outfltnum=\"" + c[0] + number + "\" infltnum=\"" + (isReturn ? c[0] + (number + 1) : "") + "\""
            + " depapt=\"" + dep + "\" depname=\"" + Name(dep) + "\" arrapt=\"" + arr + "\" arrname=\"" + Name(arr) + "\""
            + " outdep=\"" + Stamp(outDep) + "\" outarr=\"" + Stamp(outDep.AddMinutes(minutes)) + "\""
            + " indep=\"" + (isReturn ? Stamp(inDep) : "") + "\" inarr=\"" + (isReturn ? Stamp(inDep.AddMinutes(minutes + 15)) : "") + "\""
            + " fltsuppcode=\"" + c[1] + "\" outairlinename=\"" + c[2] + "\" Inairlinename=\"" + (isReturn ? c[2] : "") + "\""
            + " fltnetpricepp=\"" + net.ToString("0.00", CultureInfo.InvariantCulture) + "\""
            + " fltSellpricepp=\"" + (net * 1.12m).ToString("0.00", CultureInfo.InvariantCulture) + "\"/>";
    }

    private static bool TryDate(string text, out DateTime day)
    {
        return DateTime.TryParseExact(text, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
    }

    private static string Stamp(DateTime time)
    {
        return time.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    private static string Name(string code)
    {
        return SecurityElement.Escape(airports.TryGetValue(code, out string name) ? name : code);
    }
}
