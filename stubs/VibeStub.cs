// Stand-in for the Vibe supplier: not served yet.
using System.Net;

public static class VibeStub
{
    public static void Handle(HttpListenerContext context, string body)
    {
        Program.Respond(context, 501, "text/plain", "Vibe is not served yet");
    }
}
