/*
 * Sends flight fare search requests over HTTP and returns the replies as text. SearchLowFareSearch
 * turns the route and dates into a GET query against the base URL from the "sunshineUrl" app
 * setting, and hands it to CallSunsineAPI_Raw, which returns the response body. GetResponseSelf is
 * a separate path: it posts JSON to a fixed API host and converts the JSON reply to XML.
 * ConvertJsonToXml does that conversion on its own.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Security;
using System.Security.Cryptography.X509Certificates;

public class SunShinesunAPI
{
    private string SessionId = "";


    /// <summary>
    /// The query is built from the route, the departure date and, when given, the return date. Both
    /// dates go through DateTime.Parse, so they are read in the server's current culture, and text
    /// that cannot be parsed throws before any request is sent.
    /// </summary>
    public string SearchLowFareSearch(string DepartCode, string Arrival, string AirlineCode, string DepDt, string RetDt, string CabinClass, int Adt, int Chd, int Inf, int yth, string xmlPath, string jType, bool IsFlaxiDate, bool IsDirectFlight, List<string> DBOfferPermittedAirlineList = null, string CompanyCode = "YOUR_COMPANY_CODE", string websiteName = "travelsite.example")
    {
        if (jType.Equals("R"))
            jType = "RT";
        else if (jType.Equals("O"))
            jType = "OW";

        string res = string.Empty;

        // Convert to dd/MM/yyyy
        string startDate = DateTime.Parse(DepDt).ToString("dd/MM/yyyy");
        string endDate = "";
        double days = 0;
        if (!string.IsNullOrEmpty(RetDt))
        {
            endDate = DateTime.Parse(RetDt).ToString("dd/MM/yyyy");
            // duration is the whole span in days, so a return three days after departure gives 3.
            // A time part can make it fractional, such as 2.5.
            days = (DateTime.Parse(RetDt) - DateTime.Parse(DepDt)).TotalDays;
        }

        string path = System.Configuration.ConfigurationManager.AppSettings["sunshineUrl"];
        string agtId = "YOUR_AGENT_ID";
        string queryString = string.Empty;

        // A return date selects the Startdate/EndDate form of the query. Otherwise the one-way
        // form uses depdate and sends duration=0.
        if (!string.IsNullOrEmpty(endDate))
        {
            queryString =
             $"{path}?agtid={agtId}&page=FLTDATE&platform=WEB&depart={DepartCode}&arrive={Arrival}&Startdate={startDate}&EndDate={endDate}&duration={days.ToString()}&output=XML";
        }
        else
        {
            queryString =
                $"{path}?agtid={agtId}&page=FLTDATE&platform=WEB&depart={DepartCode}&arrive={Arrival}&depdate={startDate}&duration={days.ToString()}&output=XML";
        }

        // Exceptions from the request reach the caller, including HTTP error statuses, which
        // HttpWebRequest raises as WebException.
        string response = CallSunsineAPI_Raw(queryString);

        if (!object.Equals(response, null))
        {
            if (response.Contains("<status>OK"))
            {
                res = response;
            }
        }

        return res = response;
    }


    /// <summary>
    /// Sends a plain GET to the given URL and returns the whole body read as a string. The using
    /// blocks dispose the response, stream and reader before the value leaves the method.
    /// </summary>
    public string CallSunsineAPI_Raw(string url)
    {

        string rst = string.Empty;
        string responseBody = string.Empty;
        try
        {


            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream respStream = resp.GetResponseStream())
            using (var sr = new StreamReader(respStream))
            {
                responseBody = sr.ReadToEnd();
                rst = responseBody;
                return rst;
            }

        }

        catch (Exception ex)
        {
            throw ex;
        }


    }

    /// <summary>
    /// Posts requestData to the fixed API base plus actionType, so "search" targets .../api/search.
    /// It returns the JSON reply converted to XML under a Root element. A session token is sent
    /// exactly as given after "Basic ".
    /// </summary>
    public static string GetResponseSelf(string requestData, string actionType, string sessionToken = null)
    {
        string result = string.Empty;
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://api.flightsupplier.example/api/" + actionType);
            request.ContentType = "application/json-patch+json";
            request.Method = "POST";

            if (!string.IsNullOrEmpty(sessionToken))
            {
                request.Headers.Add("Authorization", "Basic " + sessionToken);
            }

            using (StreamWriter streamOut = new StreamWriter(request.GetRequestStream()))
            {
                streamOut.Write(requestData);
            }
            var response = (HttpWebResponse)request.GetResponse();
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var getResult = reader.ReadToEnd();
                var doc = JsonConvert.DeserializeXmlNode(getResult, "Root");
                result = doc.OuterXml;
            }
        }
        catch (System.Net.WebException ex)
        {
            var response = ex.Response;
            if (response != null)
            {
                var stream = response.GetResponseStream();
                string responseContent = new StreamReader(stream).ReadToEnd();
            }
        }

        return result;
    }
    /// <summary>
    /// Json.NET wraps the JSON in a Root element, so {"a":1} becomes
    /// &lt;Root&gt;&lt;a&gt;1&lt;/a&gt;&lt;/Root&gt;. Input that is not valid JSON throws.
    /// </summary>
    public static string ConvertJsonToXml(string result)
    {

        XmlDocument doc = JsonConvert.DeserializeXmlNode(result, "Root");
        result = doc.OuterXml;

        return result;
    }


}
