/*
 * Turns a saved fare-search response into a flat master itinerary file. It reads
 * SunSineFareSearchReq_RW_Res.xml from a given folder and writes MasterAirDetails_SG.xml in the
 * same folder, with one ItineraryDetails element per Offer row. Each element holds passenger
 * counts, per-person fares, carrier, airports and dates. The constructor fixes the thread culture
 * to en-GB, which governs how getMasterAirDetails_SG parses and prints decimals. That method
 * assigns the xmlPath and jType fields and reports success through its return value and out path.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Web;
using System.Xml;
using zenvoTo;

public class SunsineAPI_MasterXmlFunction
{
    DataSet dataset = new DataSet();
    bool IsFlaxiDate;
    bool IsDirectFlight;
    string jType;
    Markup_Function markup_function = new Markup_Function();
    CheckOffline_OnlineFare offlineToOnline = new CheckOffline_OnlineFare();
    string momondoFinalMaster;
    CommonFunction commonFunction = new CommonFunction();
    string marketingMediaMasterXml;
    string flightBookingRes;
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
    int adtCount = 0;
    int chdCount = 0;
    int infCount = 0;
    int Ythcount = 0;
    string landingWebsiteId = "";
    string cabinCodeStr;
    /// <summary>
    /// Sets both culture and UI culture to en-GB, so decimal.Parse and decimal.ToString in
    /// getMasterAirDetails_SG use '.' as the decimal separator. For example, "1234.50" parses to
    /// 1234.50 and prints back the same way.
    /// </summary>
    public SunsineAPI_MasterXmlFunction()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        CultureInfo culture;
        culture = System.Globalization.CultureInfo.CreateSpecificCulture("en-GB");
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
    }


    /// <summary>
    /// Returns true only when the source file was read, had an Offer table, and every row was
    /// written without an exception. masterXmlPath is cleared first so the out value is assigned on
    /// every path. If a failure happens after the path is set, it can still hold the path even
    /// though false is returned.
    /// </summary>
    public bool getMasterAirDetails_SG(string Adt, string Chd, string Inf, string Yth, string jType, string xmlPath, out string masterXmlPath, string defaultTicketCarrier = "", string defaultEquipment = "", string defaultBookingCode = "", string defaultDepartAirlineName = "", string defaultTerminal = "")
    {
        masterXmlPath = "";
        try
        {
            this.xmlPath = xmlPath;
            this.jType = jType;

            DataSet dataset = new DataSet();
            // ReadXml infers tables from element names, so the Offer table exists only if the
            // response contains Offer elements. A missing or malformed file throws and ends in the
            // catch, which returns false.
            dataset.ReadXml(xmlPath + "/SunSineFareSearchReq_RW_Res.xml");
            if (dataset != null && dataset.Tables.Contains("Offer"))
            {
                DataTable Dt_Offer = dataset.Tables["Offer"];
                int OfferCount = Dt_Offer.Rows.Count;

                masterXmlPath = xmlPath + "/MasterAirDetails_SG.xml";
                // A null encoding makes XmlTextWriter write UTF-8. Any existing
                // MasterAirDetails_SG.xml at this path is overwritten.
                XmlTextWriter xmlTextWriter = new XmlTextWriter(masterXmlPath, null);
                xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                xmlTextWriter.WriteStartDocument();
                xmlTextWriter.WriteStartElement("MasterDetails");
                for (int i = 0; i < OfferCount; i++)
                {
                    DataRow Dr_Offer = Dt_Offer.Rows[i];

                    decimal ItineraryTotalFarePP = 0;
                    decimal ItineraryBaseFarePP = 0;
                    decimal ItineraryTaxFarePP = 0;

                    // A missing column, or a value that is not a string (such as DBNull), falls
                    // back to "0". Despite the variable name, the net price per person becomes the
                    // base fare.
                    string TaxFarePP = (Dt_Offer.Columns.Contains("fltnetpricepp") ? Dr_Offer["fltnetpricepp"] as string : null) ?? "0";
                    string Totalfare = (Dt_Offer.Columns.Contains("fltSellpricepp") ? Dr_Offer["fltSellpricepp"] as string : null) ?? "0";

                    // decimal.Parse throws on non-numeric text, such as "12,5x". That throw
                    // abandons the whole file and returns false.
                    ItineraryBaseFarePP = decimal.Parse(TaxFarePP);
                    ItineraryTotalFarePP = decimal.Parse(Totalfare);


                    xmlTextWriter.WriteStartElement("ItineraryDetails");
                    // The index comes from the row position, so rows 0 and 1 become "SG0" and
                    // "SG1".
                    xmlTextWriter.WriteAttributeString("index", "SG" + i.ToString());
                    
                    xmlTextWriter.WriteElementString("AdtCount", Adt);
                    // Base fare and its Row copy hold the same net price, and adult tax is fixed
                    // at "0". The gap between sell price and net price is therefore written only
                    // through TotAmount, never as tax.
                    xmlTextWriter.WriteElementString("AdtBaseFare", ItineraryBaseFarePP.ToString());
                    xmlTextWriter.WriteElementString("RowAdtBaseFare", ItineraryBaseFarePP.ToString());
                    xmlTextWriter.WriteElementString("AdtTaxFees", "0");
                    xmlTextWriter.WriteElementString("AdtMiscFees", "");
                    xmlTextWriter.WriteElementString("AdtPaxType", "ADT");
                    // This is a plain string comparison, so only exactly "0" takes the empty
                    // branch. For example, Chd "2" writes a count of 2 with zero fares, while "0"
                    // writes empty elements, keeping the same element set either way.
                    if (Chd != "0")
                    {
                        xmlTextWriter.WriteElementString("ChdCount", Chd);
                        xmlTextWriter.WriteElementString("ChdBaseFare", "0");
                        xmlTextWriter.WriteElementString("RowChdBaseFare", "0");
                        xmlTextWriter.WriteElementString("ChdTaxFees", "0");
                        xmlTextWriter.WriteElementString("ChdMiscFees", "");
                    }
                    else
                    {
                        xmlTextWriter.WriteElementString("ChdCount", "");
                        xmlTextWriter.WriteElementString("ChdBaseFare", "");
                        xmlTextWriter.WriteElementString("RowChdBaseFare", "");
                        xmlTextWriter.WriteElementString("ChdTaxFees", "");
                        xmlTextWriter.WriteElementString("ChdMiscFees", "");
                    }
                    // Infants follow the same rule as children: a count other than "0" gets zero
                    // fares, otherwise every infant element is left empty.
                    if (Inf != "0")
                    {
                        xmlTextWriter.WriteElementString("InfCount", Inf);
                        xmlTextWriter.WriteElementString("InfBaseFare", "0");
                        xmlTextWriter.WriteElementString("RowInfBaseFare", "0");
                        xmlTextWriter.WriteElementString("InfTaxFees", "0");
                        xmlTextWriter.WriteElementString("InfMiscFees", "");

                    }
                    else
                    {
                        xmlTextWriter.WriteElementString("InfCount", "");
                        xmlTextWriter.WriteElementString("InfBaseFare", "");
                        xmlTextWriter.WriteElementString("RowInfBaseFare", "");
                        xmlTextWriter.WriteElementString("InfTaxFees", "");
                        xmlTextWriter.WriteElementString("InfMiscFees", "");
                    }
                    // Youth count is copied as passed, even "0", and youth fares are always empty.
                    xmlTextWriter.WriteElementString("YthCount", Yth);
                    xmlTextWriter.WriteElementString("YthBaseFare", "");
                    xmlTextWriter.WriteElementString("YthTaxFees", "");
                    xmlTextWriter.WriteElementString("YthMiscFees", "");
                    // TotAmount and RowTotAmount both carry the per-person sell price, while the
                    // markup fields start empty.
                    xmlTextWriter.WriteElementString("TotAmount", ItineraryTotalFarePP.ToString());
                    xmlTextWriter.WriteElementString("RowTotAmount", ItineraryTotalFarePP.ToString());
                    xmlTextWriter.WriteElementString("TotAmountMarkup", "");
                    xmlTextWriter.WriteElementString("markupAmt", "");

                    // The DataRow indexer throws if a column such as fltsuppcode is absent from
                    // the inferred table. That aborts the file and returns false.
                    string Carrier = Dr_Offer["fltsuppcode"]?.ToString() ?? "";
                    string Boardpt = Dr_Offer["depapt"]?.ToString() ?? "";
                    string Offpt = Dr_Offer["arrapt"]?.ToString() ?? "";
                    string DepartureDateTime = Dr_Offer["outdep"]?.ToString() ?? "";
                    string ArrivalDateTime = Dr_Offer["outarr"]?.ToString() ?? "";
                    string RetDepartureDateTime = Dr_Offer["indep"]?.ToString() ?? "";
                    string RetArrivalDateTime = Dr_Offer["inarr"]?.ToString() ?? "";

                    xmlTextWriter.WriteElementString("AirlineCode", Carrier);
                    xmlTextWriter.WriteElementString("DepartAirlineCode", Carrier);
                    xmlTextWriter.WriteElementString("TicketCarrier", "");
                    xmlTextWriter.WriteElementString("DepartAirlineName", Dr_Offer["outairlinename"]?.ToString() ?? "");
                    // Stop count is always "0", and the durations written below are fixed at "0h
                    // 0m" rather than computed from the dates.
                    xmlTextWriter.WriteElementString("DepartStopCount", "0");
                    xmlTextWriter.WriteElementString("DepartDepCityCode", Boardpt);
                    xmlTextWriter.WriteElementString("DepartArrCityCode", Offpt);
                    xmlTextWriter.WriteElementString("DepartDepDate", DepartureDateTime);
                    xmlTextWriter.WriteElementString("DepartArrDate", ArrivalDateTime);
                    xmlTextWriter.WriteElementString("Equipment", "");
                    xmlTextWriter.WriteElementString("DepartBookingCode", "");
                    // This uses the jType parameter, and only "R" fills the return leg. The return
                    // leg reverses the outbound airports, so depapt LHR and arrapt DXB give
                    // ReturnDepCityCode DXB and ReturnArrCityCode LHR, with dates taken from indep
                    // and inarr.
                    if (jType == "R")
                    {
                        xmlTextWriter.WriteElementString("ReturnDepCityCode", Offpt);
                        xmlTextWriter.WriteElementString("ReturnArrCityCode", Boardpt);
                        xmlTextWriter.WriteElementString("ReturnDepDate", RetDepartureDateTime);
                        xmlTextWriter.WriteElementString("ReturnArrDate", RetArrivalDateTime);
                    }
                    else
                    {
                        xmlTextWriter.WriteElementString("ReturnDepCityCode", "");
                        xmlTextWriter.WriteElementString("ReturnArrCityCode", "");
                        xmlTextWriter.WriteElementString("ReturnDepDate", "");
                        xmlTextWriter.WriteElementString("ReturnArrDate", "");
                    }

                    xmlTextWriter.WriteElementString("DepartPaxRow", "");
                    xmlTextWriter.WriteElementString("DepStopDurationColor", "1");
                    xmlTextWriter.WriteElementString("DepartDuration", "0h 0m");
                    xmlTextWriter.WriteElementString("ReturnPaxRow", "");
                    xmlTextWriter.WriteElementString("RetStopDurationColor", "1");
                    xmlTextWriter.WriteElementString("ReturnDuration", "0h 0m");
                    xmlTextWriter.WriteEndElement();

                }
                // Closing the root element and the writer completes the document on disk. An Offer
                // table with zero rows still yields a valid, empty MasterDetails file and a true
                // result.
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteEndDocument();
                xmlTextWriter.Close();
            }
            else
            {
                // With no Offer table, no output file is created.
                return false;
            }
        }
        catch (Exception)
        {
            // Every failure, whether reading, parsing or writing, collapses into false, so the
            // caller cannot tell which one occurred.
            return false;
             
        }
        return true;
    }
}
