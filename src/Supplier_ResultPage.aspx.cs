/*
 * Turns a flight fare search from the supplier endpoint into a master itinerary XML file on disk.
 * GetMaster_SG copies the search parameters into instance fields, maps the cabin class, runs
 * SearchLowFareSearch and saves a usable response under xmlPath. getMasterAirDetails_SG then reads
 * that saved file back through a DataSet and writes MasterAirDetails_SG.xml, with one
 * ItineraryDetails element per Offer. The two steps meet only through the file, so the save must
 * come first and both must build the same file name from the journey type. Each offer's output
 * relies on ExtractAirlineCode, ParseDate, ParseTime and WriteFlightSegment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using zenvoTo;

public class SG_Result
{
    /// <summary>
    /// Plain holder for one flight leg as strings. WriteFlightSegment writes most of these fields,
    /// but it computes TravelTime itself and writes Equipment as NA, so values put in those two
    /// fields do not reach the output.
    /// </summary>
    public class FlightSegment
    {
        public string AirlineCode;
        public string AirlineName;
        public string DepCityCode;
        public string DepCityName;
        public string DepTime;
        public string DepDate;
        public string FlightNo;
        public string ArrCityCode;
        public string ArrCityName;
        public string ArrTime;
        public string ArrDate;
        public string OriginTerminal;
        public string DestinationTerminal;
        public string TravelTime;
        public string Equipment;
        public string BookingCode;
        public string Carrier;
        public string TicketCarrier;
    }

    bool IsFlaxiDate;
    bool IsDirectFlight;
    string jType;
    string momondoFinalMaster;
    string marketingMediaMasterXml;
    string flightBookingRes;

    /// <summary>
    /// Per-search state copied in by GetMaster_SG. Ythcount starts at 0 and is passed on as the
    /// youth count.
    /// </summary>
    int adtCount = 0;
    int chdCount = 0;
    int infCount = 0;
    int Ythcount = 0;
    string landingWebsiteId = "";
    string userHitStr;
    string currencyCode;
    string departCode;
    string AirlineCode;
    string xmlPath;

    string arrivalCode;
    string departDt;
    string websiteId;
    string returnDt;

    string cabinClassCode;
    string landingUrl;

    string cabinCode;

    string DepartType;
    string ReturnType;

    string xmlNameSuffix;

    string cabinCodeStr;

    Markup_Function markup_function = new Markup_Function();
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    CommonFunction commonFunction = new CommonFunction();
    SunsineAPI_MasterXmlFunction sgApi = new SunsineAPI_MasterXmlFunction();

    int addStopCount = 0;

    /// <summary>
    /// Returns "&lt;Success&gt;&lt;/Success&gt;" when the search response was saved and turned into
    /// the master file, and "&lt;faultError&gt;Server error!!&lt;/faultError&gt;" otherwise. The
    /// master file path ends up in momondoFinalMaster, and the fields set here stay on the instance
    /// after the call.
    /// </summary>
    public String GetMaster_SG(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo, bool? isonlyPermittedCarrier = null)
    {
        departCode = DepartCode;
        arrivalCode = ArrivalCode;
        websiteId = accountNo.ToString();

        departDt = DepartDate;
        adtCount = AdtCount;
        chdCount = ChdCount;
        infCount = Infcount;
        returnDt = ReturnDate;

        cabinClassCode = cabinClass;
        landingUrl = System.Configuration.ConfigurationManager.AppSettings["landingUrl"].ToString();
        landingWebsiteId = "websiteId=" + accountNo.ToString();
        userHitStr = userHit;
        jType = journeyType;
        currencyCode = System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString();
        // Maps the cabin code to a name and a one-letter code, so "ECO" gives Economy and Y. Any
        // other code leaves both fields unchanged, which on a new instance means null, and that
        // cabinCode is then passed to the search.
        if (cabinClassCode == "BIZ")
        {
            cabinCode = "Business";
            cabinCodeStr = "J";
        }
        else if (cabinClassCode == "ECO")
        {
            cabinCode = "Economy";
            cabinCodeStr = "Y";
        }
        else if (cabinClassCode == "FST")
        {
            cabinCode = "First";
            cabinCodeStr = "F";
        }
        else if (cabinClassCode == "FLX")
        {
            cabinCode = "PremiumEconomy";
            cabinCodeStr = "P";
        }


        //API FareSearch
        List<string> permittedAirline = null;
        List<string> lstModifyPermittedAirline = null;

        CheckOffline_OnlineFare checkOfflineToOnline = new CheckOffline_OnlineFare();

        var PermittedAirlinesCode_loc = checkOfflineToOnline.FindListOfPermittedAirlinesCode(accountNo, DepartCode, ArrivalCode);

        SunShinesunAPI sunsun = new SunShinesunAPI();

        string CompanyCode = "YOUR_COMPANY_CODE";
        // journeyType goes in unchanged. SearchLowFareSearch maps "R" and "O" only inside itself,
        // while this class keeps testing for "R".
        string fareSearchResponse = sunsun.SearchLowFareSearch(DepartCode, ArrivalCode, AirlineCode, DepartDate, ReturnDate, cabinCode, AdtCount, ChdCount, Infcount, Ythcount, xmlPath, journeyType, IsFlaxiDate, IsDirectFlight, PermittedAirlinesCode_loc, CompanyCode, "travelsite.example");

        // Any response mentioning "errorCode" skips saving and parsing, and the method then
        // returns the fault message.
        flightBookingRes = "<faultError>Server error!!</faultError>";
        if (!fareSearchResponse.ToString().Contains("errorCode"))
        {
            if (fareSearchResponse != "")
            {
                var f = new XmlDocument();
                // LoadXml throws on a response that is not well-formed XML, and nothing in this
                // method catches it, so the exception reaches the caller.
                f.LoadXml(fareSearchResponse);
                // The file name embeds the journey type, so "R" gives
                // SunSineFareSearchReq_RW_Res.xml. getMasterAirDetails_SG reads exactly this name,
                // so the two must change together. Save overwrites an earlier file of the same
                // name.
                f.Save(xmlPath + "/SunSineFareSearchReq_" + journeyType + "W_Res.xml");

                // The master file path comes back through the out argument into
                // momondoFinalMaster. A false result, including one from an exception caught
                // inside, turns into the fault message.
                if (getMasterAirDetails_SG(AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), Ythcount.ToString(), journeyType,
                 xmlPath, out momondoFinalMaster, marketingMediaMasterXml, accountNo, "", "", ""))
                {
                    flightBookingRes = "<Success></Success>";
                }
                else
                    flightBookingRes = "<faultError>Server error!!</faultError>";
            }
        }

        return flightBookingRes;
    }

    /// <summary>
    /// Reads the saved search response and writes one ItineraryDetails element per Offer row into
    /// MasterAirDetails_SG.xml in the same folder. Returns false when there is no Offer table or
    /// any step throws, and true once the file is complete. Of the optional defaults,
    /// defaultEquipment and defaultTerminal feed the FlightSegment fields.
    /// </summary>
    public bool getMasterAirDetails_SG(string Adt, string Chd, string Inf, string Yth, string jType, string xmlPath, out string masterXmlPath,
    string defaultTicketCarrier = "", string defaultEquipment = "",
    string defaultBookingCode = "", string defaultDepartAirlineName = "", string defaultTerminal = "")
    {
        masterXmlPath = "";
        XmlTextWriter xtw = null;

        try
        {
            this.xmlPath = xmlPath;
            this.jType = jType;

            DataSet ds = new DataSet();
            // DataSet infers its tables from the XML, turning each Offer element's attributes into
            // columns of an Offer table. A missing file or malformed XML throws and ends in the
            // catch block.
            ds.ReadXml(xmlPath + "/SunSineFareSearchReq_" + jType + "W_Res.xml");

            if (ds != null && ds.Tables.Contains("Offer"))
            {
                DataTable dtOffers = ds.Tables["Offer"];
                int resCount = dtOffers.Rows.Count;

                string filePath = xmlPath + "/MasterAirDetails_SG.xml";
                // The out value is set before writing starts, so a caller that gets false after
                // this point may still hold a path to a partly written file.
                masterXmlPath = filePath;

                // If an exception is thrown mid-loop, the writer is closed in the catch block and
                // the file is left partly written.
                xtw = new XmlTextWriter(filePath, null);
                xtw.Formatting = Formatting.Indented;
                xtw.WriteStartDocument();
                xtw.WriteStartElement("MasterDetails");

                for (int i = 0; i < resCount; i++)
                {
                    var row = dtOffers.Rows[i];

                    decimal totAmt = 0;
                    decimal adtFare1 = 0;
                    decimal adtTax = 0;

                    // An offer without the attribute (no column, or DBNull) falls back to "0".
                    string adtFare = (dtOffers.Columns.Contains("fltnetpricepp") ? row["fltnetpricepp"] as string : null) ?? "0";
                    string adtTotTaxes = (dtOffers.Columns.Contains("fltSellpricepp") ? row["fltSellpricepp"] as string : null) ?? "0";

                    // decimal.Parse uses the current culture, so "120.50" gives 120.50 where the
                    // decimal separator is a dot. Text it cannot read throws, and the method
                    // returns false.
                    adtFare1 = decimal.Parse(adtFare);
                    // The per-person sell price becomes TotAmount as it stands, so "145.00" writes
                    // 145.00 with no scaling by passenger counts.
                    totAmt = decimal.Parse(adtTotTaxes);

                    xtw.WriteStartElement("ItineraryDetails");
                    // The index is the row position with an sg_ prefix, so the third offer is
                    // sg_2.
                    xtw.WriteAttributeString("index", "sg_" + i.ToString());
                    xtw.WriteElementString("AdtCount", Adt);
                    xtw.WriteElementString("AdtBaseFare", adtFare1.ToString());
                    xtw.WriteElementString("RowAdtBaseFare", adtFare1.ToString());
                    // Taxes and misc fees are written as 0, so the base fare and TotAmount are the
                    // only prices carried over from the offer.
                    xtw.WriteElementString("AdtTaxFees", "0");
                    xtw.WriteElementString("AdtMiscFees", "0");
                    xtw.WriteElementString("AdtPaxType", "ADT");

                    // Counts arrive as strings, so only the exact text "0" selects the empty
                    // branch.
                    if (Chd != "0")
                    {
                        xtw.WriteElementString("ChdCount", Chd);
                        xtw.WriteElementString("ChdBaseFare", "0");
                        xtw.WriteElementString("RowChdBaseFare", "0");
                        xtw.WriteElementString("ChdTaxFees", "0");
                        xtw.WriteElementString("ChdMiscFees", "");
                    }
                    else
                    {
                        xtw.WriteElementString("ChdCount", "");
                        xtw.WriteElementString("ChdBaseFare", "");
                        xtw.WriteElementString("RowChdBaseFare", "");
                        xtw.WriteElementString("ChdTaxFees", "");
                        xtw.WriteElementString("ChdMiscFees", "");
                    }

                    if (Inf != "0")
                    {
                        xtw.WriteElementString("InfCount", Inf);
                        xtw.WriteElementString("InfBaseFare", "0");
                        xtw.WriteElementString("RowInfBaseFare", "0");
                        xtw.WriteElementString("InfTaxFees", "0");
                        xtw.WriteElementString("InfMiscFees", "");
                    }
                    else
                    {
                        xtw.WriteElementString("InfCount", "");
                        xtw.WriteElementString("InfBaseFare", "");
                        xtw.WriteElementString("RowInfBaseFare", "");
                        xtw.WriteElementString("InfTaxFees", "");
                        xtw.WriteElementString("InfMiscFees", "");
                    }

                    xtw.WriteElementString("YthCount", Yth);
                    xtw.WriteElementString("YthBaseFare", "");
                    xtw.WriteElementString("YthTaxFees", "");
                    xtw.WriteElementString("YthMiscFees", "");
                    xtw.WriteElementString("TotAmount", totAmt.ToString());
                    xtw.WriteElementString("RowTotAmount", totAmt.ToString());
                    xtw.WriteElementString("TotAmountMarkup", "");
                    xtw.WriteElementString("markupAmt", "");

                    // Indexing a DataRow by name throws when the column is absent. Every offer
                    // table therefore needs outfltnum, infltnum, depapt, arrapt, outdep, outarr,
                    // indep, inarr, depname, arrname, Refnum and fltsuppcode, or the method
                    // returns false. A DBNull cell becomes an empty string.
                    string outfltnum = row["outfltnum"]?.ToString() ?? "";
                    // The same ICAO-to-IATA lookup runs for each direction. An empty flight number
                    // gives "" and an unknown prefix gives "NA".
                    string airlineCodeDepart = ExtractAirlineCode(outfltnum);

                    string infltnum = row["infltnum"]?.ToString() ?? "";
                    string airlineCodeReturn = ExtractAirlineCode(infltnum);

                    string depApt = row["depapt"]?.ToString() ?? "";
                    string arrApt = row["arrapt"]?.ToString() ?? "";
                    string outDep = row["outdep"]?.ToString() ?? "";
                    string outArr = row["outarr"]?.ToString() ?? "";
                    string inDep = row["indep"]?.ToString() ?? "";
                    string inArr = row["inarr"]?.ToString() ?? "";

                    xtw.WriteElementString("AirlineCode", airlineCodeDepart);
                    xtw.WriteElementString("DepartAirlineCode", airlineCodeDepart);
                    xtw.WriteElementString("TicketCarrier", "");
                    xtw.WriteElementString("DepartAirlineName", airlineCodeDepart);
                    // Each direction is written as a single segment with no stops, and the airline
                    // name fields hold the looked-up code.
                    xtw.WriteElementString("DepartStopCount", "0");
                    xtw.WriteElementString("DepartDepCityCode", depApt);
                    xtw.WriteElementString("DepartArrCityCode", arrApt);
                    xtw.WriteElementString("DepartDepDate", outDep);
                    xtw.WriteElementString("DepartArrDate", outArr);
                    xtw.WriteElementString("Equipment", "");
                    xtw.WriteElementString("DepartBookingCode", "");

                    var departSegments = new List<FlightSegment>()
                    {
                        new FlightSegment
                        {
                            AirlineCode = airlineCodeDepart,
                            AirlineName = airlineCodeDepart,
                            DepCityCode = depApt,
                            DepCityName = row["depname"].ToString(),
                            DepTime = ParseTime(outDep),
                            DepDate = ParseDate(outDep),
                            FlightNo = row["outfltnum"].ToString(),
                            ArrCityCode = arrApt,
                            ArrCityName = row["arrname"].ToString(),
                            ArrTime = ParseTime(outArr),
                            ArrDate = ParseDate(outArr),
                            Equipment = defaultEquipment,
                            OriginTerminal = defaultTerminal,
                            DestinationTerminal = defaultTerminal,
                            TravelTime = ""
                        }
                    };
                    // Writes one DepartPaxRow with Id 0, using Depart-prefixed element names.
                    WriteFlightSegment(xtw, "DepartPaxRow", departSegments, "Depart");

                    // Unlike ParseDate and ParseTime, these parses require exactly dd/MM/yyyy
                    // HH:mm and throw otherwise, which ends the whole method with false. A
                    // departure at 22:30 with arrival at 06:10 the next day gives 7h 40m. Hours
                    // come from the truncated TotalHours, so a 25h 5m flight stays 25h instead of
                    // wrapping.
                    DateTime depTime = DateTime.ParseExact(outDep, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                    DateTime arrTime = DateTime.ParseExact(outArr, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                    TimeSpan dur = arrTime - depTime;
                    string departDuration = string.Format("{0}h {1}m", (int)dur.TotalHours, dur.Minutes);

                    xtw.WriteElementString("DepStopDurationColor", "1");
                    xtw.WriteElementString("DepartDuration", departDuration);
                    string returnDuration = "";

                    // The return leg is written only when jType is exactly "R". Any other value,
                    // including "RT", is handled as one-way.
                    if (jType == "R")
                    {
                        // The return leg reuses the offer's airports in reverse, from arrapt back
                        // to depapt, with the inbound times and flight number.
                        var returnSegments = new List<FlightSegment>()
                        {
                            new FlightSegment
                            {
                                AirlineCode = airlineCodeReturn,
                                AirlineName = airlineCodeReturn,
                                DepCityCode = arrApt,
                                DepCityName = row["arrname"].ToString(),
                                DepTime = ParseTime(inDep),
                                DepDate = ParseDate(inDep),
                                FlightNo = row["infltnum"].ToString(),
                                ArrCityCode = depApt,
                                ArrCityName = row["depname"].ToString(),
                                ArrTime = ParseTime(inArr),
                                ArrDate = ParseDate(inArr),
                                Equipment = defaultEquipment,
                                OriginTerminal = defaultTerminal,
                                DestinationTerminal = defaultTerminal,
                                TravelTime = ""
                            }
                        };
                        WriteFlightSegment(xtw, "ReturnPaxRow", returnSegments, "Return");
                    }
                    else
                    {
                        // One-way itineraries still get an empty ReturnPaxRow, so the element is
                        // present in both cases. The Return* summary elements below are left out
                        // for them.
                        xtw.WriteElementString("ReturnPaxRow", "");
                    }

                    if (jType == "R")
                    {
                        xtw.WriteElementString("ReturnAirlineName", airlineCodeReturn);
                        xtw.WriteElementString("ReturnAirlineCode", airlineCodeReturn);
                        xtw.WriteElementString("ReturnStopCount", "0");
                        xtw.WriteElementString("ReturnDepCityCode", arrApt);
                        xtw.WriteElementString("ReturnArrCityCode", depApt);
                        xtw.WriteElementString("ReturnDepDate", "0");
                        xtw.WriteElementString("ReturnArrDate", "0");
                        xtw.WriteElementString("ReturnBookingCode", "NA");

                        DateTime retDep = DateTime.ParseExact(inDep, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                        DateTime retArr = DateTime.ParseExact(inArr, "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                        TimeSpan retDur = retArr - retDep;
                        returnDuration = string.Format("{0}h {1}m", (int)retDur.TotalHours, retDur.Minutes);
                        xtw.WriteElementString("ReturnDuration", returnDuration);
                    }

                    // MiscDetails holds DepartMiscDetails, then ReturnMiscDetails for round trips,
                    // then the fare elements. Key carries the offer's Refnum, and Group numbers
                    // the leg: 0 outbound and 1 return.
                    xtw.WriteStartElement("MiscDetails");
                    xtw.WriteStartElement("DepartMiscDetails");
                    xtw.WriteAttributeString("Id", "0");
                    xtw.WriteElementString("Key", row["Refnum"].ToString());
                    xtw.WriteElementString("Group", "0");
                    xtw.WriteElementString("DepartureTime", outDep);
                    xtw.WriteElementString("ArrivalTime", outArr);
                    xtw.WriteElementString("FlightTime", "");
                    xtw.WriteElementString("Distance", "");
                    xtw.WriteElementString("ETicketability", "");
                    xtw.WriteElementString("Equipment", "");
                    xtw.WriteElementString("ChangeOfPlane", "false");
                    xtw.WriteElementString("ParticipantLevel", "");
                    xtw.WriteElementString("OptionalServicesIndicator", "");
                    xtw.WriteElementString("AvailabilitySource", "");
                    xtw.WriteElementString("BookingCounts", "");
                    xtw.WriteElementString("BookingCode", "");
                    xtw.WriteElementString("Origin", depApt);
                    xtw.WriteElementString("Destination", arrApt);
                    xtw.WriteElementString("Carrier", row["fltsuppcode"].ToString());
                    xtw.WriteElementString("FlightNumber", outfltnum);
                    xtw.WriteEndElement();

                    if (jType == "R")
                    {
                        xtw.WriteStartElement("ReturnMiscDetails");
                        xtw.WriteAttributeString("Id", "0");
                        xtw.WriteElementString("Key", row["Refnum"].ToString());
                        xtw.WriteElementString("Group", "1");
                        xtw.WriteElementString("DepartureTime", inDep);
                        xtw.WriteElementString("ArrivalTime", inArr);
                        xtw.WriteElementString("Origin", arrApt);
                        xtw.WriteElementString("Destination", depApt);
                        xtw.WriteElementString("Carrier", row["fltsuppcode"].ToString());
                        xtw.WriteElementString("FlightNumber", infltnum);
                        xtw.WriteEndElement();
                    }

                    xtw.WriteElementString("FareRuleKey", "");
                    xtw.WriteElementString("FareInfoRef", "");
                    xtw.WriteElementString("FareType", "PublicFaresOnly");
                    xtw.WriteElementString("FareBasis", "");
                    // Closes MiscDetails, so FareRuleKey through FareBasis sit inside it, while
                    // BrandName and UpSellBrandName belong to ItineraryDetails.
                    xtw.WriteEndElement();

                    xtw.WriteElementString("BrandName", "PublicFaresOnly");
                    xtw.WriteElementString("UpSellBrandName", "");
                    xtw.WriteEndElement();
                }

                // Closes MasterDetails and the document. Close flushes and releases the file so it
                // can be read afterward.
                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Close();
            }
            else
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            // Any failure in reading, parsing or writing lands here. The writer is closed to
            // release the file before returning false.
            if (xtw != null)
                xtw.Close();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads every Offer element, at any depth of the given file, into a new table with one row per
    /// offer. Attributes are renamed to descriptive columns, such as outfltnum to OutboundFlightNum
    /// and fltnetpricepp to NetPricePP. An absent attribute makes the ?. expression yield null for
    /// that cell.
    /// </summary>
    private DataTable ParseOffersFromXml(string xmlFilePath)
    {
        DataTable dt = new DataTable();
        // Define DataTable columns
        dt.Columns.Add("Refnum");
        dt.Columns.Add("OutboundFlightNum");
        dt.Columns.Add("OutboundDepTime");
        dt.Columns.Add("OutboundArrTime");
        dt.Columns.Add("InboundFlightNum");
        dt.Columns.Add("InboundDepTime");
        dt.Columns.Add("InboundArrTime");
        dt.Columns.Add("AirlineOut");
        dt.Columns.Add("AirlineIn");
        dt.Columns.Add("NetPricePP");
        dt.Columns.Add("SellPricePP");

        // Load XML
        XDocument xdoc = XDocument.Load(xmlFilePath);

        // Get all <Offer> elements
        var offers = xdoc.Descendants("Offer");

        foreach (var offer in offers)
        {
            DataRow row = dt.NewRow();

            row["Refnum"] = offer.Attribute("Refnum")?.Value;
            row["OutboundFlightNum"] = offer.Attribute("outfltnum")?.Value;
            row["OutboundDepTime"] = offer.Attribute("outdep")?.Value;
            row["OutboundArrTime"] = offer.Attribute("outarr")?.Value;
            row["InboundFlightNum"] = offer.Attribute("infltnum")?.Value;
            row["InboundDepTime"] = offer.Attribute("indep")?.Value;
            row["InboundArrTime"] = offer.Attribute("inarr")?.Value;
            row["AirlineOut"] = offer.Attribute("outairlinename")?.Value;
            row["AirlineIn"] = offer.Attribute("Inairlinename")?.Value;
            row["NetPricePP"] = offer.Attribute("fltnetpricepp")?.Value;
            row["SellPricePP"] = offer.Attribute("fltSellpricepp")?.Value;

            dt.Rows.Add(row);
        }

        return dt;
    }

    /// <summary>
    /// Segment Ids restart at 0 for each call, so depart and return rows both start at Id 0. The
    /// element names carry the prefix, except the terminal, TravelTime, Equipment and BookingCode elements.
    /// </summary>
    internal static void WriteFlightSegment(XmlTextWriter writer, string elementName,
       List<FlightSegment> segments, string prefix)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            writer.WriteStartElement(elementName);
            writer.WriteAttributeString("Id", i.ToString());

            writer.WriteElementString(prefix + "AirlineCode", s.AirlineCode);
            writer.WriteElementString(prefix + "AirlineName", s.AirlineName);
            writer.WriteElementString(prefix + "DepCityName", s.DepCityName);
            writer.WriteElementString(prefix + "DepCityCode", s.DepCityCode);
            writer.WriteElementString(prefix + "DepTime", s.DepTime);
            writer.WriteElementString(prefix + "DepDate", s.DepDate);
            writer.WriteElementString(prefix + "DepFlightno", s.FlightNo);
            writer.WriteElementString(prefix + "ArrCityName", s.ArrCityName);
            writer.WriteElementString(prefix + "ArrCityCode", s.ArrCityCode);
            writer.WriteElementString(prefix + "ArrTime", s.ArrTime);
            writer.WriteElementString(prefix + "ArrDate", s.ArrDate);
            writer.WriteElementString("OriginTerminal", s.OriginTerminal);
            writer.WriteElementString("DestinationTerminal", s.DestinationTerminal);

            try
            {
                // TravelTime is rebuilt from the strings that ParseDate and ParseTime produced,
                // using invariant day and month names, so 09:15 to 13:40 on the same date gives
                // 265. If either date is empty, or the current culture formatted it with other
                // names, ParseExact throws and TravelTime is 0.
                DateTime dep = DateTime.ParseExact(s.DepDate + " " + s.DepTime, "ddd, dd MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                DateTime arr = DateTime.ParseExact(s.ArrDate + " " + s.ArrTime, "ddd, dd MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

                TimeSpan diff = arr - dep;
                int minutes = (int)diff.TotalMinutes;
                writer.WriteElementString("TravelTime", minutes.ToString());
            }
            catch (Exception ex)
            {

                writer.WriteElementString("TravelTime", "0");
            }
            writer.WriteElementString("Equipment", "NA");
            writer.WriteElementString("BookingCode", s.BookingCode ?? "");
            // Carrier and TicketCarrier appear only when Carrier is set. The segments built in
            // this class leave it null, so both are omitted for them.
            if (s.Carrier != null) { writer.WriteElementString("Carrier", s.Carrier); writer.WriteElementString("TicketCarrier", s.TicketCarrier); }

            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Returns the weekday, day, month name and year in the "ddd, dd MMM yyyy" pattern, and "" for
    /// text it cannot read. TryParse follows the server culture, so a dd/MM value can be read with
    /// day and month swapped, or rejected.
    /// </summary>
    private string ParseDate(string datetime)
    {
        DateTime dt;
        if (DateTime.TryParse(datetime, out dt))
            return dt.ToString("ddd, dd MMM yyyy");
        return "";
    }

    /// <summary>
    /// Returns the 24-hour time, such as 09:15, from the same culture-dependent parse, or "" when
    /// it fails.
    /// </summary>
    private string ParseTime(string datetime)
    {
        DateTime dt;
        if (DateTime.TryParse(datetime, out dt))
            return dt.ToString("HH:mm");
        return "";
    }

    /// <summary>
    /// Takes up to three leading letters of the flight number as an ICAO code and returns the
    /// matching IATA code from Airlines.xml, or "NA" when no Airline entry matches.
    /// </summary>
    public static string ExtractAirlineCode(string fullFlight)
    {
        if (string.IsNullOrEmpty(fullFlight))
            return "";

        int i = 0;
        // Stops at the first non-letter or after three letters, so "ABC123" gives ABC and "XY12"
        // gives XY. A number that starts with a digit gives an empty code.
        while (i < fullFlight.Length && char.IsLetter(fullFlight[i]) && i < 3)
        {
            i++;
        }

        string icaoCode = fullFlight.Substring(0, i);

        // Lookup IATA code from the airlines file
        string resourcePath = @"~/function/Sunshine/Airlines.xml";

        // Server.MapPath needs HttpContext.Current, so this works only inside a web request;
        // outside one, the null context throws. The file is loaded again on every call, which is
        // twice per offer in this class.
        XDocument xdoc = XDocument.Load(System.Web.HttpContext.Current.Server.MapPath(resourcePath));

        var iataCode = xdoc.Descendants("Airline")
                           .Where(x => (string)x.Element("airlineICAO") == icaoCode)
                           .Select(x => (string)x.Element("airlineIATA"))
                           .FirstOrDefault();

        return iataCode ?? "NA";
    }
}
