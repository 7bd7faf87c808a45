/*
 * Declares a GET contract that binds the path segment after air/ to searchStr and wraps the string
 * result in XML.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml;

namespace zenvoTo
{
    [ServiceContract]
    public interface IdCheck
    {
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Wrapped, UriTemplate = "air/{searchStr}")]
        string GetSearchAirFareResponse(string searchStr);
    }
}
