using System;
using System.Configuration;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Writes the Sabre SOAP requests of one search (session create, OTA_AirLowFareSearchLLSRQ) as
/// files in the search folder and reads the low fare search answer. The credentials are the
/// website's GDS userId, password and pcc in SiteConfig/&lt;websiteId&gt;/siteConfig.xml.
/// </summary>
public class SabreDecompressResult
{
    private static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", eb = "http://www.ebxml.org/namespaces/messageHeader",
        wsse = "http://schemas.xmlsoap.org/ws/2002/12/secext", ota = "http://www.opentravel.org/OTA/2003/05";
    private readonly string xmlPath;
    private readonly CommonFunction commonFunction = new CommonFunction();

    /// <summary>xmlPath is the search folder; when null, it is derived from the website id and user hit as the services build it.</summary>
    public SabreDecompressResult(string xmlPath)
    {
        this.xmlPath = xmlPath;
    }

    /// <summary>Writes createSessionRQ_Req.xml.</summary>
    public void CreateSessionRQ(string userHit, string websiteId)
    {
        string pcc = commonFunction.GetWebSiteApiCredential("pcc", "Flight", websiteId);
        XElement security = new XElement(wsse + "Security", new XElement(wsse + "UsernameToken",
            new XElement(wsse + "Username", commonFunction.GetWebSiteApiCredential("userId", "Flight", websiteId)),
            new XElement(wsse + "Password", commonFunction.GetWebSiteApiCredential("password", "Flight", websiteId)),
            new XElement(wsse + "Organization", pcc), new XElement(wsse + "Domain", "DEFAULT")));
        Envelope(userHit, pcc, "SessionCreateRQ", security, new XElement("SessionCreateRQ", new XElement("POS", new XElement("Source", new XAttribute("PseudoCityCode", pcc)))))
            .Save((xmlPath ?? ConfigurationManager.AppSettings["path"] + "/xmlfiles/" + websiteId + "/" + userHit) + "/createSessionRQ_Req.xml");
    }

    /// <summary>Writes OTA_AirLowFareSearchLLSRQ_Req.xml: one leg, two for jType "R"; passenger types ADT, CNN, INF in that order, those with a count other than "0".</summary>
    public void Create_OTA_AirLowFareSearchLLSRQ(string userHit, string securityToken, string depCityCode, string arrCityCode, string jType, string depDate,
        string retDate, string cabinCode, string adt, string chd, string inf, string websiteId, string xmlPath)
    {
        string pcc = commonFunction.GetWebSiteApiCredential("pcc", "Flight", websiteId);
        XElement search = new XElement(ota + "OTA_AirLowFareSearchRQ", new XAttribute("Version", "2.0.0"),
            new XElement(ota + "POS", new XElement(ota + "Source", new XAttribute("PseudoCityCode", pcc))),
            Leg("1", depDate, depCityCode, arrCityCode), jType == "R" ? Leg("2", retDate, arrCityCode, depCityCode) : null,
            new XElement(ota + "TravelPreferences", new XElement(ota + "CabinPref", new XAttribute("Cabin", cabinCode))),
            new XElement(ota + "TravelerInfoSummary", new XElement(ota + "AirTravelerAvail", Passengers("ADT", adt), Passengers("CNN", chd), Passengers("INF", inf))));
        Envelope(userHit, pcc, "OTA_AirLowFareSearchLLSRQ", new XElement(wsse + "Security", new XElement(wsse + "BinarySecurityToken", securityToken)), search)
            .Save(xmlPath + "/OTA_AirLowFareSearchLLSRQ_Req.xml");
    }

    /// <summary>Returns the answer's SOAP body content (OTA_AirLowFareSearchRS) as a document.</summary>
    public XmlDocument GetResponseDocument(string response)
    {
        XmlDocument answer = new XmlDocument();
        answer.LoadXml(response);
        XmlDocument document = new XmlDocument();
        document.AppendChild(document.ImportNode(answer.SelectSingleNode("//*[local-name()='Body']/*"), true));
        return document;
    }

    private static XElement Leg(string rph, string date, string from, string to)
    {
        return new XElement(ota + "OriginDestinationInformation", new XAttribute("RPH", rph), new XElement(ota + "DepartureDateTime", date + "T00:00:00"),
            new XElement(ota + "OriginLocation", new XAttribute("LocationCode", from)), new XElement(ota + "DestinationLocation", new XAttribute("LocationCode", to)));
    }

    private static XElement Passengers(string code, string count)
    {
        return count == "0" ? null : new XElement(ota + "PassengerTypeQuantity", new XAttribute("Code", code), new XAttribute("Quantity", count));
    }

    private static XDocument Envelope(string userHit, string pcc, string action, XElement security, XElement body)
    {
        return new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap-env", soap), new XAttribute(XNamespace.Xmlns + "eb", eb), new XAttribute(XNamespace.Xmlns + "wsse", wsse),
            new XElement(soap + "Header", new XElement(eb + "MessageHeader", new XElement(eb + "CPAId", pcc), new XElement(eb + "ConversationId", userHit),
                new XElement(eb + "Service", action), new XElement(eb + "Action", action)), security),
            new XElement(soap + "Body", body)));
    }
}
