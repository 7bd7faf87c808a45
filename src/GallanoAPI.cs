/*
 * Runs a flight low-fare search against a JSON web service and hands back the reply as XML text.
 * SearchLowFareSearch builds the request, saves a copy to disk, gets a Basic credential from
 * GetCredential, then posts through GetResponseSelf. GetResponseSelf converts the JSON reply into
 * XML, so callers test and read XML rather than JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Xml;

public class GallanoAPI
{
    /// <summary>
    /// Set by SearchLowFareSearch just before each request and passed as the Basic token.
    /// </summary>
    string SessionId = "";

    public string SearchLowFareSearch(string DepartCode, string Arrival, string AirlineCode, string DepDt, string RetDt, string CabinClass, int Adt, int Chd, int Inf, int yth, string xmlPath, string jType, bool IsFlaxiDate, bool IsDirectFlight, List<string> DBOfferPermittedAirlineList = null, string CompanyCode = "YOUR_COMPANY_CODE", string websiteName = "travel-site.example")
    {
        // Other journey codes pass through unchanged.
        if (jType.Equals("R")) { jType = "RT"; } else if (jType.Equals("O")) { jType = "OW"; };
        var excludealines = string.Empty;
        // Joins the airlines with commas and trims the trailing one, so ["AA","BA"] becomes
        // "AA,BA". A null or empty list leaves the string empty, which is sent as a null
        // inventory.
        if (!Object.Equals(DBOfferPermittedAirlineList, null) && DBOfferPermittedAirlineList.Count > 0)
        {
            foreach (var al in DBOfferPermittedAirlineList)
            {
                excludealines = excludealines + al + ",";
            }
            excludealines = excludealines.Substring(0, excludealines.Length - 1);
        }
        var searchRequest = new { journey = jType, origin = DepartCode, destination = Arrival, inventory = string.IsNullOrEmpty(excludealines) ? null : excludealines, outboundDate = DepDt, inboundDate = RetDt, cabin = CabinClass, flexibleDate = IsFlaxiDate, directFlightsOnly = IsDirectFlight, paxADT = Adt.ToString(), paxINF = Inf.ToString(), paxCHD = Chd.ToString(), paxYTH = yth.ToString(), companyCode = CompanyCode, website = websiteName, environment = "Live" };
        var jsonData = JsonConvert.SerializeObject(searchRequest);
        // The file name includes the journey code, e.g. "01_BR_LowFareSearchReq_RTW_Req.json" for
        // a return trip. A missing folder throws here, before any request is sent.
        File.WriteAllText(xmlPath + "/01_BR_LowFareSearchReq_" + jType + "W_Req.json", jsonData);
        SessionId = GetCredential();
        var result = GetResponseSelf(jsonData, "BSFlight/flightsearch", SessionId);
        if (!Object.Equals(result, null))
        {
            // An empty reply fails this check, so the method returns null.
            if (result.Contains("<status>OK"))

            {
                return result;
            }
        }

        return null;
    }
    public string GetCredential()
    {
        // Base64 of UTF-8 "user:password" text, the form the Basic Authorization header expects.
        var plainTextBytes = Encoding.UTF8.GetBytes("YOUR_USERNAME:YOUR_PASSWORD".ToCharArray());
        var finalcred = System.Convert.ToBase64String(plainTextBytes);
        return finalcred;
    }
    public static string GetResponseSelf(string requestData, string actionType, string sessionToken = null)
    {
        string responseFromServer = string.Empty;

        try
        {
            // The action path is appended to the gallanoUrl setting as-is, with no separator
            // added.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["gallanoUrl"] + actionType);
            httpWebRequest.ContentType = "application/json-patch+json";
            httpWebRequest.Method = "POST";

            if (!string.IsNullOrEmpty(sessionToken))
            {
                httpWebRequest.Headers.Add("Authorization", "Basic " + sessionToken);
            }

            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(requestData);
            }

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

      
            using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                string result = streamReader.ReadToEnd();
                // The JSON is wrapped under a Root element, and properties become elements, so
                // "status":"OK" turns into <status>OK</status>.
                XmlDocument doc = JsonConvert.DeserializeXmlNode(result, "Root");
                responseFromServer = doc.OuterXml;
            }
        }
        catch (WebException ex)
        {
            WebResponse errorResponse = ex.Response;
            if (errorResponse != null)
            {
                Stream respStream = errorResponse.GetResponseStream();
                string detail = new StreamReader(respStream).ReadToEnd();
            }
        }

        return responseFromServer;
    }
    /// <summary>
    /// Applies the same JSON-to-XML conversion that GetResponseSelf uses.
    /// </summary>
    public static string ConvertJsonToXml(string result)
    {
        XmlDocument doc = JsonConvert.DeserializeXmlNode(result, "Root");

        return doc.OuterXml;
    }
}
