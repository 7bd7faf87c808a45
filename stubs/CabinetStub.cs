// Stand-in for the Cabinet supplier: not served yet.
using System.Net;

public static class CabinetStub
{
    public static void Handle(HttpListenerContext context, string body)
    {
        Program.Respond(context, 501, "text/plain", "Cabinet is not served yet");
    }
}
