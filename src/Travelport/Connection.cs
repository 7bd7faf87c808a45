/*
 * Uri, UserName and Password must be set before SendRequest is called, and the instance keeps no
 * other state between calls. SendRequest builds the envelope as text, posts it, reads the reply
 * even when the status is an error, and unwraps the first element inside the reply's Body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Travelport.UniversalApi.Connection.CSharp
{
    /// <summary>
    /// Sends a uAPI request document to Uri: wraps it in a SOAP 1.1 envelope, posts it with basic
    /// authentication and returns the response document. A SOAP fault comes back as the fault
    /// document (it holds faultcode and faultstring); a transport failure gives null. It never throws.
    /// </summary>
    public class Connection
    {
        public Uri Uri { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public XmlDocument SendRequest(XmlDocument request)
        {
            try
            {
                // Only the root element's markup is embedded, so an XML declaration or anything
                // else outside the root is dropped; a null request or one with no root fails here
                // and ends in the catch.
                string envelope = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
                    + request.DocumentElement.OuterXml + "</soapenv:Body></soapenv:Envelope>";
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(Uri);
                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml; charset=utf-8";
                webRequest.Headers.Add("SOAPAction", "\"\"");
                webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // The credentials are Base64 of the UTF-8 bytes of "name:password", and a null
                // part counts as empty; for example, name "u" with a null password gives "u:",
                // which is sent as "Basic dTo=".
                webRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((UserName ?? "") + ":" + (Password ?? ""))));
                byte[] body = Encoding.UTF8.GetBytes(envelope);
                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                HttpWebResponse webResponse;
                try
                {
                    webResponse = (HttpWebResponse)webRequest.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // Servers usually send SOAP faults with status 500, which makes GetResponse
                    // throw; taking the response from the exception lets the fault body be parsed
                    // like a normal reply.
                    webResponse = (HttpWebResponse)ex.Response;
                }
                using (webResponse)
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    XmlDocument response = new XmlDocument();
                    response.LoadXml(reader.ReadToEnd());
                    // Matching on local-name finds the Body whatever its prefix or namespace. A
                    // reply with no Body child, such as a plain XML error page, comes back whole.
                    XmlNode content = response.SelectSingleNode("//*[local-name()='Body']/*");
                    if (content == null) return response;
                    XmlDocument result = new XmlDocument();
                    result.AppendChild(result.ImportNode(content, true));
                    return result;
                }
            }
            catch
            {
                // Any failure ends here, including a null Uri, a refused connection, a timeout, an
                // empty body or a reply that is not XML.
                return null;
            }
        }
    }
}
