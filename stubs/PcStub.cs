// Stand-in for the Pc supplier: not served yet.
using System.Net;

public static class PcStub
{
    public static void Handle(HttpListenerContext context, string body)
    {
        Program.Respond(context, 501, "text/plain", "Pc is not served yet");
    }
}
