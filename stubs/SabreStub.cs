// Stand-in for the Sabre supplier: not served yet.
using System.Net;

public static class SabreStub
{
    public static void Handle(HttpListenerContext context, string body)
    {
        Program.Respond(context, 501, "text/plain", "Sabre is not served yet");
    }
}
