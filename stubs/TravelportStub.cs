// Stand-in for the Travelport supplier: not served yet.
using System.Net;

public static class TravelportStub
{
    public static void Handle(HttpListenerContext context, string body)
    {
        Program.Respond(context, 501, "text/plain", "Travelport is not served yet");
    }
}
