/*
 * Searches a flight-fare service in two HTTP steps: GetCreateSession builds a JSON credential
 * body, GetResponseSelf posts it to the CreateSession action, and the session id read from the
 * reply then authorizes a v2/Search/Flight request built by GetLowFareSearchRes. GetResponseSelf
 * turns every JSON reply into XML under a Root element, so callers read results with XPath or
 * string checks rather than as JSON. The private nested classes serve as shapes for
 * Newtonsoft.Json serialization of the search body. SessionId lives on the instance, so a session
 * obtained in one call stays available to later calls on the same object.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;

public class MystiflyAPICall
{
    private string SearchResultObj;
    /// <summary>
    /// Kept across calls; it is only replaced when a session reply contains &lt;Success&gt;true,
    /// and an empty value skips the search entirely.
    /// </summary>
    string SessionId = "";
    ExceptionHandler ExceptionHandler = new ExceptionHandler();
    /// <summary>
    /// Returns the search reply as XML text, an empty string when the search POST fails with a
    /// WebException, or null when no session id is available or an exception is logged.
    /// </summary>
    public string GetLowFareSearchRes(string DepDt, string RetDt, string DepartCode, string Arrival, string CabinClass, int Adt, int Chd, int Inf, string jType, string xmlPath, string DepartType, string ReturnType, List<string> DBOfferPermittedAirlineList = null, List<string> prohibitedAirlineCodeList = null, string xmlNameSuffix = "", string currency = null, bool isReturnOneWay = false, string accountNo = null, string Dir = null)
    {
        SearchResultObj = null;
        try
        {

            string sessionData = GetCreateSession();

            // No token is passed because this call is the one that yields the bearer token. On a
            // WebException the reply is an empty string, which passes the null check and makes
            // LoadXml throw, so the method ends in the catch block and returns null.
            string sessionresponseData = GetResponseSelf(sessionData, "CreateSession");
            if (!Equals(sessionresponseData, null))
            {
                XmlDocument searchresp = new XmlDocument();
                searchresp.LoadXml(sessionresponseData);
                // Overwrites the same file on each call; a missing xmlPath directory makes Save
                // throw, and the search is then never sent.
                searchresp.Save(xmlPath + "/CreateSession_Res_MY.xml");


                // The reply is the XML form of the JSON, so a body with Success and Data.SessionId
                // becomes Root/Success and Root/Data/SessionId, which is why this string test and
                // the XPath below work.
                if (sessionresponseData.Contains("<Success>true"))
                {
                    SessionId = searchresp.SelectSingleNode("Root/Data/SessionId").InnerText;
                }
            }



            if (!string.IsNullOrEmpty(SessionId))
            {

                Root oRoot = new Root();
                oRoot.OriginDestinationInformations = new List<OriginDestinationInformation>();
                // Condition for the Round trip and one way
                if (jType == "R")
                {
                    // A return trip is sent as two legs, the second reversing origin and
                    // destination on RetDt; any jType other than R sends only the outbound leg.
                    oRoot.OriginDestinationInformations.Add(new OriginDestinationInformation { DepartureDateTime = DepDt, OriginLocationCode = DepartCode, DestinationLocationCode = Arrival });
                    oRoot.OriginDestinationInformations.Add(new OriginDestinationInformation { DepartureDateTime = RetDt, OriginLocationCode = Arrival, DestinationLocationCode = DepartCode });
                }
                else
                {
                    oRoot.OriginDestinationInformations.Add(new OriginDestinationInformation { DepartureDateTime = DepDt, OriginLocationCode = DepartCode, DestinationLocationCode = Arrival });
                }

                // Basic info like Cabinclass, journey type , max stops 
                TravelPreferences oTravelPreferences = new TravelPreferences { MaxStopsQuantity = "All", CabinPreference = CabinClass };
                // AirTripType stays null for a jType that is neither R nor O, and default
                // Newtonsoft settings still write it into the JSON as null.
                if (jType == "R")
                {
                    oTravelPreferences.AirTripType = "Return";
                }
                else if (jType == "O")
                {
                    oTravelPreferences.AirTripType = "OneWay";
                }
                oRoot.TravelPreferences = oTravelPreferences;
                oRoot.PricingSourceType = "Public";
                oRoot.IsRefundable = true;


                // Passenger list
                oRoot.PassengerTypeQuantities = new List<PassengerTypeQuantity>();
                // Counts of zero or below are left out; for example Adt=2, Chd=0, Inf=1 yields two
                // entries, ADT with 2 and Inf with 1.
                if (Adt > 0)
                {
                    oRoot.PassengerTypeQuantities.Add(new PassengerTypeQuantity { Code = "ADT", Quantity = Adt });
                }
                if (Chd > 0)
                {
                    oRoot.PassengerTypeQuantities.Add(new PassengerTypeQuantity { Code = "Chd", Quantity = Chd });
                }
                if (Inf > 0)
                {
                    oRoot.PassengerTypeQuantities.Add(new PassengerTypeQuantity { Code = "Inf", Quantity = Inf });
                }

                // Serializing all and making it as Json
                String outstr = JsonConvert.SerializeObject(oRoot);

                //Calling the API for the response
                SearchResultObj = GetResponseSelf(outstr, "v2/Search/Flight", SessionId);
                
            }
        }
        catch (Exception ex)
        {
            // SearchResultObj holds only this call's search reply, if one was received, so
            // the log never shows a previous call's reply.
            ExceptionHandler.WriteAPIError(ex.StackTrace + "_____" + "__Res__" + SearchResultObj);
        }
        return SearchResultObj;
    }



    /// <summary>
    /// One leg of the trip; the date and codes are copied as given, with no formatting or
    /// validation, and the property names become the JSON keys.
    /// </summary>
    private class OriginDestinationInformation
    {
        public string DepartureDateTime { get; set; }
        public string OriginLocationCode { get; set; }
        public string DestinationLocationCode { get; set; }
    }
    private class TravelPreferences
    {
        public string MaxStopsQuantity { get; set; }
        public string CabinPreference { get; set; }
        public string AirTripType { get; set; }
    }
    private class PassengerTypeQuantity
    {
        public string Code { get; set; }
        public int Quantity { get; set; }
    }
    /// <summary>
    /// Top-level search body; its property names are serialized unchanged as the keys of the JSON
    /// request.
    /// </summary>
    private class Root
    {
        public List<OriginDestinationInformation> OriginDestinationInformations { get; set; }
        public TravelPreferences TravelPreferences { get; set; }
        public string PricingSourceType { get; set; }
        public bool IsRefundable { get; set; }
        public List<PassengerTypeQuantity> PassengerTypeQuantities { get; set; }
    }
    private class CabinClassPreference
    {
        public string CabinType { get; set; }
        public string PreferenceLevel { get; set; }
    }
    private class Preferences
    {
        public CabinClassPreference CabinClassPreference { get; set; }
    }

    /// <summary>
    /// Builds the JSON body of the session request by string concatenation, holding password,
    /// account number and user name fields.
    /// </summary>
    public string GetCreateSession()
    {
        string Data19 = "{" +
              "\"Password\":\"YOUR_PASSWORD\"," +
              "\"AccountNumber\":\"YOUR_ACCOUNT_NUMBER\"," +
              "\"UserName\":\"YOUR_USERNAME\"" +
              "}";

        return Data19;
    }


    /// <summary>
    /// Method used to Get response from API
    /// </summary>
    public static string GetResponseSelf(string requestData, string actionType, string sessionToken = null)
    {
        //Create variable to store response result
        string serviceResult = string.Empty;
        // Only WebException is caught, which covers error HTTP statuses and connection failures;
        // the method then returns the empty string.
        try
        {
            //Create web request for API url 
            var _url = (System.Configuration.ConfigurationManager.AppSettings["mystiflyUrl"] + actionType);
            var _postData = requestData;
            // The action is appended directly to the configured base address, so that setting must
            // end with the path separator; for CreateSession the URL is the setting followed by
            // CreateSession.
            var request = (HttpWebRequest)WebRequest.Create(_url);
            request.ContentType = "application/json-patch+json";
           
            request.Method = "POST";

            // Only calls made after a session exists carry a bearer token; the session call passes
            // none.
            if (!string.IsNullOrEmpty(sessionToken))
            {
                request.Headers.Add("Authorization", "Bearer " + sessionToken);
            }

            HttpWebResponse response;

            //Call stream writer with request stream
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                // Disposing the writer closes the request stream, which completes the body before
                // GetResponse sends the request.
                streamWriter.Write(_postData);
            }

            //Retrive response
            response = (HttpWebResponse)request.GetResponse();

            //Get response stream result in string variable "serviceResult"
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                serviceResult = streamReader.ReadToEnd();
                //Convert Json to Xml 
                XmlDocument doc = JsonConvert.DeserializeXmlNode(serviceResult, "Root");
                serviceResult = doc.OuterXml;
            }
        }
        catch (WebException ex)
        {
            //Catch block to get exception
            System.Net.WebResponse errResp = ex.Response;
            if (errResp != null)
            {
                System.IO.Stream respStream = errResp.GetResponseStream();
                string errText = new System.IO.StreamReader(respStream).ReadToEnd();
            }
        }

        return serviceResult;
    }

    /// <summary>
    /// Performs the same JSON-to-XML conversion used inside GetResponseSelf, wrapping the content
    /// in a Root element.
    /// </summary>
    public static string ConvertJsonToXml(string result)
    {
        XmlDocument doc = JsonConvert.DeserializeXmlNode(result, "Root");
        return doc.OuterXml;
    }
}
