using System.Configuration;
using System.Net;
using System.Text;
using System.Xml;

namespace SabreApi.Connection.CSharp
{
    /// <summary>
    /// Posts a whole Sabre SOAP request document to the sabreUrl setting and returns the answer
    /// text. A transport failure or an error status throws.
    /// </summary>
    public class Connection
    {
        public string SendRequest(XmlDocument request)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                client.Headers["SOAPAction"] = request.SelectSingleNode("//*[local-name()='Action']").InnerText;
                return client.UploadString(ConfigurationManager.AppSettings["sabreUrl"], request.OuterXml);
            }
        }
    }
}
