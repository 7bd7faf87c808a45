/*
 * Builds JSON requests for a flight service (fare search, fare rules, fare verification, booking
 * creation, booking retrieval and cancellation) and sends each through GetResponseSelf.
 * GetResponseSelf posts the JSON to a configured base URL plus an action name and turns the JSON
 * reply into an XML string under a "Root" element. Each public request method returns that XML
 * only when it contains "<success>true", and otherwise returns null. Most of them first save their
 * request JSON under xmlPath. GetBookPrice instead reads a saved price response and a booking
 * request from that folder, so both XML files must exist before it is called. GetTypeList looks up
 * a location's type in per-letter XML files and is used to tag the search endpoints.
 */
using System;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Xml;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Linq;
using System.Xml.Linq;

public class CabinetAPI
{
    #region Global Variable
    private string SessionId = "";

    #endregion
    /// <summary>
    /// Returns the search reply as XML, or null when the call fails or the reply has no
    /// "&lt;success&gt;true". DepDt and RetDt are parsed with DateTimeOffset.Parse under the
    /// current culture, so a string that cannot be parsed throws.
    /// </summary>
    public string SearchLowFareSearch(string DepartCode, string Arrival, string AirlineCode, string DepDt, string RetDt, string CabinClass,
                       int Adt, int Chd, int Inf, int yth, string xmlPath, string jType, bool IsFlaxiDate, bool IsDirectFlight, string accountNo)
    {
        Cabinetmodel CabinetRq = new Cabinetmodel();
        CabinetRq.segmentList = new List<segmentList>();
        segmentList segment = new segmentList();

        segment.departure = new departure();
        segment.departure.iata = DepartCode;
        // The location type comes from GetTypeList and is upper-cased. An empty code throws in
        // GetTypeList's Substring(0, 1).
        segment.departure.geoObjectType = GetTypeList(DepartCode).ToUpper();
        segment.destination = new destination();
        segment.destination.iata = Arrival;
        segment.destination.geoObjectType = GetTypeList(Arrival).ToUpper();
        segment.departureDate = new departureDate();
        DateTimeOffset dOutbound = DateTimeOffset.Parse(DepDt);
        // Formatting with "dd" and parsing back drops any leading zero, so a day formatted as "05"
        // is stored as 5. Month and year are split out the same way.
        segment.departureDate.day = int.Parse(dOutbound.ToString("dd"));
        segment.departureDate.month = int.Parse(dOutbound.ToString("MM"));
        segment.departureDate.year = int.Parse(dOutbound.ToString("yyyy"));
        CabinetRq.segmentList.Add(segment);
        // Only "R" adds the return segment, with the endpoints swapped and the date taken from
        // RetDt. Any other jType sends just the outbound segment, and RetDt is not parsed.
        if (jType == "R")
        {
            segmentList segments = new segmentList();

            segments.departure = new departure();
            segments.departure.iata = Arrival;
            segments.departure.geoObjectType = GetTypeList(Arrival).ToUpper();
            segments.destination = new destination();
            segments.destination.iata = DepartCode;
            segments.destination.geoObjectType = GetTypeList(DepartCode).ToUpper();
            segments.departureDate = new departureDate();
            DateTimeOffset dInbound = DateTimeOffset.Parse(RetDt);
            segments.departureDate.day = int.Parse(dInbound.ToString("dd"));
            segments.departureDate.month = int.Parse(dInbound.ToString("MM"));
            segments.departureDate.year = int.Parse(dInbound.ToString("yyyy"));
            CabinetRq.segmentList.Add(segments);
        }
        // Passenger types are added in the order ADT, CHD, INF, YTH, and only for counts above
        // zero. If every count is zero, an empty list is sent.
        CabinetRq.requestPassengerTypeList = new List<requestPassengerTypeList>();
        if (Adt > 0)
        {
            CabinetRq.requestPassengerTypeList.Add(new requestPassengerTypeList() { passengerTypeCode = "ADT", count = Adt });
        }
        if (Chd > 0)
        {
            CabinetRq.requestPassengerTypeList.Add(new requestPassengerTypeList() { passengerTypeCode = "CHD", count = Chd });
        }
        if (Inf > 0)
        {
            CabinetRq.requestPassengerTypeList.Add(new requestPassengerTypeList() { passengerTypeCode = "INF", count = Inf });
        }
        if (yth > 0)
        {
            CabinetRq.requestPassengerTypeList.Add(new requestPassengerTypeList() { passengerTypeCode = "YTH", count = yth });
        }
        CabinetRq.searchOptions = new searchOptions();
        CabinetRq.searchOptions.cabinClassList = new List<string>();
        // Exactly one cabin class is sent, upper-cased. A null CabinClass throws here.
        CabinetRq.searchOptions.cabinClassList.Add(CabinClass.ToUpper());
        // At most 50 fares and at most two stops (none for direct flights) are asked for. Baggage data is not requested.
        CabinetRq.searchOptions.maxFares = 50;
        CabinetRq.searchOptions.needBaggage = false;
        CabinetRq.searchOptions.maxNumberOfStops = IsDirectFlight ? 0 : 2;
        // A single closed user group with code and name "ALL" is sent.
        List<ClosedUserGroupTypeList> closedUserGroupTypeList = new List<ClosedUserGroupTypeList>();
        ClosedUserGroupTypeList ug = new ClosedUserGroupTypeList();
        ug.code = "ALL";
        ug.name = "ALL";
        closedUserGroupTypeList.Add(ug);
        CabinetRq.searchOptions.closedUserGroupTypeList = closedUserGroupTypeList;        
        // Four fare sources are requested, in this order: IATA, negotiated, consolidator and web.
        List<FareSourceList> fareSourceList = new List<FareSourceList>();
        FareSourceList fsIata = new FareSourceList();
        fsIata.id = "FSC_IATA";
        fareSourceList.Add(fsIata);
        FareSourceList fsNegoGds = new FareSourceList();
        fsNegoGds.id = "FSC_Nego";
        fareSourceList.Add(fsNegoGds);
        FareSourceList fsConsoGds = new FareSourceList();
        fsConsoGds.id = "FSC_Conso";
        fareSourceList.Add(fsConsoGds);
        FareSourceList fsWeb = new FareSourceList();
        fsWeb.id = "FSC_Web";
        fareSourceList.Add(fsWeb);
        CabinetRq.searchOptions.fareSourceList = fareSourceList;
        string json = JsonConvert.SerializeObject(CabinetRq);
        // jType is part of the file name, so "R" writes "01_CB_LowFareSearchReq_RW_Req.json". Each
        // call overwrites the file from the previous search of the same type.
        File.WriteAllText(xmlPath + "/01_CB_LowFareSearchReq_"  + jType + "W_Req.json", json);
        string response = GetResponseSelf(json, "search");
        // GetResponseSelf gives an empty string on failure, and that fails the Contains check
        // below, so the method returns null.
        if (!object.Equals(response, null))
        {
            // Newtonsoft writes a JSON property "success": true as the XML element
            // <success>true</success>, which is the text matched here.
            if (response.Contains("<success>true"))
            {
                return response;
            }
        }
        return null;
    }
    /// <summary>
    /// With type "fare", only fareId is sent, to "fare-rules". Any other type sends fareId and the
    /// itinerary ids to "verify-fare". The request file name differs for each path.
    /// </summary>
    public string GetAirPrice(string fareId, List<string> ItineraryId, string xmlPath, string type)
    {
        if (type == "fare")
        {
            FlightFareModel fareModel = new FlightFareModel();
            fareModel.fareId = fareId;
            string fareJson = JsonConvert.SerializeObject(fareModel);
            File.WriteAllText(xmlPath + "/01_CB_AirFare_Req.json", fareJson);
            string fareResponse = GetResponseSelf(fareJson, "fare-rules");

            if (!object.Equals(fareResponse, null))
            {
                if (fareResponse.Contains("<success>true"))
                {
                    return fareResponse;
                }
            }
        }
        else
        {
            FlightValidateModel ValidateModel = new FlightValidateModel();
            ValidateModel.fareId = fareId;
            ValidateModel.itineraryIdList = ItineraryId;
            string priceJson = JsonConvert.SerializeObject(ValidateModel);
            File.WriteAllText(xmlPath + "/01_CB_AirPrice_Req.json", priceJson);
            string priceResponse = GetResponseSelf(priceJson, "verify-fare");

            if (!object.Equals(priceResponse, null))
            {
                if (priceResponse.Contains("<success>true"))
                {
                    return priceResponse;
                }
            }
        }

        return null;
    }
    /// <summary>
    /// Builds the create-booking request from two XML files in xmlPath: the saved price response
    /// (01_CB_AirPrice_Res.xml) and the booking input (AirBook_rq.xml). ReadXml throws if either
    /// file is missing.
    /// </summary>
    public string GetBookPrice(string xmlPath,string Index)
    {
        DataSet PriceDs = new DataSet();
        PriceDs.ReadXml(xmlPath + "/01_CB_AirPrice_Res.xml");
        if (!object.Equals(PriceDs, null))
        {
            DataSet dsReq = new DataSet();
            dsReq.ReadXml(xmlPath +"/AirBook_rq.xml");

            Application book = new Application();
            // The fare id and the instant-purchase flag are read from the first row of the "fare"
            // table.
            book.fareId = PriceDs.Tables["fare"].Rows[0]["fareId"].ToString();

            BookingOptions bookOpt = new BookingOptions();
            // The flag is true only when the text is exactly "true" in lower case. "True" or an
            // empty value gives false.
            bookOpt.instantTicketOrder = PriceDs.Tables["fare"].Rows[0]["instantPurchaseRequired"].ToString() == "true" ? true : false;
            book.bookingOptions = bookOpt;

            List<PassengerList> passengerList = new List<PassengerList>();

            // One passenger is built for each row of Imp_BookingTripPassenger.
            for (int i = 0; i < dsReq.Tables["Imp_BookingTripPassenger"].Rows.Count; i++)
            {
                PassengerList passenger = new PassengerList();
                // Only adults keep their own title, upper-cased. "child" gives "CHD", and any
                // other type, including an empty or unknown one, gives "INF". The type code below
                // follows the same three-way split.
                if (dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerType"].ToString().ToLower() == "adult")
                    passenger.title = dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerTitle"].ToString().ToUpper();
                else if (dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerType"].ToString().ToLower() == "child")
                    passenger.title = "CHD";
                else
                     passenger.title = "INF";

                passenger.firstName = dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerFirstName"].ToString();
                passenger.lastName = dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerLastName"].ToString();

                if (dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerType"].ToString().ToLower() == "adult")
                    passenger.passengerTypeCode = "ADT";
                else if (dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerType"].ToString().ToLower() == "child")
                    passenger.passengerTypeCode = "CHD";
                else
                    passenger.passengerTypeCode = "INF";

                // Only the title "MR", in any case, maps to MALE. Every other title, including child
                // and infant rows, maps to FEMALE.
                passenger.gender = dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerTitle"].ToString().ToUpper() == "MR" ? "MALE" : "FEMALE";

                passenger.dateOfBirth = new DateOfBirth();
                // When the date of birth is empty, the DateOfBirth object is still attached, but
                // its fields are left unset.
                if(!string.IsNullOrEmpty(dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerDOB"].ToString()))
                {
                    DateTimeOffset dOutbound = DateTimeOffset.Parse(dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerDOB"].ToString());
                    passenger.dateOfBirth.day = int.Parse(dOutbound.ToString("dd"));
                    passenger.dateOfBirth.month = int.Parse(dOutbound.ToString("MM"));
                    passenger.dateOfBirth.year = int.Parse(dOutbound.ToString("yyyy"));
                }


                passenger.operationalContactData = new OperationalContactData();
                // Contact data comes from row 0 of Imp_Booking and row 0 of the passenger table,
                // not from row i. Every passenger therefore gets the first passenger's phone, with
                // "+" removed, so "+12345" becomes "12345".
                passenger.operationalContactData.emailAddress = dsReq.Tables["Imp_Booking"].Rows[0]["BillingPersonEmail"].ToString();
                passenger.operationalContactData.phoneNumber = dsReq.Tables["Imp_BookingTripPassenger"].Rows[0]["PassengerPhoneNum"].ToString().Replace("+","");
                passenger.operationalContactData.emailAddressRefused = false;
                passenger.operationalContactData.phoneNumberRefused = false;

                // A travel document is attached only when the price response has a non-empty
                // ruleSet table. Its number, countries, expiry and type are fixed values and do
                // not come from the passenger row.
                if (PriceDs.Tables.Contains("ruleSet"))
                {
                    if (PriceDs.Tables["ruleSet"].Rows.Count > 0)
                    {
                        TravelDocument travelDocument = new TravelDocument();
                        travelDocument.number = "UA12345678";
                        travelDocument.nationality = new Nationality();
                        travelDocument.nationality.iso = "UA";
                        travelDocument.issuingCountry = new IssuingCountry();
                        travelDocument.issuingCountry.iso = "UA";
                        travelDocument.expiration = new Expiration();
                        travelDocument.expiration.day = 12;
                        travelDocument.expiration.month = 12;
                        travelDocument.expiration.year = 2025;
                        travelDocument.type = "IDENTITY_CARD_I";
                        // The date of birth is set only when present, as above.
                        if (!string.IsNullOrEmpty(dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerDOB"].ToString()))
                        {
                            DateTimeOffset dTraveldoc = DateTimeOffset.Parse(dsReq.Tables["Imp_BookingTripPassenger"].Rows[i]["PassengerDOB"].ToString());
                            travelDocument.dateOfBirth = new DateOfBirth();
                            travelDocument.dateOfBirth.day = int.Parse(dTraveldoc.ToString("dd"));
                            travelDocument.dateOfBirth.month = int.Parse(dTraveldoc.ToString("MM"));
                            travelDocument.dateOfBirth.year = int.Parse(dTraveldoc.ToString("yyyy"));
                        }

                        passenger.travelDocument = travelDocument;
                    }
                }

                passengerList.Add(passenger);
            }

            book.passengerList = passengerList;

            // Billing information is the same fixed set of values for every booking and is not
            // read from the input files.
            book.billingInformation = new BillingInformation();
            book.billingInformation.phoneNumber = "5550100000";
            book.billingInformation.email = "bookings@travel-agency.example";
            book.billingInformation.country = "US";
            book.billingInformation.city = "Houston";
            book.billingInformation.street = "100 Sample Street, Houston, TX 00000";
            book.billingInformation.zipCode = "00000";
            book.billingInformation.lastName = "Agent";
            book.billingInformation.firstName = "Booking";

            string priceJson = JsonConvert.SerializeObject(book);
            File.WriteAllText(xmlPath + "/01_CB_AirBooking_Req.json", priceJson);
            // GetResponseSelf never retries "create-booking", so a failed booking request is sent
            // once only.
            string priceResponse = GetResponseSelf(priceJson, "create-booking");

            if (!object.Equals(priceResponse, null))
            {
                if (priceResponse.Contains("<success>true"))
                {
                    return priceResponse;
                }
            }

        }
        return null;
    }

    /// <summary>
    /// Retrieves a booking by its locator and asks for flight info, ticket numbers and stored
    /// ancillaries. Returns XML on success, otherwise null.
    /// </summary>
    public string GetBookRetrievePrice(string PNRStr, string xmlPath)
    {
        RetrieveModel retrieveModel = new RetrieveModel();
        retrieveModel.bookingData = new BookingData();
        retrieveModel.bookingData.locator = PNRStr;
        retrieveModel.retrieveOptions = new RetrieveOptions();
        retrieveModel.retrieveOptions.readFlightInfo = true;
        retrieveModel.retrieveOptions.readTicketNumbers = true;
        retrieveModel.retrieveOptions.readStoredAncillaries = true;

        string priceJson = JsonConvert.SerializeObject(retrieveModel);
        File.WriteAllText(xmlPath + "/01_CB_AirBookRetrieve_Req.json", priceJson);
        string priceResponse = GetResponseSelf(priceJson, "retrieve-booking-plus");

        if (!object.Equals(priceResponse, null))
        {
            if (priceResponse.Contains("<success>true"))
            {
                return priceResponse;
            }
        }
        return null;
    }

    /// <summary>
    /// Cancels the booking with the given locator even when tickets already exist. Unlike the other
    /// requests, no request file is written.
    /// </summary>
    public string CancelTicketBook(string PNRStr)
    {
        CancleTicketModel model = new CancleTicketModel();
        model.bookingData = new BookingData();
        model.bookingData.locator = PNRStr;
        model.forceCancellationOnExistingTickets = true;
        string priceJson = JsonConvert.SerializeObject(model);
        string priceResponse = GetResponseSelf(priceJson, "cancel-booking");
        if (!object.Equals(priceResponse, null))
        {
            if (priceResponse.Contains("<success>true"))
            {
                return priceResponse;
            }
        }
        return null;
    }
    /// <summary>
    /// Posts requestData and returns the reply converted to XML, or an empty string after a
    /// failure. The URL is the "cabinetUrl" app setting followed directly by actionType, so the
    /// setting must end where an action name can be appended.
    /// </summary>
    public static string GetResponseSelf(string requestData, string actionType)
    {
        string returnValue = string.Empty;
        int k = 0;
        while (true)
        {
            try
            {
                // The request is rebuilt inside the loop, because a used HttpWebRequest cannot be
                // sent again on a retry.
                string url = System.Configuration.ConfigurationManager.AppSettings["cabinetUrl"] + actionType;
                HttpWebRequest httpWReq = (HttpWebRequest)WebRequest.Create(url);
                httpWReq.ContentType = "application/json";
                httpWReq.Accept = "application/json";
                httpWReq.Method = "POST";
                httpWReq.Headers.Add("login", "YOUR_LOGIN");
                httpWReq.Headers.Add("password", "YOUR_PASSWORD");

                httpWReq.KeepAlive = false;
                // ServicePointManager is process-wide, so this also sets TLS 1.2 for any later
                // request made in the same process.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var streamWriter = new StreamWriter(httpWReq.GetRequestStream()))
                {
                    streamWriter.Write(requestData);
                }
                HttpWebResponse httpWResp = (HttpWebResponse)httpWReq.GetResponse();
                using (var streamReader = new StreamReader(httpWResp.GetResponseStream()))
                {
                    // If the apihubFlowId header is absent, the indexer returns null and ToString
                    // throws. That exception is not a WebException, so it goes to the caller.
                    string apiHubFlowId = httpWResp.Headers["apihubFlowId"].ToString();

                    string result = streamReader.ReadToEnd();
                    // The JSON reply is wrapped in a "Root" element so that it has a single XML
                    // root. Callers then search this XML text for "<success>true".
                    XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(result, "Root");
                    returnValue = xmlDoc.OuterXml;
                }
            }
            catch (WebException ex)
            {
                // The first WebException restarts the loop with a new request, except for booking
                // creation. A second one falls through to break with returnValue still empty.
                if (k == 0 && actionType != "create-booking")
                {
                    k = 1;
                    continue;
                }

                // The error body is read, but nothing from it reaches returnValue, which stays
                // empty.
                WebResponse errorResponse = ex.Response;
                if (errorResponse != null)
                {
                    Stream respStream = errorResponse.GetResponseStream();
                    var errorMessage = new StreamReader(respStream).ReadToEnd();
                }
            }
            // Reached after a successful reply or a failure that is not retried, so the loop makes
            // at most two attempts.
            break;
        }
        return returnValue;
    }
    /// <summary>
    /// Performs the same JSON-to-XML conversion as GetResponseSelf, with the same "Root" element,
    /// for a JSON string the caller already has.
    /// </summary>
    public static string ConvertJsonToXml(string result)
    {
        XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(result, "Root");
        return xmlDoc.OuterXml;
    }
    /// <summary>
    /// Returns the type of the first location whose code starts with, or whose name contains,
    /// prefixText. The comparison ignores case.
    /// </summary>
    public string GetTypeList(string prefixText)
    {

        string oneChar = prefixText.Substring(0, 1).Trim().ToUpper();


        // The first character selects the file, so "LON" loads xmlfiles/Destination/L.xml.
        // Server.MapPath needs a current HTTP request, and without one HttpContext.Current is
        // null.
        XElement root = XElement.Load(HttpContext.Current.Server.MapPath("xmlfiles/Destination/" + oneChar + ".xml"));

        IEnumerable<string> latestCodes = from x in root.Elements("Destination")
                                          where x.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper())
                                          select x.Element("type").Value;

        IEnumerable<string> latestNames = from x in root.Elements("Destination")
                                          where x.Element("DestinationName").Value.ToUpper().Contains(prefixText.ToUpper())
                                          select x.Element("type").Value;

        // Code-prefix matches come before name matches, so FirstOrDefault prefers a match on the
        // code.
        var latestDBvalues = latestCodes.Concat(latestNames);




        if (latestDBvalues.Any())
        {
        }
        else
        {

            // When nothing matches, the lookup uses the entry whose code starts with "NORESULT"
            // and returns its DestinationStr rather than a type.
            prefixText = "NORESULT";

            latestDBvalues = from noRes in root.Elements("Destination")
                             where noRes.Element("code").Value.ToUpper().StartsWith(prefixText.ToUpper())
                             select noRes.Element("DestinationStr").Value;
        }

        // If even the "NORESULT" lookup is empty, FirstOrDefault gives null and ToString throws
        // NullReferenceException.
        string s = latestDBvalues.FirstOrDefault().ToString();
        return s;
    }
}
