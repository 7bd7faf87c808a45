/*
 * Runs a low-fare flight search through Vibe_DecompressResult and turns the reply into a flattened
 * MasterDetails XML of itineraries. The XML carries per-passenger fares, per-leg details, layover
 * colour bands and journey durations. GetMaster_tp stores the request in fields, posts the request
 * document and saves the reply under xmlPath, then calls getMasterAirDetails. That method reads
 * the saved reply into a DataSet and writes MasterAirDetailsPre_VB.xml with one ItineraryDetails
 * element per flight. For each flight, GetItinerararyPriceDetails first rebuilds shared per-flight
 * tables that the writer loop then reads, so it must run before the writes for that flight.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Web.UI.WebControls;
using System.Linq;
using System.Xml;
using System.IO;
using System.Configuration;

/*
DepartDate : Date of Journey
ReturnDate : Date of return journey
DepartCode : OriginCity Code ex. MAA, DEL, BLR etc
ArrivalCode : DepartCity Code
journeyType : O - oneway; R - return
AdtCount : Number of adults
ChdCount : Number of children
Infcount : Number of infants
cabinClass : BIZ - Business
             ECO - Economy 
             FST - First
             FLX - Flexible/Premium
xmlPath : Path to generate various API xmls and final result xmls. 
             Final result will be found in this folder as "MasterAirDetailsPre_VB.xml
accountNo : User account ID
*/

public class Vibe_MasterXmlFunction
{
    /// <summary>
    /// Request values stored by GetMaster_tp for the later steps. jType must be set here before
    /// GetItinerararyPriceDetails runs, because that method reads this field rather than the jType
    /// parameter of getMasterAirDetails.
    /// </summary>
    string jType, momondoFinalMaster, marketingMediaMasterXml, flightBookingRes, userHitStr, currencyCode, departCode, arrivalCode, departDt, websiteId, returnDt, cabinClassCode, landingUrl, cabinCode, DepartType, ReturnType, indexIdStr, momondoTotAmt, momondoAirlineCode;
    /// <summary>
    /// Scratch counters for the layover and duration arithmetic, shared by the departure and return
    /// sections; hours, minutes and day are zeroed before each calculation that uses them.
    /// </summary>
    int adtCount = 0, chdCount = 0, infCount = 0, hours, minutes, day, depLayOverTime, retLayOverTime, layOverDepart, layOverReturn, depLayOverMinutes, retLayOverMinutes;
    string landingWebsiteId = "";
    Markup_Function markup_function = new Markup_Function();
    DataSet dataset = new DataSet();
    decimal adtOfflineFare = 0, chdOfflineFare = 0, infOfflineFare = 0;
    bool isOnlineFare = true, isFareVisible = true;
    decimal adtTotFare = 0, chdTotFare = 0, infTotFare = 0;
    int depTravelTime = 0, retTravelTime = 0;
    /// <summary>
    /// dtResultClone, dtOutboundLegsClone, dtInboundLegsClone, dtResults, dtPassenger and dtLeg
    /// point at whole tables of the loaded reply. The others, including dtPriceDetailsClone, hold
    /// the rows of one flight and are rebuilt by GetItinerararyPriceDetails for each itinerary.
    /// </summary>
    DataTable dtOutboundLegs = new DataTable(),
              dtInboundLegs = new DataTable(),
              dtOutboundLegsClone = new DataTable(),
              dtInboundLegsClone = new DataTable(),
              dtResults = new DataTable(),
              dtResultClone = new DataTable(),
              dtPriceDetailsClone = new DataTable(),
              dtPassenger = new DataTable(),
              dtLeg = new DataTable(),
              dtDepartFlight = new DataTable(),
              dtReturnFlight = new DataTable(),
              dtPrice = new DataTable(),
              dtResult = new DataTable();



    /// <summary>
    /// Sets the current thread's culture to en-GB, so the decimal.Parse, decimal ToString,
    /// DateTimeOffset.Parse and "ddd"/"MMM" formatting in this class follow that culture, as long
    /// as they run on the thread that built the instance.
    /// </summary>
    public Vibe_MasterXmlFunction()
    {
        //The below block is to fix the japanese currency issue
        System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
        System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = ci;
        System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
    }

    /// <summary>
    /// To generate result XML file to replace of tpmaster file
    /// </summary>
    /// <param name="DepartDate">depart date</param>
    /// <param name="ReturnDate">reutn date</param>
    /// <param name="DepartCode">depart city code</param>
    /// <param name="ArrivalCode">arrival city code</param>
    /// <param name="cabinClass">class of service</param>
    /// <param name="AdtCount">adult count</param>
    /// <param name="ChdCount">chd count</param>
    /// <param name="Infcount">infant count</param>
    /// <param name="journeyType">trip type</param>
    /// <param name="xmlPath">path of new result xml file</param>
    /// <returns></returns>
    public string GetMaster_tp(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier = null)
    {
        // Each call overwrites the stored request fields, so later steps always see the latest
        // search made on this instance.
        departCode = DepartCode; arrivalCode = ArrivalCode; websiteId = accountNo.ToString(); departDt = DepartDate; adtCount = AdtCount; chdCount = ChdCount; infCount = Infcount; returnDt = ReturnDate;
        // landingUrl comes from the appSettings key of the same name. landingWebsiteId becomes a
        // query-style pair, for example websiteId=123 for account 123.
        cabinClassCode = cabinClass; landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString(); landingWebsiteId = "websiteId=" + accountNo.ToString(); userHitStr = userHit;

        jType = journeyType;
        currencyCode = System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString();
        // Maps the three-letter cabin class to the one-letter code sent to the search; any other
        // value leaves cabinCode as it was, which is null on a new instance.
        if (cabinClassCode == "BIZ") { cabinCode = "B"; }
        else if (cabinClassCode == "ECO") { cabinCode = "E"; }
        else if (cabinClassCode == "FST") { cabinCode = "F"; }
        else if (cabinClassCode == "FLX") { cabinCode = "P"; }
        Vibe_DecompressResult decompress_result = new Vibe_DecompressResult();
        // The search is given the one-letter cabinCode, not the three-letter class.
        decompress_result.SearchLowFareSearch(DepartDate, ReturnDate, DepartCode, ArrivalCode, cabinCode, AdtCount, ChdCount, Infcount, journeyType, xmlPath, accountNo);
        XmlDocument DepartXmlDoc = new XmlDocument();
        // The file name embeds the journey type: "O" gives 01_VB_LowFareSearchReq_OW_Rq.xml and
        // "R" gives 01_VB_LowFareSearchReq_RW_Rq.xml.
        DepartXmlDoc.Load(xmlPath + "/01_VB_LowFareSearchReq_" + journeyType + "W_Rq.xml");
        // Posts the request XML with the "search/flight" argument and keeps the raw reply text.
        string writetext = decompress_result.postXMLData("search/flight", DepartXmlDoc.OuterXml);
        // A reply containing a fault string or an empty reply skips processing. The method then
        // returns the fault message.
        flightBookingRes = "<faultError>Server error!!</faultError>";
        if (!writetext.ToString().Contains("<faultstring>"))
        {
            if (writetext != "")
            {
                XmlDocument XmlString = new XmlDocument();
                // A reply that is not well-formed XML makes LoadXml throw, and this method does
                // not catch it, so the exception reaches the caller.
                XmlString.LoadXml(writetext);
                // Saved under the W_Res.xml name that getMasterAirDetails reads back, so this save
                // must happen before that call.
                XmlString.Save(xmlPath + "/01_VB_LowFareSearchReq_" + journeyType + "W_Res.xml");
                // momondoFinalMaster is filled through the out parameter. A true result with an
                // empty string means the reply had no Leg table, since no document is written
                // then.
                if (getMasterAirDetails(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), journeyType, xmlPath, out momondoFinalMaster, marketingMediaMasterXml, accountNo) == true)
                {
                    if (momondoFinalMaster != "") { flightBookingRes = momondoFinalMaster; }
                    else { flightBookingRes = "<faultError>Server error!!</faultError>"; }
                }
                else
                {
                    flightBookingRes = "<faultError>Server error!!</faultError>";
                }
            }
        }
        return flightBookingRes;
    }

    /// <summary>
    /// Read dataset of complete result in DataSet XML format. convert xmldata into dataset. Find legs, pax details, price etc.
    /// </summary>
    /// <param name="Adt">no. of adults</param>
    /// <param name="Chd">no. of chd</param>
    /// <param name="Inf">no. of inf</param>
    /// <param name="jType">trip type</param>
    /// <param name="xmlPath">path of new result xml file</param>
    /// <param name="accountNo">accountid</param>
    /// <returns></returns>
    private bool getMasterAirDetails(string Adt, string Chd, string Inf, string jType, string xmlPath, out string momondoFinalMaster, string marketingMediaMasterXmlGet, string accountNo)
    {
        // Assigned first because an out parameter must be set on every path, including the
        // exception path.
        momondoFinalMaster = "";
        // Declared outside the try so the catch can close a half-written file.
        XmlTextWriter xtw = null;
        try
        {
            //loading the dataset for result
            dataset = new DataSet();
            // ReadXml infers one table per repeating element of the saved reply, which is why
            // table presence is checked before use.
            dataset.ReadXml(xmlPath + "/01_VB_LowFareSearchReq_" + jType + "W_Res.xml");
            if (!object.Equals(dataset, null))
            {
                // Without a Leg table nothing is written, and the method still returns true with
                // an empty result.
                if (dataset.Tables.Contains("Leg"))
                {
                    // If the reply has no Result table, dtResults keeps whatever it held before;
                    // only return searches filter it.
                    if (dataset.Tables.Contains("Result"))
                        dtResults = dataset.Tables["Result"];
                    // One-way searches take the per-flight result row from the Results table,
                    // while return searches use Result (see GetItinerararyPriceDetails).
                    dtResultClone = dataset.Tables["Results"];
                    dtOutboundLegsClone = dataset.Tables["OutboundLegs"];
                    dtInboundLegsClone = dataset.Tables["InboundLegs"];
                    dtPassenger = dataset.Tables["Passenger"];
                    dtLeg = dataset.Tables["Leg"];
                    //if itenary count exceeds max count of iteneraries use max itenarary count
                    int result_count = Int32.Parse(ConfigurationManager.AppSettings["MaxSolutions"].ToString()) < dataset.Tables["Flight"].Rows.Count ? Int32.Parse(ConfigurationManager.AppSettings["MaxSolutions"].ToString()) : dataset.Tables["Flight"].Rows.Count;
                    // The document is built on disk under xmlPath and read back after closing; a
                    // file of the same name from an earlier search is overwritten.
                    xtw = new XmlTextWriter(xmlPath + "/MasterAirDetailsPre_VB.xml", null);
                    xtw.Formatting = Formatting.Indented;
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement("MasterDetails");
                    // Flight rows are taken in table order, and only the first result_count are
                    // used.
                    for (int i = 0; i <= result_count - 1; i++)
                    {
                        //Build data table for outbound & leg details with flight_id consitiency
                        GetItinerararyPriceDetails(Int32.Parse(dataset.Tables["Flight"].Rows[i]["Flight_Id"].ToString()));
                        xtw.WriteStartElement("ItineraryDetails");
                        // Index values run VB_0, VB_1 and so on, in loop order.
                        xtw.WriteAttributeString("index", "VB_" + i.ToString());
                        decimal tot = 0, baseF = 0, taxF = 0;
                        xtw.WriteStartElement("AdtCount"); xtw.WriteString(Adt); xtw.WriteEndElement();
                        // The adult fare is taken from the first passenger price row, without
                        // filtering on Type. The adult fare therefore relies on the adult row
                        // coming first in dtPrice. Base and tax stay per person, as the feed multiplies
                        // them by the count; only the total is multiplied by the adult count.
                        baseF = decimal.Parse(dtPrice.Rows[0]["BasePrice"].ToString());
                        taxF = decimal.Parse(dtPrice.Rows[0]["Tax"].ToString());
                        // Example: 2 adults at base 100 and tax 20 give tot 240. One child at base
                        // 80 and tax 10 then adds 90, and one infant at base 10 and tax 0 adds 10,
                        // for a TotAmount of 340.
                        tot = (baseF + taxF) * Int32.Parse(Adt);
                        xtw.WriteStartElement("AdtBaseFare"); xtw.WriteString(baseF.ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("RowAdtBaseFare"); xtw.WriteString(baseF.ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("AdtTaxFees"); xtw.WriteString(taxF.ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("AdtMiscFees"); xtw.WriteEndElement();
                        // Counts are compared as text, so only the exact string "0" skips the
                        // child section.
                        if (Chd != "0")
                        {
                            baseF = 0; taxF = 0;
                            // Rows are filtered on Type "Child"; if none exist, CopyToDataTable
                            // throws and the method returns false. Only the first child row's fare
                            // is used, multiplied by the child count.
                            DataTable ChildDt = dtPrice.AsEnumerable().Where(x => x.Field<string>("Type") == "Child").CopyToDataTable();
                            baseF = decimal.Parse(ChildDt.Rows[0]["BasePrice"].ToString());
                            taxF = decimal.Parse(ChildDt.Rows[0]["Tax"].ToString());
                            tot = tot + (baseF + taxF) * Int32.Parse(Chd);
                            xtw.WriteStartElement("ChdCount"); xtw.WriteString(Chd); xtw.WriteEndElement();
                            xtw.WriteStartElement("ChdBaseFare"); xtw.WriteString(baseF.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("RowChdBaseFare"); xtw.WriteString(baseF.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ChdTaxFees"); xtw.WriteString(taxF.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("ChdMiscFees"); xtw.WriteEndElement();
                        }
                        else
                        {
                            xtw.WriteStartElement("ChdCount"); xtw.WriteEndElement();
                            xtw.WriteStartElement("ChdBaseFare"); xtw.WriteEndElement();
                            xtw.WriteStartElement("ChdTaxFees"); xtw.WriteEndElement();
                            xtw.WriteStartElement("ChdMiscFees"); xtw.WriteEndElement();
                        }
                        if (Inf != "0")
                        {
                            xtw.WriteStartElement("InfCount"); xtw.WriteString(Inf); xtw.WriteEndElement();
                            // Same rule as for children, filtered on Type "Infant".
                            DataTable InfantsDt = dtPrice.AsEnumerable().Where(x => x.Field<string>("Type") == "Infant").CopyToDataTable();
                            baseF = 0; taxF = 0;
                            baseF = decimal.Parse(InfantsDt.Rows[0]["BasePrice"].ToString());
                            taxF = decimal.Parse(InfantsDt.Rows[0]["Tax"].ToString());
                            tot = tot + (baseF + taxF) * Int32.Parse(Inf);
                            xtw.WriteStartElement("InfBaseFare"); xtw.WriteString(baseF.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("RowInfBaseFare"); xtw.WriteString(baseF.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("InfTaxFees"); xtw.WriteString(taxF.ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("InfMiscFees"); xtw.WriteEndElement();
                        }
                        else
                        {
                            xtw.WriteStartElement("InfCount"); xtw.WriteEndElement();
                            xtw.WriteStartElement("InfBaseFare"); xtw.WriteEndElement();
                            xtw.WriteStartElement("InfTaxFees"); xtw.WriteEndElement();
                            xtw.WriteStartElement("InfMiscFees"); xtw.WriteEndElement();
                        }
                        // Youth elements are always written empty, since no youth fare is computed
                        // here.
                        xtw.WriteStartElement("YthCount"); xtw.WriteEndElement();
                        xtw.WriteStartElement("YthBaseFare"); xtw.WriteEndElement();
                        xtw.WriteStartElement("YthTaxFees"); xtw.WriteEndElement();
                        xtw.WriteStartElement("YthMiscFees"); xtw.WriteEndElement();
                        // TotAmount and RowTotAmount carry the same total; the markup elements
                        // after them are written empty.
                        xtw.WriteStartElement("TotAmount"); xtw.WriteString(tot.ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("RowTotAmount"); xtw.WriteString(tot.ToString()); xtw.WriteEndElement();

                        xtw.WriteStartElement("TotAmountMarkup"); xtw.WriteEndElement();
                        xtw.WriteStartElement("markupAmt"); xtw.WriteEndElement();
                        // The summary airline and route come from the first and last departure
                        // legs; AirlineCode is the first leg's carrier even when later legs use
                        // another.
                        xtw.WriteStartElement("AirlineCode"); xtw.WriteString(dtDepartFlight.Rows[0]["AirlineCode"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartAirlineCode"); xtw.WriteString(dtDepartFlight.Rows[0]["AirlineCode"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartAirlineName"); xtw.WriteString(dtDepartFlight.Rows[0]["AirlineName"].ToString()); xtw.WriteEndElement();
                        // The stop count is legs minus one: three legs give 2, and a single leg
                        // gives 0.
                        xtw.WriteStartElement("DepartStopCount"); xtw.WriteString((dtDepartFlight.Rows.Count - 1).ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartDepCityCode"); xtw.WriteString(dtDepartFlight.Rows[0]["DepartureAirportCode"].ToString()); xtw.WriteEndElement();
                        // The arrival city field is filled from the last leg's airport code.
                        xtw.WriteStartElement("DepartArrCityCode"); xtw.WriteString((dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["DestinationAirportCode"].ToString())); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartDepDate"); xtw.WriteString(dtDepartFlight.Rows[0]["DepartureTime"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("DepartArrDate"); xtw.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalTime"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("Equipment"); xtw.WriteEndElement();
                        // The booking class is written only if the reply had a Class column;
                        // otherwise the element stays empty.
                        xtw.WriteStartElement("DepartBookingCode"); if (dtDepartFlight.Columns.Contains("Class")) xtw.WriteString(dtDepartFlight.Rows[0]["Class"].ToString()); xtw.WriteEndElement();

                        // layOverDepart counts down the legs still to process, so a gap to the
                        // next leg is computed only while one follows. DepLayoverColor starts
                        // empty for this itinerary.
                        depTravelTime = 0; layOverDepart = dtDepartFlight.Rows.Count; string DepLayoverColor = "";
                        depLayOverTime = 0;
                        depLayOverMinutes = 0;
                        for (int j = 0; j < dtDepartFlight.Rows.Count; j++)
                        {
                            xtw.WriteStartElement("DepartPaxRow");
                            xtw.WriteAttributeString("Id", j.ToString());
                            xtw.WriteStartElement("DepartAirlineCode"); xtw.WriteString(dtDepartFlight.Rows[j]["AirlineCode"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartAirlineName"); xtw.WriteString(dtDepartFlight.Rows[j]["AirlineName"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartDepCityName"); xtw.WriteString(dtDepartFlight.Rows[j]["DepartureAirportName"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartDepCityCode"); xtw.WriteString(dtDepartFlight.Rows[j]["DepartureAirportCode"].ToString()); xtw.WriteEndElement();
                            // The DepartureDate column is parsed only to reformat it as day name,
                            // day, month name and year; the time is written from the separate
                            // DepartureTime column.
                            DateTimeOffset DepartureDate = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["DepartureDate"].ToString());
                            xtw.WriteStartElement("DepartDepTime"); xtw.WriteString(dtDepartFlight.Rows[j]["DepartureTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartDepDate"); xtw.WriteString(DepartureDate.ToString("ddd, dd MMM yyyy")); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartDepFlightno"); xtw.WriteString(dtDepartFlight.Rows[j]["FlightNumber"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartArrCityName"); xtw.WriteString(dtDepartFlight.Rows[j]["DestinationAirportName"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartArrCityCode"); xtw.WriteString(dtDepartFlight.Rows[j]["DestinationAirportCode"].ToString()); xtw.WriteEndElement();
                            DateTimeOffset ArrivalDate = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["ArrivalDate"].ToString());
                            xtw.WriteStartElement("DepartArrTime"); xtw.WriteString(dtDepartFlight.Rows[j]["ArrivalTime"].ToString()); xtw.WriteEndElement();
                            xtw.WriteStartElement("DepartArrDate"); xtw.WriteString(ArrivalDate.ToString("ddd, dd MMM yyyy")); xtw.WriteEndElement();
                            if (dtDepartFlight.Columns.Contains("OriginTerminal")) { xtw.WriteStartElement("OriginTerminal"); xtw.WriteString(dtDepartFlight.Rows[j]["OriginTerminal"].ToString()); xtw.WriteEndElement(); }
                            else { xtw.WriteStartElement("OriginTerminal"); xtw.WriteEndElement(); }
                            if (dtDepartFlight.Columns.Contains("DestinationTerminal")) { xtw.WriteStartElement("DestinationTerminal"); xtw.WriteString(dtDepartFlight.Rows[j]["DestinationTerminal"].ToString()); xtw.WriteEndElement(); }
                            else { xtw.WriteStartElement("DestinationTerminal"); xtw.WriteEndElement(); }
                            xtw.WriteStartElement("TravelTime"); xtw.WriteEndElement();
                            xtw.WriteStartElement("Equipment"); xtw.WriteEndElement();
                            xtw.WriteStartElement("BookingCode"); if (dtDepartFlight.Columns.Contains("Class")) xtw.WriteString(dtDepartFlight.Rows[j]["Class"].ToString()); xtw.WriteEndElement();
                            xtw.WriteEndElement();

                            // For n legs this runs for j = 0 to n-2. With 3 legs, layOverDepart is
                            // 3 and then 2 (gaps computed), then 1 (skipped), so Rows[j + 1]
                            // always exists when read.
                            if (layOverDepart > 1)
                            {
                                // Date and time columns are joined with "T" into an ISO-style
                                // string before parsing, so a gap that crosses midnight is
                                // measured across the date change.
                                DateTimeOffset DepArrivalTime = DateTimeOffset.Parse(dtDepartFlight.Rows[j]["ArrivalDate"].ToString() + "T" + dtDepartFlight.Rows[j]["ArrivalTime"].ToString());
                                DateTimeOffset DepDepartureTime = DateTimeOffset.Parse(dtDepartFlight.Rows[j + 1]["DepartureDate"].ToString() + "T" + dtDepartFlight.Rows[j + 1]["DepartureTime"].ToString());
                                day = 0; hours = 0; minutes = 0;
                                System.TimeSpan diff = DepDepartureTime.Subtract(DepArrivalTime);
                                day = diff.Days;
                                // Whole days are folded into hours: a gap of 1 day 3 hours gives
                                // 27. Hours and minutes are summed separately over all gaps, so
                                // the minute total can exceed 59.
                                if (day > 0) { hours = (day * 24) + diff.Hours; }
                                else { hours = diff.Hours; }
                                depLayOverTime = hours + depLayOverTime;
                                minutes = diff.Minutes;
                                depLayOverMinutes = minutes + depLayOverMinutes;
                            }
                            layOverDepart--;
                        }
                        //Layover duration color: up to 4h, up to 8h, longer
                        try
                        {
                            string depLayOverMin = "";
                            // Overflowing minutes are carried into hours. For example, 90 summed
                            // minutes gives 1.5, so one hour is added to depLayOverTime and
                            // depLayOverMin becomes "30".
                            if (depLayOverMinutes >= 60)
                            {
                                double depMinsToHours = Convert.ToDouble(depLayOverMinutes) / 60;
                                decimal depSaveHours = decimal.Parse(Math.Truncate(depMinsToHours).ToString());
                                decimal depMinsLeft = decimal.Parse(depMinsToHours.ToString()) - depSaveHours;
                                decimal depMinsValue = Math.Floor(depMinsLeft * 60);
                                depLayOverMin = System.Math.Round(depMinsValue, 2).ToString();
                                depLayOverTime = (int)depSaveHours + depLayOverTime;
                            }
                            else
                            {
                                depLayOverMin = depLayOverMinutes.ToString();
                            }
                            if (depLayOverTime != 0)
                            {
                                // The band reads hours and minutes as a decimal built from text.
                                // 2h 45m becomes 2.45 and falls in band 1, 5h 30m becomes 5.30 and
                                // falls in band 2, and 9h 10m becomes 9.10 and falls in band 3.
                                // With zero whole hours the band is 1 whatever the minutes.
                                decimal depLayOverTotal = decimal.Parse(depLayOverTime.ToString() + "." + depLayOverMin);
                                if (depLayOverTotal <= 4) { DepLayoverColor = "1"; }
                                else if (depLayOverTotal > 4 && depLayOverTotal <= 8) { DepLayoverColor = "2"; }
                                else { DepLayoverColor = "3"; }
                            }
                            else { DepLayoverColor = "1"; }
                        }
                        catch (Exception)
                        {
                        }
                        // A failure inside the block above is swallowed and leaves DepLayoverColor
                        // empty, which is what a multi-leg itinerary then writes; a single-leg
                        // itinerary always writes 1.
                        if (dtDepartFlight.Rows.Count > 1)
                        {
                            xtw.WriteStartElement("DepStopDurationColor"); xtw.WriteString(DepLayoverColor); xtw.WriteEndElement();
                        }
                        else { xtw.WriteStartElement("DepStopDurationColor"); xtw.WriteString("1"); xtw.WriteEndElement(); }
                        //Journey duration calculaltion starts here
                        DateTimeOffset JourneyDepDate = DateTimeOffset.Parse(dtDepartFlight.Rows[0]["DepartureDate"].ToString() + "T" + dtDepartFlight.Rows[0]["DepartureTime"].ToString());
                        DateTimeOffset JourneyArrivalDate = DateTimeOffset.Parse(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalDate"].ToString() + "T" + dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["ArrivalTime"].ToString());
                        day = 0; hours = 0; minutes = 0;
                        System.TimeSpan diff1 = JourneyArrivalDate.Subtract(JourneyDepDate);
                        day = diff1.Days;
                        // Example: a first departure at 22:00 and a last arrival at 06:30 the next
                        // day give 8h 30m, while a span of 1 day 2 hours 5 minutes is written as
                        // 26h 5m.
                        if (day > 0) { hours = (day * 24) + diff1.Hours; }
                        else { hours = diff1.Hours; }
                        // The total departure duration is the elapsed time from the first
                        // departure to the last arrival, which already includes the layovers.
                        int departTotalDuration = hours;
                        minutes = diff1.Minutes;
                        string departTotalMin = minutes.ToString();
                        xtw.WriteStartElement("DepartDuration"); xtw.WriteString(departTotalDuration.ToString() + "h " + departTotalMin.ToString() + "m"); xtw.WriteEndElement();
                        //Journey duration calculaltion ends here

                        depTravelTime = 0; layOverDepart = dtReturnFlight.Rows.Count; DepLayoverColor = "";
                        // The return side reuses the departure counters and DepLayoverColor, so
                        // they are zeroed again before the return loop.
                        depLayOverTime = 0;
                        depLayOverMinutes = 0;
                        // Return legs, their colour band and ReturnDuration are written only for
                        // "R"; a one-way itinerary has no Return elements.
                        if (jType == "R")
                        {
                            for (int j = 0; j < dtReturnFlight.Rows.Count; j++)
                            {
                                xtw.WriteStartElement("ReturnPaxRow");
                                xtw.WriteAttributeString("Id", j.ToString());
                                xtw.WriteStartElement("ReturnAirlineCode"); xtw.WriteString(dtReturnFlight.Rows[j]["AirlineCode"].ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("ReturnAirlineName"); xtw.WriteString(dtReturnFlight.Rows[j]["AirlineName"].ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("ReturnDepCityName"); xtw.WriteString(dtReturnFlight.Rows[j]["DepartureAirportName"].ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("ReturnDepCityCode"); xtw.WriteString(dtReturnFlight.Rows[j]["DepartureAirportCode"].ToString()); xtw.WriteEndElement();
                                DateTimeOffset Return_DepartureDate = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["DepartureDate"].ToString());
                                xtw.WriteStartElement("ReturnDepTime"); xtw.WriteString(dtReturnFlight.Rows[j]["DepartureTime"].ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("ReturnDepDate"); xtw.WriteString(Return_DepartureDate.ToString("ddd, dd MMM yyyy")); xtw.WriteEndElement();
                                xtw.WriteStartElement("ReturnDepFlightno"); xtw.WriteString(dtReturnFlight.Rows[j]["FlightNumber"].ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("ReturnArrCityName"); xtw.WriteString(dtReturnFlight.Rows[j]["DestinationAirportName"].ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("ReturnArrCityCode"); xtw.WriteString(dtReturnFlight.Rows[j]["DestinationAirportCode"].ToString()); xtw.WriteEndElement();
                                DateTimeOffset Return_ArrivalDate = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["ArrivalDate"].ToString());
                                xtw.WriteStartElement("ReturnArrTime"); xtw.WriteString(dtReturnFlight.Rows[j]["ArrivalTime"].ToString()); xtw.WriteEndElement();
                                xtw.WriteStartElement("ReturnArrDate"); xtw.WriteString(Return_ArrivalDate.ToString("ddd, dd MMM yyyy")); xtw.WriteEndElement();
                                if (dtReturnFlight.Columns.Contains("OriginTerminal")) { xtw.WriteStartElement("OriginTerminal"); xtw.WriteString(dtReturnFlight.Rows[j]["OriginTerminal"].ToString()); xtw.WriteEndElement(); }
                                else { xtw.WriteStartElement("OriginTerminal"); xtw.WriteEndElement(); }
                                if (dtReturnFlight.Columns.Contains("DestinationTerminal")) { xtw.WriteStartElement("DestinationTerminal"); xtw.WriteString(dtReturnFlight.Rows[j]["DestinationTerminal"].ToString()); xtw.WriteEndElement(); }
                                else { xtw.WriteStartElement("DestinationTerminal"); xtw.WriteEndElement(); }
                                xtw.WriteStartElement("TravelTime"); xtw.WriteEndElement();
                                xtw.WriteStartElement("Equipment"); xtw.WriteEndElement();
                                xtw.WriteStartElement("BookingCode"); if (dtReturnFlight.Columns.Contains("Class")) xtw.WriteString(dtReturnFlight.Rows[j]["Class"].ToString()); xtw.WriteEndElement();
                                xtw.WriteEndElement();

                                // Same countdown as the departure loop, driven by the return leg
                                // count.
                                if (layOverDepart > 1)
                                {
                                    DateTimeOffset RetArrivalTime = DateTimeOffset.Parse(dtReturnFlight.Rows[j]["ArrivalDate"].ToString() + "T" + dtReturnFlight.Rows[j]["ArrivalTime"].ToString());
                                    DateTimeOffset RetDepartureTime = DateTimeOffset.Parse(dtReturnFlight.Rows[j + 1]["DepartureDate"].ToString() + "T" + dtReturnFlight.Rows[j + 1]["DepartureTime"].ToString());
                                    day = 0; hours = 0; minutes = 0;
                                    System.TimeSpan diff5 = RetDepartureTime.Subtract(RetArrivalTime);
                                    day = diff5.Days;
                                    if (day > 0) { hours = (day * 24) + diff5.Hours; }
                                    else { hours = diff5.Hours; }
                                    depLayOverTime = hours + depLayOverTime;
                                    minutes = diff5.Minutes;
                                    depLayOverMinutes = minutes + depLayOverMinutes;
                                }
                                layOverDepart--;
                            }
                            //Layover duration color: up to 4h, up to 8h, longer
                            try
                            {
                                string retLayOverMin = "";
                                // Same minute carry and banding as the departure side, written to
                                // RetStopDurationColor.
                                if (depLayOverMinutes >= 60)
                                {
                                    double retMinsToHours = Convert.ToDouble(depLayOverMinutes) / 60;
                                    decimal retSaveHours = decimal.Parse(Math.Truncate(retMinsToHours).ToString());
                                    decimal retMinsLeft = decimal.Parse(retMinsToHours.ToString()) - retSaveHours;
                                    decimal retMinsValue = Math.Floor(retMinsLeft * 60);
                                    retLayOverMin = System.Math.Round(retMinsValue, 2).ToString();
                                    depLayOverTime = (int)retSaveHours + depLayOverTime;
                                }
                                else
                                {
                                    retLayOverMin = depLayOverMinutes.ToString();
                                }
                                if (depLayOverTime != 0)
                                {
                                    decimal retLayOverTotal = decimal.Parse(depLayOverTime.ToString() + "." + retLayOverMin);
                                    if (retLayOverTotal <= 4) { DepLayoverColor = "1"; }
                                    else if (retLayOverTotal > 4 && retLayOverTotal <= 8) { DepLayoverColor = "2"; }
                                    else { DepLayoverColor = "3"; }
                                }
                                else { DepLayoverColor = "1"; }
                            }
                            catch (Exception)
                            {
                            }
                            if (dtReturnFlight.Rows.Count > 1) { xtw.WriteStartElement("RetStopDurationColor"); xtw.WriteString(DepLayoverColor); xtw.WriteEndElement(); }
                            else { xtw.WriteStartElement("RetStopDurationColor"); xtw.WriteString("1"); xtw.WriteEndElement(); }

                            //Journey duration calculaltion starts here
                            int returnTotalDuration = 0;
                            string returnTotalMin = "";
                            // The return duration is the elapsed time from the first return
                            // departure to the last arrival, which already includes the layovers.
                            DateTimeOffset ReturnJourneyDepDate = DateTimeOffset.Parse(dtReturnFlight.Rows[0]["DepartureDate"].ToString() + "T" + dtReturnFlight.Rows[0]["DepartureTime"].ToString());
                            DateTimeOffset ReturnJourneyArrivalDate = DateTimeOffset.Parse(dtReturnFlight.Rows[dtReturnFlight.Rows.Count - 1]["ArrivalDate"].ToString() + "T" + dtReturnFlight.Rows[dtReturnFlight.Rows.Count - 1]["ArrivalTime"].ToString());
                            day = 0; hours = 0; minutes = 0;
                            System.TimeSpan diff2 = ReturnJourneyArrivalDate.Subtract(ReturnJourneyDepDate);
                            day = diff2.Days;
                            if (day > 0) { hours = (day * 24) + diff2.Hours; }
                            else { hours = diff2.Hours; }
                            returnTotalDuration = hours;
                            minutes = diff2.Minutes;
                            returnTotalMin = minutes.ToString();
                            xtw.WriteStartElement("ReturnDuration"); xtw.WriteString(returnTotalDuration.ToString() + "h " + returnTotalMin.ToString() + "m"); xtw.WriteEndElement();
                            //Journey duration calculaltion ends here
                        }
                        // Writes an XML comment node ahead of the MiscDetails block.
                        xtw.WriteComment("Misc Details");
                        xtw.WriteStartElement("MiscDetails");
                        xtw.WriteStartElement("DepartMiscDetails");
                        xtw.WriteAttributeString("Id", "0");
                        // The departure key is the Result column for one-way replies and the first
                        // row's Result_Text for return replies. The return key below comes from
                        // the second row's Result_Text, so a return itinerary with fewer than two
                        // result rows makes the method return false.
                        xtw.WriteStartElement("Key"); xtw.WriteString(jType == "O" ? dtResult.Rows[0]["Result"].ToString() : dtResult.Rows[0]["Result_Text"].ToString()); xtw.WriteEndElement();
                        xtw.WriteEndElement();
                        if (jType == "R")
                        {
                            xtw.WriteStartElement("ReturnMiscDetails");
                            xtw.WriteAttributeString("Id", "0");
                            xtw.WriteStartElement("Key"); xtw.WriteString(jType == "O" ? dtResult.Rows[0]["Result"].ToString() : dtResult.Rows[1]["Result_Text"].ToString()); xtw.WriteEndElement();
                            xtw.WriteEndElement();
                        }
                        // FareRuleKey is the ID column of this itinerary's Flight row; the
                        // remaining fare elements stay empty.
                        xtw.WriteStartElement("FareRuleKey"); xtw.WriteString(dataset.Tables["Flight"].Rows[i]["ID"].ToString()); xtw.WriteEndElement();
                        xtw.WriteStartElement("FareInfoRef"); xtw.WriteEndElement();
                        xtw.WriteStartElement("FareType"); xtw.WriteEndElement();
                        xtw.WriteStartElement("FareBasis"); xtw.WriteEndElement();
                        // Closes MiscDetails, and the next line closes ItineraryDetails.
                        xtw.WriteEndElement();
                        xtw.WriteEndElement();
                    }
                    // Closes MasterDetails. The writer is closed before the file is read back, so
                    // the read sees the flushed document.
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Close();
                    // The whole document text becomes the method's result through the out
                    // parameter.
                    momondoFinalMaster = File.ReadAllText(xmlPath + "/MasterAirDetailsPre_VB.xml");
                }
            }
        }
        catch (Exception)
        {
            // Any exception while building, such as a parse error, a missing column or no matching
            // rows, closes the partial file and returns false. momondoFinalMaster then stays
            // empty.
            if (xtw != null)
                xtw.Close();
            return false;
        }
        // The method returns true when no exception was raised above.
        return true;
    }

    /// <summary>
    /// Fills the per-flight tables for one Flight id: dtResult, the departure legs with their
    /// passenger prices, and for return searches the return legs. It reads the jType field and the
    /// whole tables set by getMasterAirDetails, so it works only after those are loaded.
    /// </summary>
    private void GetItinerararyPriceDetails(Int32 resultId)
    {

        // Fresh tables first, so a one-way search leaves dtReturnFlight empty instead of keeping
        // the previous itinerary's legs.
        dtResult = new DataTable();
        dtDepartFlight = new DataTable();
        dtReturnFlight = new DataTable();
        // One-way results filter the Results table by Flight_Id, while return results filter
        // Result by Results_Id using the same id value. CopyToDataTable throws when nothing
        // matches, which the caller turns into false.
        if (jType == "O")
            dtResult = dtResultClone.AsEnumerable().Where(x => x.Field<Int32>("Flight_Id") == resultId).CopyToDataTable();
        else
            dtResult = dtResults.AsEnumerable().Where(x => x.Field<Int32>("Results_Id") == resultId).CopyToDataTable();
        dtOutboundLegs = dtOutboundLegsClone.AsEnumerable().Where(x => x.Field<Int32>("Flight_Id") == resultId).CopyToDataTable();
        // Three joins chain here. Leg rows matched on OutboundLegs_Id give the departure legs, and
        // PriceDetails rows on the same key give this flight's price blocks. Passenger rows whose
        // PriceBreakdown_Id equals a PriceDetails_Id give the per-passenger fares read by the
        // writer.
        if (dtOutboundLegs.Rows.Count > 0)
        {
            //Departure flight details table
            dtDepartFlight = (from e1 in dtLeg.AsEnumerable() join e2 in dtOutboundLegs.AsEnumerable() on e1.Field<Nullable<Int32>>("OutboundLegs_Id") equals e2.Field<Nullable<Int32>>("OutboundLegs_Id") select e1).CopyToDataTable();
            //Price details corresponding to flights table
            dtPriceDetailsClone = (from e1 in dataset.Tables["PriceDetails"].AsEnumerable() join e2 in dtOutboundLegs.AsEnumerable() on e1.Field<Nullable<Int32>>("OutboundLegs_Id") equals e2.Field<Nullable<Int32>>("OutboundLegs_Id") select e1).CopyToDataTable();
            //Price breakdown details for each pax table
            dtPrice = (from e1 in dtPriceDetailsClone.AsEnumerable() join e2 in dtPassenger.AsEnumerable() on e1.Field<Nullable<Int32>>("PriceDetails_Id") equals e2.Field<Nullable<Int32>>("PriceBreakdown_Id") select e2).CopyToDataTable();
        }
        if (jType == "R")
        {
            // Return legs are matched the same way through InboundLegs_Id, while price rows come
            // only from the outbound side.
            dtInboundLegs = dtInboundLegsClone.AsEnumerable().Where(x => x.Field<Int32>("Flight_Id") == resultId).CopyToDataTable();
            if (dtInboundLegs.Rows.Count > 0)
            {
                //Return flight details table
                dtReturnFlight = (from e1 in dtLeg.AsEnumerable() join e2 in dtInboundLegs.AsEnumerable() on e1.Field<Nullable<Int32>>("InboundLegs_Id") equals e2.Field<Nullable<Int32>>("InboundLegs_Id") select e1).CopyToDataTable();
            }
        }
    }
}
