using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using MySqlConnector;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ and the host (src/zenvoTo/bin/zenvoTo.exe under Mono) as a
    /// user would, on the ports of Web.config, and stops them after the tests. MariaDB must be
    /// running with db/schema.sql loaded (.ci/run does it).
    /// </summary>
    public class HostFixture : IDisposable
    {
        public readonly string Root;
        public readonly string WebRoot;
        private readonly XDocument webConfig;
        private readonly Process stubs;
        private readonly Process host;
        /// <summary>
        /// A 120-second timeout gives slow supplier round trips time to finish.
        /// </summary>
        private readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        public HostFixture()
        {
            // Walks up from the test binary folder until a folder holds zenvoTo.csproj. The
            // trailing slash is trimmed first because GetDirectoryName("/r/bin/") returns
            // "/r/bin", which would loop forever, while "/r/bin" gives "/r".
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "zenvoTo.csproj"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            WebRoot = Path.Combine(Root, "src", "zenvoTo");
            webConfig = XDocument.Load(Path.Combine(WebRoot, "Web.config"));
            int stubPort = new Uri(Setting("tpUrl")).Port;
            stubs = Start("dotnet", Path.Combine(Root, "stubs", "bin", "stubs.dll") + " " + stubPort);
            // The host is started without waiting for the stubs; the two waits below cover both
            // processes.
            host = Start("mono", Path.Combine(WebRoot, "bin", "zenvoTo.exe"));
            WaitForPort(stubPort);
            WaitForPort(int.Parse(Setting("hostPort")));
        }

        public string Setting(string key)
        {
            // First() throws when the key is missing, so a misspelt setting fails loudly instead
            // of giving null.
            return webConfig.Descendants("appSettings").Elements("add").First(e => (string)e.Attribute("key") == key).Attribute("value").Value;
        }

        /// <summary>GET on the host; returns the body whatever the status.</summary>
        public string Get(string pathAndQuery)
        {
            // The status code is not checked, so fault pages come back as text. .Result blocks
            // until the body is read.
            HttpResponseMessage response = client.GetAsync("http://127.0.0.1:" + Setting("hostPort") + pathAndQuery).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>GET on one of the four string services; returns the search result string.</summary>
        public string Search(string service, string searchStr)
        {
            // The query string goes into the path after /air/. The reply's first child element
            // holds the result as text, and Value unescapes it, so a fault like <MasterDetails>…
            // comes back as the raw XML string.
            string body = Get("/" + service + "/air/" + searchStr);
            XElement root = XElement.Parse(body);
            return root.Elements().First().Value;
        }

        /// <summary>Runs SQL with named parameters (@p0, @p1, ...) on the fares database.</summary>
        public void Sql(string sql, params object[] values)
        {
            // Uses the first connectionStrings entry and a new connection per call.
            string connectionString = webConfig.Descendants("connectionStrings").Elements("add").First().Attribute("connectionString").Value;
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                // Values bind by position: values[0] becomes @p0, values[1] becomes @p1.
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public static string Day(int daysFromToday)
        {
            // The format (yyyy-MM-dd) matches the depDate and retDate in the queries and the dates
            // the services answer.
            return DateTime.Today.AddDays(daysFromToday).ToString("yyyy-MM-dd");
        }

        private Process Start(string file, string arguments)
        {
            // Output is redirected and read asynchronously with empty handlers below. This keeps
            // the pipes drained, so a chatty child process never blocks on a full buffer.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static void WaitForPort(int port)
        {
            // Retries every 300 ms for up to 90 seconds. A successful connect means something
            // listens, and then it returns.
            DateTime end = DateTime.Now.AddSeconds(90);
            while (DateTime.Now < end)
            {
                try
                {
                    using (TcpClient tcp = new TcpClient()) { tcp.Connect(IPAddress.Loopback, port); return; }
                }
                catch (SocketException)
                {
                    Thread.Sleep(300);
                }
            }
            throw new TimeoutException("nothing listens on port " + port);
        }

        public void Dispose()
        {
            foreach (Process process in new[] { host, stubs })
            {
                try { process.Kill(); process.WaitForExit(5000); } catch { }
            }
        }
    }

    /// <summary>
    /// Ties the collection name "host" to HostFixture, so xUnit makes one fixture for every class
    /// marked [Collection("host")] and disposes it after the last one.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
