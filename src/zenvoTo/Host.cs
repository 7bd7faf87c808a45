/*
 * Runs the search services in a console process. Main creates an ASP.NET application domain over
 * the web root. ServiceHostRunner lives inside that domain and is reached through a remoting
 * proxy; it opens a WebServiceHost for each listed service type found in its own assembly. Every
 * endpoint gets CallFormatBehavior, which picks XML or JSON per call, and every host gets
 * SessionContextBehavior, which sets HttpContext.Current around each operation. Main then blocks
 * for good, so the hosts serve until the process is stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;

namespace zenvoTo
{
    /// <summary>
    /// Start of the back end: creates the ASP.NET application over the web root (this assembly's
    /// bin/..), so Web.config is the configuration and "~/" maps to the web root, and opens there one
    /// WebServiceHost per search service on 127.0.0.1 at the port of the "hostPort" setting.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The executable is expected in the web root's bin folder, so its parent is the web
            // root. CreateApplicationHost also loads ServiceHostRunner's assembly from that bin
            // folder.
            string webRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            Directory.SetCurrentDirectory(webRoot);
            // The returned object is a proxy into the new application domain. Open therefore runs
            // there, where Web.config settings and HttpRuntime paths apply.
            ServiceHostRunner runner = (ServiceHostRunner)ApplicationHost.CreateApplicationHost(typeof(ServiceHostRunner), "/", webRoot);
            foreach (string address in runner.Open())
            {
                Console.WriteLine("listening on " + address);
            }
            // This event is never set, so the main thread waits forever and keeps the process and
            // its open hosts alive.
            new ManualResetEvent(false).WaitOne();
        }
    }

    /// <summary>
    /// Runs inside the ASP.NET application domain and keeps the service hosts open.
    /// </summary>
    public class ServiceHostRunner : MarshalByRefObject
    {
        private static readonly string[,] services =
        {
            { "zenvoTo.dCheck", "dCheck.asmx" },
            { "zenvoTo.fares", "fares.svc" },
            { "zenvoTo.jetCost", "jetCost.svc" },
            { "zenvoTo.meta", "meta.svc" },
            { "zenvoTo.jetRadar", "jetRadar.svc" },
            { "zenvoTo.MultiCity", "MultiCity.svc" },
        };

        private readonly List<WebServiceHost> hosts = new List<WebServiceHost>();

        /// <summary>
        /// A null lease makes the remoting object live as long as its domain. Without it, the
        /// default lease could expire, and the runner and its host list would be disconnected.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string[] Open()
        {
            string port = ConfigurationManager.AppSettings["hostPort"] ?? "8080";
            List<string> addresses = new List<string>();
            for (int i = 0; i < services.GetLength(0); i++)
            {
                Type serviceType = typeof(ServiceHostRunner).Assembly.GetType(services[i, 0]);
                // A listed type that is not in this assembly is skipped without notice, so its
                // address is neither opened nor returned.
                if (serviceType == null) continue;
                string address = "http://127.0.0.1:" + port + "/" + services[i, 1];
                WebServiceHost host = new WebServiceHost(serviceType, new Uri(address));
                // The contract is the first interface, in GetInterfaces order, that carries
                // ServiceContractAttribute itself.
                Type contract = Array.Find(serviceType.GetInterfaces(), t => t.IsDefined(typeof(ServiceContractAttribute), false));
                host.AddServiceEndpoint(contract, new WebHttpBinding(), "").Behaviors.Add(new CallFormatBehavior());
                host.Description.Behaviors.Add(new SessionContextBehavior());
                // a new service object for every call, as IIS gives a service without session
                host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.PerCall;
                host.Open();
                hosts.Add(host);
                addresses.Add(address);
            }
            return addresses.ToArray();
        }
    }

    /// <summary>
    /// Gives every service call an HttpContext of this application with a new session, as the
    /// ASP.NET compatibility mode of the services' hosting expects.
    /// </summary>
    public class SessionContextBehavior : IServiceBehavior, ICallContextInitializer
    {
        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher channelDispatcher in host.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                {
                    foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                    {
                        operation.CallContextInitializers.Add(this);
                    }
                }
            }
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
        }

        public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            HttpContext previous = HttpContext.Current;
            // The worker request has an empty page and query and writes to a StringWriter that
            // nobody reads. Only the context and its session matter to the service code.
            HttpContext context = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()));
            // Each call gets an empty session marked as new. Its id is the first 24 of the 32 hex
            // digits of a new GUID, its timeout is 20 minutes, it is kept in-process and it is
            // writable. Nothing stored in it is seen by a later call.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N").Substring(0, 24),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            // The earlier context becomes the correlation state that WCF passes to AfterInvoke,
            // which puts it back once the operation has run.
            return previous;
        }

        public void AfterInvoke(object correlationState)
        {
            HttpContext.Current = (HttpContext)correlationState;
        }
    }

    /// <summary>
    /// WebHttpBehavior whose reply takes the format a service chose for its call in the operation
    /// property "WebResponseFormatProperty" (where .NET's OutgoingWebResponseContext.Format keeps
    /// it; Mono's OutgoingWebResponseContext has no Format).
    /// </summary>
    public class CallFormatBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            // Two reply formatters are built for each operation: the base one uses this behavior's
            // default format, which is XML unless it is changed, and the other uses JSON.
            // CallFormatFormatter picks between them at reply time.
            return new CallFormatFormatter(base.GetReplyDispatchFormatter(operation, endpoint), new JsonBehavior().Reply(operation, endpoint));
        }

        private class JsonBehavior : WebHttpBehavior
        {
            public JsonBehavior() { DefaultOutgoingResponseFormat = WebMessageFormat.Json; }
            /// <summary>
            /// This nested behavior exists only to reach the protected GetReplyDispatchFormatter
            /// with JSON set as the default.
            /// </summary>
            public IDispatchMessageFormatter Reply(OperationDescription operation, ServiceEndpoint endpoint) { return GetReplyDispatchFormatter(operation, endpoint); }
        }

        private class CallFormatFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter xml, json;
            public CallFormatFormatter(IDispatchMessageFormatter xml, IDispatchMessageFormatter json) { this.xml = xml; this.json = json; }
            /// <summary>
            /// Requests are always read by the formatter from the outer behavior. The per-call
            /// choice affects only the reply.
            /// </summary>
            public void DeserializeRequest(Message message, object[] parameters) { xml.DeserializeRequest(message, parameters); }
            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                object format;
                // If the property is missing, format stays null and the Equals test fails, so the
                // reply is XML. Only the exact value WebMessageFormat.Json selects the JSON
                // formatter.
                OperationContext.Current.OutgoingMessageProperties.TryGetValue("WebResponseFormatProperty", out format);
                return (Equals(format, WebMessageFormat.Json) ? json : xml).SerializeReply(messageVersion, parameters, result);
            }
        }
    }
}
