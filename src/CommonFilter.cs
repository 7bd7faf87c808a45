/*
 * Builds a priced flight list for one search by reading a supplier's master flight XML into a
 * DataSet and writing a new MasterAirDetails_<apiType>.xml in the same folder. GetCommonFilter
 * walks the ItineraryDetails rows by index and gathers each itinerary's departure segments, return
 * segments and misc rows by their nested ids. It hides an itinerary when its segments mix airlines
 * or hit a blocked code share. It then picks the online price plus markup or a cheaper offline
 * fare and writes one ItineraryDetails element. The instance fields carry state between these
 * steps and across loop iterations, so one call should finish before the instance is used again.
 */
using System;
using System.Data;
using System.Collections;
using System.Linq;
using System.Xml;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using zenvoTo;

/// <summary>
/// Holds the working tables, fare totals and markup results as instance fields. The loop in
/// GetCommonFilter reassigns them for each itinerary, and some keep their last value into the next
/// one.
/// </summary>
public class CommonFilter
{
    
    /// <summary>
    /// Gets the whole input file. ReadXml infers nested elements as related tables with
    /// auto-numbered *_Id columns starting at 0, which is why the loop can match rows to
    /// ItineraryDetails by the loop index.
    /// </summary>
    DataSet dsMasterXml = new DataSet();
    int retTravelTime = 0;
    /// <summary>
    /// Starts as "O" and becomes "R" only when an itinerary has return segments. Everything
    /// return-specific below (misc rows, ReturnDuration, offline return arguments) is gated on the
    /// exact value "R".
    /// </summary>
    string jType = "O";
    /// <summary>
    /// Set from the first departure segment only while isSameJourneyAirline is "1". Every later
    /// departure and return segment of the same itinerary is compared against it.
    /// </summary>
    string SameJourneyAirline = "";
    string AdtPaxType = string.Empty;
    /// <summary>
    /// Starts empty, so a search file with no ReturnPaxRow table makes every return loop below run
    /// zero times.
    /// </summary>
    DataTable dtReturnFlight = new DataTable();
    DataTable dtDepartFlight = new DataTable();
    DataTable dtItineraryDetails = new DataTable();
    DataTable dtDepartMiscDetails = new DataTable();
    DataTable dtReturnMiscDetails = new DataTable();
    DataTable dtMiscDetails = new DataTable();
    /// <summary>
    /// Reset to true at the top of each itinerary. The offline check and the later price comparison
    /// can change it, and it then picks both the index prefix and which fare block gets written.
    /// </summary>
    bool isOnlineFare = true;
    /// <summary>
    /// Cleared by the same-airline and code-share checks. A false value skips the itinerary
    /// entirely, so no element is written for it.
    /// </summary>
    bool isFareVisible = true;
    /// <summary>
    /// Passed by ref to ConvertOffline_Online, which may fill them. They are only used when that
    /// call reports an offline fare.
    /// </summary>
    decimal adtOfflineFare = 0;
    decimal chdOfflineFare = 0;
    decimal infOfflineFare = 0;
    /// <summary>
    /// Per passenger type base fare plus tax for the current itinerary, passed to the markup call.
    /// They are assigned only when the matching count is present, so otherwise they keep the value
    /// from an earlier itinerary, or zero.
    /// </summary>
    decimal adtTotFare = 0;
    decimal chdTotFare = 0;
    decimal infTotFare = 0;
    /// <summary>
    /// Filled by ref from getTotalMarkupWithMarkupType. They are written as the Misc fees in the
    /// online block and summed for the offline comparison.
    /// </summary>
    decimal adtMarkup = 0;
    decimal chdMarkup = 0;
    decimal infMarkup = 0;
    /// <summary>
    /// Total markup returned by getTotalMarkupWithMarkupType. It is added to the supplier TotAmount
    /// in the online block.
    /// </summary>
    decimal totalMarkup = 0.00m;
    Markup_Function markup_function = new Markup_Function();
    ExceptionHandler exception = new ExceptionHandler();
    DataTable dtAirlineCodeShare = new DataTable();
    /// <summary>
    /// The part of getCountryName's result after the first hyphen, or "0" when that result is
    /// empty. It is passed to the markup call.
    /// </summary>
    string countryStr;
    /// <summary>
    /// The index attribute of the ItineraryDetails element being written, built from apiType or
    /// "db_" and the loop index.
    /// </summary>
    string indexIdStr;

    public CommonFilter()
    {
     
    }
    /// <summary>
    /// Reads the supplier file for apiType from xmlPath, filters and prices each itinerary, and
    /// writes MasterAirDetails_&lt;apiType&gt;.xml. Adt, Chd and Inf are passenger counts as
    /// strings and must parse as integers. Any exception stops the rest of the run, is only logged
    /// through the outer catch, and can leave a partly written output file.
    /// </summary>
    public void GetCommonFilter(string departCode, string arrivalCode, string departDt, string returnDt, string cabinCode, string Adt, string Chd, string Inf, string apiType, string xmlPath, string userHit, string accountNo)
    {
        try
        {
            // The country is looked up for the arrival code. With a value such as "A-B", the split
            // below keeps "B", so the result must contain a hyphen.
            countryStr = markup_function.getCountryName(arrivalCode);
            if (countryStr != "")
            {
                countryStr = countryStr.Split('-')[1].ToString();
            }
            else
                countryStr = "0";

            // VB, BR, CB and MY read a "Pre" file, while SG reads MasterAirDetails_SG.xml, the
            // same name the writer below opens. The file is loaded into memory before the writer
            // creates it again. Any other apiType reads nothing, so the ItineraryDetails lookup
            // later throws and is logged.
            if (apiType == "VB")
            {
                dsMasterXml.ReadXml(xmlPath + "/MasterAirDetailsPre_VB.xml");
            }
            if (apiType == "BR")
            {
                dsMasterXml.ReadXml(xmlPath + "/MasterAirDetailsPre_BR.xml");
            }
            if (apiType == "CB")
            {
                dsMasterXml.ReadXml(xmlPath + "/MasterAirDetailsPre_CB.xml");
            }
            if (apiType == "MY")
            {
                dsMasterXml.ReadXml(xmlPath + "/MasterAirDetailsPre_MY.xml");
            }
            if (apiType == "SG")
            {
                dsMasterXml.ReadXml(xmlPath + "/MasterAirDetails_SG.xml");
            }


            if (!object.Equals(dsMasterXml, null))
            {
                MarkupHelper markobj = new MarkupHelper();
                // The code-share rows for this account and route are read once per call and used
                // only by the BR check inside the loop.
                dtAirlineCodeShare = markobj.GetAirlineCodeShare(accountNo, departCode, arrivalCode);

                // XmlTextWriter creates or overwrites the output file here, before any itinerary
                // is checked. The try/finally closes it even when the loop throws part way
                // through.
                var xTextMtrw = new XmlTextWriter(xmlPath + "/MasterAirDetails_" + apiType + ".xml", null);
                try
                {
                xTextMtrw.Formatting = System.Xml.Formatting.Indented;
                xTextMtrw.WriteStartDocument();

                // MasterDetails Start
                xTextMtrw.WriteStartElement("MasterDetails");

                // ItineraryDetails Start
                for (int grou = 0; grou <= dsMasterXml.Tables["ItineraryDetails"].Rows.Count - 1; grou++)
                {
                   
                    // The per-itinerary locals are reset here, while the instance fields above
                    // keep their values unless they are reassigned below.
                    isOnlineFare = true;//offline fare or online fare
                    isFareVisible = true;
                    string BookingCode = null;
                    decimal DepTime = 0.00m;
                    decimal DepTravelTime = 0.00m;
                    decimal RetTime = 0.00m;
                    decimal RetTravelTime = 0.00m;

                    // Departure segments are the DepartPaxRow rows whose inferred
                    // ItineraryDetails_Id equals the loop index. For example, row 2 of
                    // ItineraryDetails owns every DepartPaxRow nested under it.
                    IEnumerable<DataRow> depQueryPaxRow = Enumerable.Empty<DataRow>();
                    if (dsMasterXml.Tables.Contains("DepartPaxRow"))
                    {
                        if (dsMasterXml.Tables["DepartPaxRow"].Rows.Count > 0)
                        {
                            depQueryPaxRow = from x in dsMasterXml.Tables["DepartPaxRow"].AsEnumerable()
                                          where x.Field<Int32>("ItineraryDetails_Id") == grou
                                          select x;
                        }
                    }

                    // CopyToDataTable throws on an empty sequence, so an empty match is turned
                    // into null instead. The fare code below reads dtDepartFlight.Rows[0] and
                    // relies on at least one departure segment.
                    if (depQueryPaxRow.Any())
                    {
                        dtDepartFlight = depQueryPaxRow.CopyToDataTable();
                    }
                    else
                    {
                        dtDepartFlight = null;
                    }

                    if (dsMasterXml.Tables["ItineraryDetails"].Rows.Count > 0)
                    {
                        // For SG the itinerary row is found by its "index" value, for example
                        // "sg_3" for loop index 3, rather than by the inferred id. If no row
                        // matches, CopyToDataTable throws and the outer catch ends the run.
                        if (apiType == "SG")
                        {
                            var queryondepItineraryDetails =
                                 from x in dsMasterXml.Tables["ItineraryDetails"].AsEnumerable()
                                 where x.Table.Columns.Contains("index") && !x.IsNull("index") && x.Field<string>("index") == "sg_"+grou.ToString()
                                 select x;
                            dtItineraryDetails = queryondepItineraryDetails.CopyToDataTable();
                        }
                        else
                        {
                            // For the other suppliers the itinerary row is taken by its inferred
                            // id, which matches the loop position.
                            dtItineraryDetails = (from x in dsMasterXml.Tables["ItineraryDetails"].AsEnumerable()
                                                  where x.Field<Int32>("ItineraryDetails_Id") == grou
                                                  select x).CopyToDataTable();
                        }

                       
                    }
                    

                    //If roundway check the return flight is empty or not
                    IEnumerable<DataRow> retQueryPaxRow = Enumerable.Empty<DataRow>();
                     // This branch is only entered when the file has a ReturnPaxRow table. Without
                     // it jType stays "O" and dtReturnFlight stays empty for every itinerary.
                     if (dsMasterXml.Tables.Contains("ReturnPaxRow") )
                     {
                        retQueryPaxRow = (from x in dsMasterXml.Tables["ReturnPaxRow"].AsEnumerable()
                                          where x.Field<Int32>("ItineraryDetails_Id") == grou
                                          select x);

                        // An itinerary with return segments marks the journey "R" and keeps the
                        // first return segment's BookingCode for the offline and markup calls.
                        if (retQueryPaxRow.Any())
                        {
                            dtReturnFlight = retQueryPaxRow.CopyToDataTable();

                            jType = "R";
                            BookingCode = "";
                            if (dtReturnFlight.Columns.Contains("BookingCode") && dtReturnFlight.Rows.Count > 0)
                            {
                                if (!dtReturnFlight.Rows[0]["BookingCode"].Equals(DBNull.Value))
                                {
                                    BookingCode = dtReturnFlight.Rows[0]["BookingCode"].ToString();
                                }
                            }
                            // ReturnDuration is expected as "<h>h <m>m". For "3h 45m", Split('
                            // ')[0] is "3h" and gives 3 hours, and Split(' ')[1] is "45m" and
                            // gives 45 minutes. dtItineraryDetails must already hold this
                            // itinerary's row, which is why it is loaded above.
                            RetTime = decimal.Parse(dtItineraryDetails.Rows[0]["ReturnDuration"].ToString().Split(' ')[0].Split('h')[0]);
                            RetTravelTime = decimal.Parse(dtItineraryDetails.Rows[0]["ReturnDuration"].ToString().Split(' ')[1].Split('m')[0]);
                        }
                         else
                        {
                            // An empty table lets the return checks and loops further down treat
                            // this itinerary as one-way.
                            dtReturnFlight = new DataTable();
                            // An empty string rather than "O", so the return checks still treat
                            // the itinerary as one-way.
                            jType = "";
                            BookingCode = "";
                            RetTime = 0.00m;
                            RetTravelTime = 0.00m;
                        }
                     }

                    //Try made to enable the same journey airline in local settings
                    try
                    {
                        // When isSameJourneyAirline is "1", the first departure segment's
                        // DepartAirlineCode sets the reference and any segment with another code
                        // hides the fare. For example, a trip with segments X1, X1, Y2 is hidden.
                        // An exception anywhere in this try falls into the empty catch and leaves
                        // isFareVisible as set so far.
                        if (dtDepartFlight != null)
                        {
                            for (int i = 0; i <= dtDepartFlight.Rows.Count - 1; i++)
                            {
                                if (ConfigurationManager.AppSettings["isSameJourneyAirline"] != null)
                                {
                                    if (ConfigurationManager.AppSettings["isSameJourneyAirline"].ToString() == "1")
                                    {
                                        if (i == 0) SameJourneyAirline = dtDepartFlight.Rows[0]["DepartAirlineCode"].ToString();
                                        if (SameJourneyAirline != dtDepartFlight.Rows[i]["DepartAirlineCode"].ToString()) isFareVisible = false;
                                    }
                                }
                            }
                        }

                        // Return segments are compared through their DepartAirlineCode column
                        // against the code taken from the departure side.
                        for (int i = 0; i <= dtReturnFlight.Rows.Count - 1; i++)
                        {
                            if (ConfigurationManager.AppSettings["isSameJourneyAirline"] != null)
                            {
                                if (ConfigurationManager.AppSettings["isSameJourneyAirline"].ToString() == "1")
                                {
                                    if (SameJourneyAirline != dtReturnFlight.Rows[i]["DepartAirlineCode"].ToString()) isFareVisible = false;
                                }
                            }
                        }
                        // Only BR itineraries go through the code-share check, and only while
                        // CodeShareDisabled is "1".
                        if (apiType == "BR")
                        {
                            for (int i = 0; i <= dtDepartFlight.Rows.Count - 1; i++)
                            {
                                if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1")
                                {
                                    if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                    {
                                        for (int j = 0; j < dtAirlineCodeShare.Rows.Count; j++)
                                        {
                                            // A segment is hidden when a code-share row has the
                                            // same airlineCode as the segment Carrier and its
                                            // airlineCode_codeShare text contains the
                                            // TicketCarrier. For example, airlineCode "X1" with
                                            // code share "Y2,Z3" hides a segment with Carrier "X1"
                                            // and TicketCarrier "Z3". The break only stops the
                                            // scan for that segment.
                                            if (dtAirlineCodeShare.Rows[j]["airlineCode"].ToString().Equals(dtDepartFlight.Rows[i]["Carrier"].ToString()) && dtAirlineCodeShare.Rows[j]["airlineCode_codeShare"].ToString().Contains(dtDepartFlight.Rows[i]["TicketCarrier"].ToString()))
                                            {
                                                isFareVisible = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            for (int i = 0; i <= dtReturnFlight.Rows.Count - 1; i++)
                            {
                                if (ConfigurationManager.AppSettings["CodeShareDisabled"].ToString() == "1")
                                {
                                    if (dtAirlineCodeShare != null && dtAirlineCodeShare.Rows.Count > 0)
                                    {
                                        for (int j = 0; j < dtAirlineCodeShare.Rows.Count; j++)
                                        {
                                            if (dtAirlineCodeShare.Rows[j]["airlineCode"].ToString().Equals(dtReturnFlight.Rows[i]["Carrier"].ToString()) && dtAirlineCodeShare.Rows[j]["airlineCode_codeShare"].ToString().Contains(dtReturnFlight.Rows[i]["TicketCarrier"].ToString()))
                                            {
                                                isFareVisible = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    //try ends

                    if (isFareVisible)
                    {
                        // Misc rows are matched by MiscDetails_Id to the loop index. The return
                        // misc rows are read only for an "R" journey, and an empty match throws
                        // from CopyToDataTable.
                        dtDepartMiscDetails = (from x in dsMasterXml.Tables["DepartMiscDetails"].AsEnumerable()
                                               where x.Field<Int32>("MiscDetails_Id") == grou
                                               select x).CopyToDataTable();
                        if (jType == "R") dtReturnMiscDetails = (from x in dsMasterXml.Tables["ReturnMiscDetails"].AsEnumerable()
                                                                 where x.Field<Int32>("MiscDetails_Id") == grou
                                                                 select x).CopyToDataTable();

                        // Offline and Online
                        int StopCount = dtDepartFlight.Rows.Count - 1;//Offline Fare Reads
                        // The first departure segment supplies the airline and booking code used
                        // for the offline lookup and the markup. StopCount is the segment count
                        // minus one.
                        string OffAirlineCode = dtDepartFlight.Rows[0]["DepartAirlineCode"].ToString();//Offline Fare Reads
                        string BookingCode1 = dtDepartFlight.Rows[0]["BookingCode"].ToString();//Offline Fare Reads
                        // DepartDuration is parsed the same way as ReturnDuration, for example "2h
                        // 5m" gives 2 and 5.
                        DepTime = decimal.Parse(dtItineraryDetails.Rows[0]["DepartDuration"].ToString().Split(' ')[0].Split('h')[0]);
                        DepTravelTime = decimal.Parse(dtItineraryDetails.Rows[0]["DepartDuration"].ToString().Split(' ')[1].Split('m')[0]);

                        retTravelTime = 0;

                        // ShowOfflineFare must be present and parse as a bool, or bool.Parse
                        // throws and the run stops. When it is false, isOnlineFare stays true and
                        // the offline fares are ignored.
                        if (bool.Parse(ConfigurationManager.AppSettings["ShowOfflineFare"].ToString()))
                        {
                            string ReturnAirlineCode = "";
                            string RetStopCount = "0";

                            if (jType == "R")
                            {
                                // For a return journey the first return segment's airline and the
                                // return stop count go to the offline lookup. A one-way journey
                                // passes "" and 0.
                                ReturnAirlineCode = dtReturnFlight.Rows[0]["ReturnAirlineCode"].ToString();//Offline Fare Reads
                                RetStopCount = (dtReturnFlight.Rows.Count - 1).ToString();//Offline Fare Reads
                            }
                            CheckOffline_OnlineFare chkOffAndOnfare = new CheckOffline_OnlineFare();
                            // The search cabin is mapped to a single letter: BIZ to J, ECO to Y,
                            // FST to F and FLX to P. Any other value is passed unchanged.
                            string offCabinCode = cabinCode == "BIZ" ? "J" : cabinCode == "ECO" ? "Y" : cabinCode == "FST" ? "F" : cabinCode == "FLX" ? "P" : cabinCode;
                            // The return value decides whether the itinerary starts as online, and
                            // the three ref fares are filled for the offline case.
                            isOnlineFare = chkOffAndOnfare.ConvertOffline_Online(departCode, arrivalCode, departDt, offCabinCode, OffAirlineCode, StopCount, ref adtOfflineFare, ref chdOfflineFare, ref infOfflineFare, Adt, Chd, Inf, ReturnAirlineCode, int.Parse(RetStopCount), accountNo, BookingCode1, BookingCode, returnDt, xmlPath);
                        }
                        //Online
                        //Availing the fare information of the itinary 
                        if (dtItineraryDetails.Rows[0]["AdtCount"].ToString() != "0")
                        {
                            // Per-passenger supplier totals are base fare plus tax from the
                            // itinerary row. The adult count is compared only against "0", while
                            // the child and infant counts are also checked for null or empty
                            // first.
                            adtTotFare = decimal.Parse(dtItineraryDetails.Rows[0]["AdtBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[0]["AdtTaxFees"].ToString());//Offline Fare Reads
                        }//Offline Fare Reads
                        if (!String.IsNullOrEmpty(dtItineraryDetails.Rows[0]["ChdCount"].ToString()))
                        {
                            if (dtItineraryDetails.Rows[0]["ChdCount"].ToString() != "0")
                            {
                                chdTotFare = decimal.Parse(dtItineraryDetails.Rows[0]["ChdBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[0]["ChdTaxFees"].ToString());
                            }
                        }//Offline Fare Reads
                        if (!String.IsNullOrEmpty(dtItineraryDetails.Rows[0]["InfCount"].ToString()))
                        {
                            if (dtItineraryDetails.Rows[0]["InfCount"].ToString() != "0")
                            {
                                infTotFare = decimal.Parse(dtItineraryDetails.Rows[0]["InfBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[0]["InfTaxFees"].ToString());
                            }
                        }//Offline Fare Reads
                        retTravelTime = 0;

                        // Hours and two-digit minutes are joined as the integer part and the decimal
                        // part. For example, 2h 5m becomes 2.05 and 2h 50m becomes 2.50, so the
                        // value is not a true duration in hours.
                        decimal DepTimes = Convert.ToDecimal(DepTime.ToString() + "." + DepTravelTime.ToString("00"));
                        // RetTime and RetTravelTime are 0 for one-way itineraries, so RetTimes
                        // becomes 0.00.
                        decimal RetTimes = Convert.ToDecimal(RetTime.ToString("0") + "." + RetTravelTime.ToString("00"));

                        // Stop counts are segments minus one. An empty return table gives -1 for
                        // StopCountRet.
                        int StopCountDep = dtDepartFlight.Rows.Count - 1;//Offline Fare Reads    
                        int StopCountRet = dtReturnFlight.Rows.Count - 1;//Offline Fare Reads

                        if (apiType == "BR")
                        {
                            // Only BR supplies the adult passenger type. For other suppliers
                            // AdtPaxType keeps its initial empty value.
                            AdtPaxType = dtItineraryDetails.Rows[0]["AdtPaxType"].ToString().ToLower();
                        }
                        // Returns the total markup for the search and fills the adult, child and
                        // infant markups by ref. The passenger counts are parsed here and throw if
                        // they are not integers.
                        totalMarkup = markup_function.getTotalMarkupWithMarkupType(departCode,
                                                                                    arrivalCode,
                                                                                    OffAirlineCode,
                                                                                    cabinCode,
                                                                                    int.Parse(Adt),
                                                                                    int.Parse(Chd),
                                                                                    int.Parse(Inf),
                                                                                    departDt,
                                                                                    returnDt,
                                                                                    DepTimes,
                                                                                    RetTimes,
                                                                                    ref adtMarkup, ref chdMarkup, ref infMarkup,
                                                                                    accountNo, "Air", countryStr, adtTotFare, chdTotFare, infTotFare, StopCountDep, StopCountRet, BookingCode1, BookingCode, null, null, AdtPaxType);



                        // This block decides whether an offline fare still beats the online price
                        // with markup. The offline side is each type's offline fare times its
                        // count, and the online side is the supplier TotAmount plus the markups of
                        // the types present.
                        decimal AdtBaseFareMini = 0.00m;
                        decimal AdtMarkupMini = 0.00m;
                        decimal TotalBookingFareMarkUpOffLineMini = 0.00m;

                        // The offline base fare used for the comparison below is each passenger
                        // type's offline fare times its passenger count.
                        if (!isOnlineFare)
                        {
                            AdtBaseFareMini = adtOfflineFare * int.Parse(Adt);
                        }
                        // The adult markup is always counted. The child and infant markups are
                        // added only when those counts are not "0".
                        AdtMarkupMini = adtMarkup;
                        if (Chd != "0")
                        {
                            AdtMarkupMini = AdtMarkupMini + chdMarkup;
                            if (!isOnlineFare)
                            {
                                AdtBaseFareMini = AdtBaseFareMini + (chdOfflineFare * int.Parse(Chd));
                            }
                        }
                        if (Inf != "0")
                        {
                            AdtMarkupMini = AdtMarkupMini + infMarkup;
                            if (!isOnlineFare)
                            {
                                AdtBaseFareMini = AdtBaseFareMini + (infOfflineFare * int.Parse(Inf));
                            }
                        }
                        // For example, Adt=2 with adtOfflineFare 300 gives 600, while TotAmount
                        // 550 with adtMarkup 20 gives 570. Because 600 > 570, the check below
                        // switches back to online.
                        TotalBookingFareMarkUpOffLineMini = decimal.Parse(dtItineraryDetails.Rows[0]["TotAmount"].ToString()) + AdtMarkupMini;

                        // When the fare was online from the start, AdtBaseFareMini stays 0, so
                        // this check cannot change anything for a non-negative total.
                        if (AdtBaseFareMini > TotalBookingFareMarkUpOffLineMini)
                        {
                            isOnlineFare = true;
                        }
                        // Online itineraries are indexed as apiType plus the loop index, for
                        // example "BR_3". Offline ones append "1000" as text, so index 3 becomes
                        // "db_31000".
                        if (isOnlineFare)
                            indexIdStr = apiType + "_" + grou.ToString();
                        else
                            indexIdStr = "db_" + grou.ToString() + 1000.ToString();

                        // One ItineraryDetails element is written per visible itinerary. Hidden
                        // ones leave no element, so the index values can have gaps.
                        xTextMtrw.WriteStartElement("ItineraryDetails");
                        xTextMtrw.WriteAttributeString("index", indexIdStr);

                        decimal AdtBaseFare = 0.00m;
                        decimal AdtTaxFees = 0.00m;
                        decimal TotalBookingFareMarkup = 0.00m;

                        // The online block copies the supplier fares and reports each markup as
                        // the Misc fee of its passenger type.
                        if (isOnlineFare)
                        {
                            xTextMtrw.WriteStartElement("AdtCount");
                            xTextMtrw.WriteString(Adt);
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("AdtBaseFare");
                            xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["AdtBaseFare"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("RowAdtBaseFare");
                            xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["RowAdtBaseFare"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("AdtTaxFees");
                            xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["AdtTaxFees"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("AdtMiscFees");
                            xTextMtrw.WriteString(adtMarkup.ToString());
                            xTextMtrw.WriteEndElement();

                            // Child and infant elements are always written, either with values or
                            // empty, so every itinerary carries the same fare element names.
                            // RowChdBaseFare and RowInfBaseFare appear only when that type is
                            // present.
                            if (Chd != "0")
                            {
                                xTextMtrw.WriteStartElement("ChdCount");
                                xTextMtrw.WriteString(Chd);
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdBaseFare");
                                xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["ChdBaseFare"].ToString());
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("RowChdBaseFare");
                                xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["RowChdBaseFare"].ToString());
                                xTextMtrw.WriteEndElement();


                                xTextMtrw.WriteStartElement("ChdTaxFees");
                                xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["ChdTaxFees"].ToString());
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdMiscFees");
                                xTextMtrw.WriteString(chdMarkup.ToString());
                                xTextMtrw.WriteEndElement();
                            }
                            else
                            {
                                xTextMtrw.WriteStartElement("ChdCount");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdBaseFare");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdTaxFees");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdMiscFees");
                                xTextMtrw.WriteEndElement();
                            }

                            if (Inf != "0")
                            {
                                xTextMtrw.WriteStartElement("InfCount");
                                xTextMtrw.WriteString(Inf);
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfBaseFare");
                                xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["InfBaseFare"].ToString());
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("RowInfBaseFare");
                                xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["RowInfBaseFare"].ToString());
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfTaxFees");
                                xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["InfTaxFees"].ToString());
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfMiscFees");
                                xTextMtrw.WriteString(infMarkup.ToString());
                                xTextMtrw.WriteEndElement();
                            }
                            else
                            {
                                xTextMtrw.WriteStartElement("InfCount");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfBaseFare");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfTaxFees");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfMiscFees");
                                xTextMtrw.WriteEndElement();
                            }

                            // Young Citizen
                            xTextMtrw.WriteStartElement("YthCount");
                            // The youth elements are always written empty in the online block, and
                            // the offline block does not write them.
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("YthBaseFare");
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("YthTaxFees");
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("YthMiscFees");
                            xTextMtrw.WriteEndElement();

                            // TotAmount and TotAmountMarkup both carry the supplier total plus
                            // totalMarkup. For example, 550 plus 20 gives 570. RowTotAmount keeps
                            // the supplier value.
                            xTextMtrw.WriteStartElement("TotAmount");
                            xTextMtrw.WriteString((decimal.Parse(dtItineraryDetails.Rows[0]["TotAmount"].ToString()) + totalMarkup).ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("RowTotAmount");
                            xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["RowTotAmount"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("TotAmountMarkup");
                            xTextMtrw.WriteString((decimal.Parse(dtItineraryDetails.Rows[0]["TotAmount"].ToString()) + totalMarkup).ToString());
                            xTextMtrw.WriteEndElement();

                            // The markup is written on its own so the unmarked price can be
                            // derived from TotAmount.
                            xTextMtrw.WriteStartElement("markupAmt");
                            xTextMtrw.WriteString(totalMarkup.ToString());
                            xTextMtrw.WriteEndElement();
                        }

                        //For off line finding
                        else
                        {
                            // The offline block writes each type's offline fare as both base fare
                            // and row base fare, with tax and misc fees as "0.00".
                            xTextMtrw.WriteStartElement("AdtCount");
                            xTextMtrw.WriteString(Adt);
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("AdtBaseFare");
                            xTextMtrw.WriteString(adtOfflineFare.ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("RowAdtBaseFare");
                            xTextMtrw.WriteString(adtOfflineFare.ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("AdtTaxFees");
                            xTextMtrw.WriteString("0.00");
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("AdtMiscFees");
                            xTextMtrw.WriteString("0.00");
                            xTextMtrw.WriteEndElement();

                            // The offline total is the per-type fare times its count, summed. For
                            // example, 2 adults at 300 and 1 child at 200 give 800.
                            TotalBookingFareMarkup = adtOfflineFare * int.Parse(Adt);

                            if (Chd != "0")
                            {
                                xTextMtrw.WriteStartElement("ChdCount");
                                xTextMtrw.WriteString(Chd);
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdBaseFare");
                                xTextMtrw.WriteString(chdOfflineFare.ToString());
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("RowChdBaseFare");
                                xTextMtrw.WriteString(chdOfflineFare.ToString());
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdTaxFees");
                                xTextMtrw.WriteString("0.00");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdMiscFees");
                                xTextMtrw.WriteString("0.00");
                                xTextMtrw.WriteEndElement();
                                TotalBookingFareMarkup = TotalBookingFareMarkup + (chdOfflineFare * (int.Parse(Chd)));
                            }
                            else
                            {
                                xTextMtrw.WriteStartElement("ChdCount");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdBaseFare");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdTaxFees");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("ChdMiscFees");
                                xTextMtrw.WriteEndElement();
                            }

                            if (Inf != "0")
                            {
                                xTextMtrw.WriteStartElement("InfCount");
                                xTextMtrw.WriteString(Inf);
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfBaseFare");
                                xTextMtrw.WriteString(infOfflineFare.ToString());
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("RowInfBaseFare");
                                xTextMtrw.WriteString(infOfflineFare.ToString());
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfTaxFees");
                                xTextMtrw.WriteString("0.00");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfMiscFees");
                                xTextMtrw.WriteString("0.00");
                                xTextMtrw.WriteEndElement();
                                TotalBookingFareMarkup = TotalBookingFareMarkup + (infOfflineFare * int.Parse(Inf));
                            }
                            else
                            {
                                xTextMtrw.WriteStartElement("InfCount");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfBaseFare");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfTaxFees");
                                xTextMtrw.WriteEndElement();

                                xTextMtrw.WriteStartElement("InfMiscFees");
                                xTextMtrw.WriteEndElement();
                            }

                            // TotAmount, RowTotAmount and TotAmountMarkup all carry the same
                            // offline total, because no markup is added here.
                            xTextMtrw.WriteStartElement("TotAmount");
                            xTextMtrw.WriteString(TotalBookingFareMarkup.ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("RowTotAmount");
                            xTextMtrw.WriteString(TotalBookingFareMarkup.ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("TotAmountMarkup");
                            xTextMtrw.WriteString(TotalBookingFareMarkup.ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("markupAmt");
                            // Subtracting the total from itself writes 0 for markupAmt on offline
                            // itineraries.
                            xTextMtrw.WriteString((TotalBookingFareMarkup - TotalBookingFareMarkup).ToString());
                            xTextMtrw.WriteEndElement();
                        }


                        //Off line and Online b6
                        xTextMtrw.WriteStartElement("AirlineCode");
                        // The remaining elements are written the same way for online and offline
                        // itineraries. Itinerary-level values come from the supplier row, and the
                        // arrival values come from the last departure segment.
                        xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["AirlineCode"].ToString());
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("DepartAirlineCode");
                        xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["DepartAirlineCode"].ToString());
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("DepartAirlineName");
                        xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["DepartAirlineName"].ToString());
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("DepartStopCount");
                        // The stop count is segments minus one. For example, 3 segments give 2.
                        xTextMtrw.WriteString((dtDepartFlight.Rows.Count - 1).ToString());
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("DepartDepCityCode");
                        xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["DepartDepCityCode"].ToString());
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("DepartArrCityCode");
                        // The arrival city and date are read from the last segment so a connecting
                        // trip shows its final destination.
                        xTextMtrw.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["DepartArrCityCode"].ToString());
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("DepartDepDate");
                        xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["DepartDepDate"].ToString());
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("DepartArrDate");
                        xTextMtrw.WriteString(dtDepartFlight.Rows[dtDepartFlight.Rows.Count - 1]["DepartArrDate"].ToString());
                        xTextMtrw.WriteEndElement();

                        // At itinerary level Equipment is written empty, and each segment below
                        // carries its own.
                        xTextMtrw.WriteStartElement("Equipment");
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("DepartBookingCode");
                        xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["DepartBookingCode"].ToString());
                        xTextMtrw.WriteEndElement();

                        // Each departure segment becomes a DepartPaxRow numbered from 0 within
                        // this itinerary, whatever its id was in the input.
                        for (int ii = 0; ii < dtDepartFlight.Rows.Count; ii++)
                        {
                            xTextMtrw.WriteStartElement("DepartPaxRow");
                            xTextMtrw.WriteAttributeString("Id", ii.ToString());

                            xTextMtrw.WriteStartElement("DepartAirlineCode");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartAirlineCode"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartAirlineName");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartAirlineName"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartDepCityName");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartDepCityName"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartDepCityCode");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartDepCityCode"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartDepTime");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartDepTime"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartDepDate");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartDepDate"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartDepFlightno");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartDepFlightno"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartArrCityName");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartArrCityName"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartArrCityCode");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartArrCityCode"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartArrTime");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartArrTime"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DepartArrDate");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DepartArrDate"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("OriginTerminal");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["OriginTerminal"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DestinationTerminal");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["DestinationTerminal"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("TravelTime");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["TravelTime"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("Equipment");
                            xTextMtrw.WriteString(dtDepartFlight.Rows[ii]["Equipment"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("BookingCode");
                            // BookingCode is read only when the column exists and the cell is not
                            // DBNull, otherwise it is written as "".
                            string depBookingCode = "";
                            if (dtDepartFlight.Columns.Contains("BookingCode"))
                            {
                                if (!dtDepartFlight.Rows[ii]["BookingCode"].Equals(DBNull.Value))
                                {
                                    depBookingCode = dtDepartFlight.Rows[ii]["BookingCode"].ToString();
                                }
                            }
                            xTextMtrw.WriteString(depBookingCode);
                            xTextMtrw.WriteEndElement();
                            xTextMtrw.WriteEndElement();
                        }

                        // DepStopDurationColor and DepartDuration are copied from the supplier row
                        // unchanged.
                        xTextMtrw.WriteStartElement("DepStopDurationColor");
                        xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["DepStopDurationColor"].ToString());
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("DepartDuration");
                        xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["DepartDuration"].ToString());
                        xTextMtrw.WriteEndElement();

                        // This loop runs zero times for one-way itineraries, because
                        // dtReturnFlight is empty then.
                        for (int ii = 0; ii < dtReturnFlight.Rows.Count; ii++)
                        {
                            xTextMtrw.WriteStartElement("ReturnPaxRow");
                            xTextMtrw.WriteAttributeString("Id", ii.ToString());

                            xTextMtrw.WriteStartElement("ReturnAirlineCode");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnAirlineCode"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnAirlineName");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnAirlineName"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnDepCityName");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnDepCityName"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnDepCityCode");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnDepCityCode"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnDepTime");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnDepTime"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnDepDate");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnDepDate"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnDepFlightno");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnDepFlightno"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnArrCityName");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnArrCityName"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnArrCityCode");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnArrCityCode"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnArrTime");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnArrTime"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("ReturnArrDate");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["ReturnArrDate"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("OriginTerminal");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["OriginTerminal"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("DestinationTerminal");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["DestinationTerminal"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("TravelTime");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["TravelTime"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("Equipment");
                            xTextMtrw.WriteString(dtReturnFlight.Rows[ii]["Equipment"].ToString());
                            xTextMtrw.WriteEndElement();

                            xTextMtrw.WriteStartElement("BookingCode");
                            // As in the departure loop, BookingCode is read only when the column
                            // exists, because not every supplier sends it.
                            xTextMtrw.WriteString(dtReturnFlight.Columns.Contains("BookingCode") ? dtReturnFlight.Rows[ii]["BookingCode"].ToString() : "");
                            xTextMtrw.WriteEndElement();
                            xTextMtrw.WriteEndElement();
                        }

                        // Only a return with more than one segment copies the supplier color.
                        // One-way trips and direct returns get "1".
                        if (dtReturnFlight.Rows.Count > 1)
                        {
                            xTextMtrw.WriteStartElement("RetStopDurationColor");
                            xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["RetStopDurationColor"].ToString());
                            xTextMtrw.WriteEndElement();
                        }
                        else
                        {
                            xTextMtrw.WriteStartElement("RetStopDurationColor");
                            xTextMtrw.WriteString("1");
                            xTextMtrw.WriteEndElement();
                        }

                        // ReturnDuration is written only for "R" journeys. The same column was
                        // parsed earlier into RetTime and RetTravelTime.
                        if (jType == "R")
                        {
                            xTextMtrw.WriteStartElement("ReturnDuration");
                            xTextMtrw.WriteString(dtItineraryDetails.Rows[0]["ReturnDuration"].ToString());
                            xTextMtrw.WriteEndElement();
                        }
                        xTextMtrw.WriteComment("Misc Details");
                        xTextMtrw.WriteStartElement("MiscDetails");

                        // Only the Key of the first matched misc row is kept, and it is always
                        // written with Id "0".
                        xTextMtrw.WriteStartElement("DepartMiscDetails");
                        xTextMtrw.WriteAttributeString("Id", "0");
                        xTextMtrw.WriteStartElement("Key");
                        xTextMtrw.WriteString(dtDepartMiscDetails.Rows[0]["Key"].ToString());
                        xTextMtrw.WriteEndElement();
                        xTextMtrw.WriteEndElement();

                        if (jType == "R")
                        {
                            xTextMtrw.WriteStartElement("ReturnMiscDetails");
                            xTextMtrw.WriteAttributeString("Id", "0");
                            xTextMtrw.WriteStartElement("Key");
                            xTextMtrw.WriteString(dtReturnMiscDetails.Rows[0]["Key"].ToString());
                            xTextMtrw.WriteEndElement();
                            xTextMtrw.WriteEndElement();
                        }

                        // FareRuleKey is read by position, row number equal to the loop index,
                        // unlike the other lookups that match on an id column.
                        xTextMtrw.WriteStartElement("FareRuleKey");
                        xTextMtrw.WriteString(dsMasterXml.Tables["MiscDetails"].Rows[grou]["FareRuleKey"].ToString());
                        xTextMtrw.WriteEndElement();

                        // FareInfoRef, FareType and FareBasis are written as empty elements.
                        xTextMtrw.WriteStartElement("FareInfoRef");
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("FareType");
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteStartElement("FareBasis");
                        xTextMtrw.WriteEndElement();

                        // The first end closes MiscDetails and the second closes this
                        // ItineraryDetails element.
                        xTextMtrw.WriteEndElement();

                        xTextMtrw.WriteEndElement();
                    }
                }
                // Closes MasterDetails after every itinerary has been processed.
                xTextMtrw.WriteEndElement();

                xTextMtrw.WriteEndDocument();
                }
                finally
                {
                    // The file is closed here on success and on failure. An exception part way
                    // through leaves only what was written up to that point.
                    xTextMtrw.Close();
                }

            }

        }
        catch (Exception ex)
        {
            // Only the stack trace is logged and nothing is rethrown, so the caller cannot tell
            // that the output file is missing or incomplete.
            exception.WriteAPIError(ex.StackTrace);
        }
    }

}
