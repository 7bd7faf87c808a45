// Stand-in for the Mystifly supplier: not served yet.
using System.Net;

public static class MystiflyStub
{
    public static void Handle(HttpListenerContext context, string body)
    {
        Program.Respond(context, 501, "text/plain", "Mystifly is not served yet");
    }
}
