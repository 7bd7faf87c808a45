/*
 * Declares a GET air/{searchStr} contract with the default response format and a wrapped string
 * result.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace zenvoTo
{
    [ServiceContract]
    public interface Imeta
    {
        [OperationContract]
        [WebInvoke(Method = "GET", BodyStyle = WebMessageBodyStyle.Wrapped, UriTemplate = "air/{searchStr}")]
        string GetSearchAirFareResponse(string searchStr);
    }
}
