// Stand-in for the Sunshine supplier: not served yet.
using System.Net;

public static class SunshineStub
{
    public static void Handle(HttpListenerContext context, string body)
    {
        Program.Respond(context, 501, "text/plain", "Sunshine is not served yet");
    }
}
