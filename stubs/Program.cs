// Stand-in for the airline suppliers (Travelport, PC API, Sabre, Vibe, Mystifly, Gallano,
// Cabinet, Sunshine): one program on 127.0.0.1 (port from the first argument, default 8091) that
// serves each supplier's protocol under its own first path segment. Every answer is computed from
// the request; nothing is read from canned files.
using System.Net;
using System.Text;

public delegate void SupplierHandler(HttpListenerContext context, string body);

public static class Program
{
    private static readonly Dictionary<string, SupplierHandler> suppliers = new Dictionary<string, SupplierHandler>(StringComparer.OrdinalIgnoreCase)
    {
        ["tp"] = TravelportStub.Handle,
        ["pc"] = PcStub.Handle,
        ["sabre"] = SabreStub.Handle,
        ["vibe"] = VibeStub.Handle,
        ["mystifly"] = MystiflyStub.Handle,
        ["gallano"] = GallanoStub.Handle,
        ["cabinet"] = CabinetStub.Handle,
        ["sunshine"] = SunshineStub.Handle,
    };

    public static void Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : "8091";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("stubs listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            Task.Run(() => Serve(context));
        }
    }

    private static void Serve(HttpListenerContext context)
    {
        try
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string first = context.Request.Url.AbsolutePath.Trim('/').Split('/')[0];
            if (suppliers.TryGetValue(first, out SupplierHandler handler))
            {
                handler(context, body);
            }
            else
            {
                Respond(context, 404, "text/plain", "no supplier at " + context.Request.Url.AbsolutePath);
            }
        }
        catch (Exception ex)
        {
            try { Respond(context, 500, "text/plain", ex.ToString()); } catch { }
        }
    }

    /// <summary>Writes a whole answer and closes the response.</summary>
    public static void Respond(HttpListenerContext context, int status, string contentType, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
