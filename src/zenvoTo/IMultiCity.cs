/*
 * Declares the same api/search GET contract as IJetRadar, with up to four legs and the passenger,
 * cabin, credential, locale and currency keys. Every value arrives as a string, and the result is
 * returned as a bare XML element.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml;

namespace zenvoTo
{
    [ServiceContract]
    public interface IMultiCity
    {
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare, UriTemplate = "api/search?from={from}&to={to}&date1={date1}&from2={from2}&to2={to2}&date2={date2}&from3={from3}&to3={to3}&date3={date3}&from4={from4}&to4={to4}&date4={date4}&adults={adults}&children={children}&infants={infants}&cabin={cabin}&partner={partner}&password={password}&locale={locale}&currency={currency}")]
        XmlElement GetSearchAirFareResponse(string from, string to, string date1, string from2, string to2, string date2, string from3, string to3, string date3, string from4, string to4, string date4, string adults, string children, string infants, string cabin, string partner, string password, string locale, string currency);
    }
}
