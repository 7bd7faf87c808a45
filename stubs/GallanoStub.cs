// Stand-in for the Gallano supplier: not served yet.
using System.Net;

public static class GallanoStub
{
    public static void Handle(HttpListenerContext context, string body)
    {
        Program.Respond(context, 501, "text/plain", "Gallano is not served yet");
    }
}
