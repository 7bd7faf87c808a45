/*
 * Decides, for one flight option, whether a fare stored in the offline fare database should
 * replace the live fare, and also reads airline lists from the same store. ConvertOffline_Online
 * gets the stored fares through checkOfflineFare and caches them in the ASP.NET session. It
 * matches them by carrier, stops, booking classes, passenger count and stay length, and writes the
 * cheapest match into its ref fare arguments. Rows whose jType is "z" take a second path, which
 * may run a Travelport low fare search, summarise each priced solution through BindFlightDetails
 * and BindSegmentRefDetails, and keep the lower of the stored and live totals. The other public
 * methods fill the shared offlineMaster request object and turn query results into code lists or
 * tables, returning null on empty results or errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using Travelport.UniversalApi.Connection.CSharp;
using System.Xml;

namespace zenvoTo
{
    /// <summary>
    /// Per-search values live in instance fields, so one instance carries values such as jTypeStr,
    /// dayCount and the special-fare table from one call into the next.
    /// </summary>
    public class CheckOffline_OnlineFare
    {
        /// <summary>
        /// ConvertOffline_Online copies its search values here just before calling
        /// checkOfflineFare, which reads them to build the database query; the passenger counts
        /// stay as text and are parsed there.
        /// </summary>
        private string departCode;
        private string arrivalCode;
        private string departDate;
        private string cabinClass;
        private string adtCount;
        private string chdCount;
        private string infCount;

        /// <summary>
        /// One request object is reused by every query method. Each method sets only the properties
        /// it needs, so the others keep the values that earlier calls on this instance left behind.
        /// </summary>
        private OfflineMaster offlineMaster = new OfflineMaster();
        private OfflineMasterHelper offlineMasterHelper = new OfflineMasterHelper();
        private Database dataBaseHelper = new Database();

        /// <summary>
        /// Holds the stored fares for the current search, filled by checkOfflineFare or from the
        /// session, then narrowed to the rows whose jType is not "z".
        /// </summary>
        private DataTable dtofflineDBfare = new DataTable();

        ExceptionHandler exceptionHandler = new ExceptionHandler();
        /// <summary>
        /// Journey type that checkOfflineFare sends as jType; it starts as "O" and becomes "R" once
        /// a call passes a non-empty return airline code.
        /// </summary>
        string jTypeStr = "O";
        /// <summary>
        /// Return value of ConvertOffline_Online: true means keep the live fare, false means the
        /// ref fares now hold a stored or compared fare.
        /// </summary>
        bool isOnlineFare = true;
        bool isDBHit = false;
        /// <summary>
        /// Adults plus children; infants are not counted when PaxCondition rules are checked.
        /// </summary>
        int totalPax = 0;
        /// <summary>
        /// Whole days between departure and return, compared with FareDays; it is recomputed only
        /// when a return date is given, otherwise it keeps its earlier value.
        /// </summary>
        int dayCount = 0;
        /// <summary>
        /// Stored rows whose jType is "z", handled by the live-comparison path; when no row
        /// matches, the table from before is kept.
        /// </summary>
        DataTable dtofflineDBfareSepcial = new DataTable();

        #region "property for GDS faregetting"

        /// <summary>
        /// Travelport connection whose Uri is set from tpUri just before the low fare request is
        /// sent.
        /// </summary>
        private Connection tpConnection = new Connection();
        /// <summary>
        /// Endpoint read from the "tpUrl" appSettings entry; a missing entry leaves it null, and
        /// building the Uri then fails when the live search runs.
        /// </summary>
        private string tpUri = System.Configuration.ConfigurationManager.AppSettings["tpUrl"];
        private string gdsProvider = "1P";
        private string targetBranch = "TARGET_BRANCH_PLACEHOLDER";
        /// <summary>
        /// Working tables for parsing the low fare response: the DataSet read from the saved XML,
        /// the per-element tables taken from it, and the per-solution subsets that
        /// BindFlightDetails and BindSegmentRefDetails rebuild for each pricing solution in turn.
        /// </summary>
        DataSet dataset = new DataSet();
        DataTable dt = new DataTable();
        DataTable dtAirPricingSolution = new DataTable();
        DataTable dtJourney = new DataTable();
        DataTable dtFareInfo = new DataTable();
        DataTable dtAirSegment = new DataTable();
        DataTable dtFlightDetails = new DataTable();
        DataTable dtFlightDetailsRef = new DataTable();
        DataTable dtAirPriceInfo = new DataTable();
        DataTable dtAirSegmentRef = new DataTable();
        DataTable dtNewJouney = new DataTable();
        DataTable dtNewAirSegmentRef = new DataTable();
        DataTable dtNewAirSeg = new DataTable();
        /// <summary>
        /// Segments of the current solution, split by Group; after sorting by DepartureTime, row 0
        /// of each supplies the carrier and booking code for the summary row.
        /// </summary>
        DataTable dtDepartFlight = new DataTable();
        DataTable dtReturnFlight = new DataTable();
        DataTable dtFareInfoRef = new DataTable();
        DataTable dtFareRuleKey = new DataTable();
        DataTable dtNewFareInfoRef = new DataTable();
        DataTable dtNewAirPrice = new DataTable();
        DataTable dtNewFareRuleKeyInfo = new DataTable();
        DataTable dtBookingCodeInfo = new DataTable();
        DataTable dtConnection = new DataTable();
        DataTable dtPricingSolutionClone = new DataTable();
        DataTable dtBookingInfo = new DataTable();
        DataTable dtBookingInfoClone = new DataTable();
        DataTable dtPassengerType = new DataTable();
        /// <summary>
        /// Summary of every priced solution with per-type fares, kept in the session under
        /// "dtGDSReturnData" until the search key changes.
        /// </summary>
        DataTable dtGDSReturnData = new DataTable();
        /// <summary>
        /// Gate for copying booking codes onto departing segments; BindSegmentRefDetails sets it to
        /// true when it starts.
        /// </summary>
        bool isFareVisible = true;
        #endregion

        /// <summary>
        /// Returns true to keep the live fare and false when adtfare, chdFare and infFare were
        /// replaced by a stored or compared fare. Fares set by the normal match can be overwritten
        /// by the special path, which runs afterwards. An exception that reaches the outer catch
        /// returns true without restoring the ref values. An empty retAirlineCode selects one-way
        /// matching; any other value selects round-trip matching, which needs returnDt whenever a
        /// row has return travel dates.
        /// </summary>
        public bool ConvertOffline_Online(string depCode, string retCode, string departDt, string cabinCode, string depAirlineCode, int stopOver, ref decimal adtfare, ref decimal chdFare, ref decimal infFare, string adt, string chd, string inf, string retAirlineCode, int retStopCount, string accountNo, string depBookingCode = null, string retBookingCode = null, string returnDt = null, string xmlPath = null)
        {
            try
            {
                // Reset on every call because the field still holds the previous call's result.
                isOnlineFare = true;
                // Infants are left out; adt and chd must be integer text, or the outer catch
                // returns true.
                totalPax = int.Parse(adt) + int.Parse(chd);

                if (!string.IsNullOrEmpty(returnDt))
                {
                    // Example: a departure and return ten days apart give dayCount 10. A span that
                    // is not a whole number of days produces text with a fraction, which int.Parse
                    // rejects, so the call ends in the outer catch.
                    dayCount = int.Parse((DateTime.Parse(returnDt) - DateTime.Parse(departDt)).TotalDays.ToString());
                }


                // The stored-fare table is fetched once per session and search values. Afterwards
                // either the cached table is reused, or the "IsOfflineDBfare" flag marks that the
                // database returned no rows. In the flagged case the session table is null, so the
                // whole stored-fare block is skipped and the live fare wins. Other search values
                // drop what the session holds.
                string offlineFareKey = depCode + "|" + retCode + "|" + departDt + "|" + cabinCode + "|" + adt + "|" + chd + "|" + inf + "|" + accountNo;
                if (!object.Equals(HttpContext.Current.Session["dtofflineDBfareKey"], offlineFareKey))
                {
                    HttpContext.Current.Session.Remove("dtofflineDBfare");
                    HttpContext.Current.Session.Remove("IsOfflineDBfare");
                    HttpContext.Current.Session.Remove("dtGDSReturnData");
                    HttpContext.Current.Session["dtofflineDBfareKey"] = offlineFareKey;
                }
                // The database is queried only when there is neither a cached table nor the
                // no-rows flag.
                if (object.Equals(HttpContext.Current.Session["dtofflineDBfare"], null) && HttpContext.Current.Session["IsOfflineDBfare"] == null)
                {
                    departCode = depCode;
                    arrivalCode = retCode;
                    departDate = departDt;
                    cabinClass = cabinCode;
                    adtCount = adt;
                    chdCount = chd;
                    infCount = inf;

                    // The journey type sent to the database depends on whether a return airline
                    // code was given.
                    if (retAirlineCode != "")
                        jTypeStr = "R";

                    checkOfflineFare(accountNo);
                }
                else
                    dtofflineDBfare = HttpContext.Current.Session["dtofflineDBfare"] as DataTable;


                // Also null when the database helper itself returned null. That case sets neither
                // session entry, so the next call queries again.
                if (!object.Equals(dtofflineDBfare, null))
                {
                    #region Normal
                    try
                    {
                        // CopyToDataTable throws when no row has jType "z". The empty catch then
                        // leaves dtofflineDBfareSepcial as it was: empty on a fresh instance, but
                        // possibly holding rows from an earlier call.
                        dtofflineDBfareSepcial = dtofflineDBfare.AsEnumerable().Where(x => x.Field<string>("jType").ToLower() == "z").CopyToDataTable();
                    }
                    catch
                    {

                    }

                    #region
                    try
                    {
                        // The field now points to a filtered copy, so the session table still
                        // holds all rows. If there are no non-"z" rows, CopyToDataTable throws and
                        // the catch below skips the normal match.
                        dtofflineDBfare = dtofflineDBfare.AsEnumerable().Where(x => x.Field<string>("jType").ToLower() != "z").CopyToDataTable();

                        // depBookingCode and retBookingCode must not be null when a row has
                        // booking classes. string.Contains throws on null, the catch below
                        // swallows the error, and the normal match applies no fare.
                        if (dtofflineDBfare.Rows.Count > 0)
                        {
                            // An empty return airline code means a one-way search, so only
                            // departure-side rules apply.
                            if (retAirlineCode == "")
                            {
                                #region One Way

                                // A row passes when its carrier equals depAirlineCode, its
                                // ViaPoint is blank or starts with stopOver before any '/', its
                                // BookingClass is empty or contains depBookingCode as a substring,
                                // and both its PaxCondition and FareDays rules are empty or hold.
                                // For PaxCondition, "=" needs PaxCount equal to totalPax, ">="
                                // needs totalPax of at least PaxCount, "<=" needs totalPax of at
                                // most PaxCount, and any other text rejects the row. FareDays
                                // works the same way with "=", ">" (dayCount at least FareDays)
                                // and "<" (dayCount at most FareDays).
                                var row = dtofflineDBfare.AsEnumerable()
                                         .Where(myRow => myRow.Field<string>("Airline Code") == depAirlineCode && (myRow.Field<string>("ViaPoint").Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == stopOver.ToString())
                                         && (string.IsNullOrEmpty(myRow.Field<string>("BookingClass")) || myRow.Field<string>("BookingClass").Contains(depBookingCode)) &&
                                         (string.IsNullOrEmpty(myRow.Field<string>("PaxCondition")) || (myRow.Field<string>("PaxCondition").Trim() == "=" ? myRow.Field<int>("PaxCount") == totalPax : myRow.Field<string>("PaxCondition").Trim() == ">=" ? (myRow.Field<int>("PaxCount") > totalPax ? false : true) : myRow.Field<string>("PaxCondition").Trim() == "<=" ? (myRow.Field<int>("PaxCount") < totalPax ? false : true) : false))
                                         && (string.IsNullOrEmpty(Convert.ToString(myRow.Field<int?>("FareDays"))) || string.IsNullOrEmpty(myRow.Field<string>("FareDaysCondition")) || (myRow.Field<string>("FareDaysCondition").Trim() == "=" ? myRow.Field<int>("FareDays") == dayCount : myRow.Field<string>("FareDaysCondition").Trim() == ">" ? (myRow.Field<int>("FareDays") > dayCount ? false : true) : myRow.Field<string>("FareDaysCondition").Trim() == "<" ? (myRow.Field<int>("FareDays") < dayCount ? false : true) : false))
                                         )
                                         .OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));

                                // Rows are sorted by TotalPrice ascending, so the first one is the
                                // cheapest match. Example: PaxCondition ">=" with PaxCount 2
                                // passes for two adults and one child, because 2 > 3 is false.
                                if (row.Any())
                                {
                                    var result = row.FirstOrDefault();
                                    // A DBNull cell becomes empty text, which decimal.Parse
                                    // rejects. The catch that closes this block swallows the
                                    // error, any fare already assigned stays changed, and
                                    // isOnlineFare stays true.
                                    adtfare = decimal.Parse(result["AdtFare"].ToString());
                                    chdFare = decimal.Parse(result["ChdFare"].ToString());
                                    infFare = decimal.Parse(result["InfFare"].ToString());
                                    isOnlineFare = false;
                                }

                                #endregion
                            }
                            else
                            {
                                #region Round Trip

                                // Round trip with a nonstop return: the part of ViaPoint after '/'
                                // is not checked here, so "1/2" matches on its first part alone.
                                if (retStopCount == 0)
                                {
                                    #region For First
                                    // On top of the one-way rules, a blank first part of ViaPoint
                                    // such as "/1" also passes, and RetBookingClass must be empty
                                    // or contain retBookingCode. When both Return_TravelDate
                                    // bounds are set, returnDt must fall within them, inclusive.
                                    // Example: bounds of day 5 and day 20 of a month accept a
                                    // return on day 20.
                                    var row = dtofflineDBfare.AsEnumerable().Where(myRow => myRow.Field<string>("Airline Code") == depAirlineCode &&
                                  (myRow.Field<string>("ViaPoint").Trim() == "" || (myRow.Field<string>("ViaPoint").Split('/').First()).Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == stopOver.ToString())
                                  && (string.IsNullOrEmpty(myRow.Field<string>("BookingClass")) || myRow.Field<string>("BookingClass").Contains(depBookingCode)) &&
                                  (string.IsNullOrEmpty(myRow.Field<string>("RetBookingClass")) || myRow.Field<string>("RetBookingClass").Contains(retBookingCode))
                                  && (string.IsNullOrEmpty(myRow.Field<string>("PaxCondition")) || (myRow.Field<string>("PaxCondition").Trim() == "=" ? myRow.Field<int>("PaxCount") == totalPax : myRow.Field<string>("PaxCondition").Trim() == ">=" ? (myRow.Field<int>("PaxCount") > totalPax ? false : true) : myRow.Field<string>("PaxCondition").Trim() == "<=" ? (myRow.Field<int>("PaxCount") < totalPax ? false : true) : false))
                                   && (string.IsNullOrEmpty(Convert.ToString(myRow.Field<int?>("FareDays"))) || string.IsNullOrEmpty(myRow.Field<string>("FareDaysCondition")) || (myRow.Field<string>("FareDaysCondition").Trim() == "=" ? myRow.Field<int>("FareDays") == dayCount : myRow.Field<string>("FareDaysCondition").Trim() == ">" ? (myRow.Field<int>("FareDays") > dayCount ? false : true) : myRow.Field<string>("FareDaysCondition").Trim() == "<" ? (myRow.Field<int>("FareDays") < dayCount ? false : true) : false))
                                   && ((!string.IsNullOrEmpty(myRow.Field<string>("Return_TravelDateFrom")) && !string.IsNullOrEmpty(myRow.Field<string>("Return_TravelDateTo"))) ? (DateTime.Parse(myRow.Field<string>("Return_TravelDateFrom")) <= DateTime.Parse(returnDt) && DateTime.Parse(myRow.Field<string>("Return_TravelDateTo")) >= DateTime.Parse(returnDt)) : true))
                                   .OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));

                                    if (row.Any())
                                    {
                                        var result = row.FirstOrDefault();
                                        adtfare = decimal.Parse(result["AdtFare"].ToString());
                                        chdFare = decimal.Parse(result["ChdFare"].ToString());
                                        infFare = decimal.Parse(result["InfFare"].ToString());
                                        isOnlineFare = false;
                                    }
                                    #endregion
                                }
                                else
                                {
                                    #region For Second and above
                                    // Adds a return-stop rule: when ViaPoint contains '/', its
                                    // last part must be blank or equal retStopCount; without a
                                    // '/', any return stop count passes. Example: ViaPoint "1/2"
                                    // with stopOver 1 and retStopCount 2 passes, while "1/0"
                                    // fails.
                                    var rowNew = dtofflineDBfare.AsEnumerable().Where(myRow => myRow.Field<string>("Airline Code") == depAirlineCode
                                    && ((myRow.Field<string>("ViaPoint").Trim() == "" || (myRow.Field<string>("ViaPoint").Split('/').First()).Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == stopOver.ToString()) && (myRow.Field<string>("ViaPoint").Trim().Contains('/') ? (myRow.Field<string>("ViaPoint").Split('/').Last()).Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').Last() == retStopCount.ToString() : true))
                                    && (string.IsNullOrEmpty(myRow.Field<string>("BookingClass")) || myRow.Field<string>("BookingClass").Contains(depBookingCode)) &&
                                  (string.IsNullOrEmpty(myRow.Field<string>("RetBookingClass")) || myRow.Field<string>("RetBookingClass").Contains(retBookingCode))

                                  && (string.IsNullOrEmpty(myRow.Field<string>("PaxCondition")) || (myRow.Field<string>("PaxCondition").Trim() == "=" ? myRow.Field<int>("PaxCount") == totalPax : myRow.Field<string>("PaxCondition").Trim() == ">=" ? (myRow.Field<int>("PaxCount") > totalPax ? false : true) : myRow.Field<string>("PaxCondition").Trim() == "<=" ? (myRow.Field<int>("PaxCount") < totalPax ? false : true) : false))
                                   && (string.IsNullOrEmpty(Convert.ToString(myRow.Field<int?>("FareDays"))) || string.IsNullOrEmpty(myRow.Field<string>("FareDaysCondition")) || (myRow.Field<string>("FareDaysCondition").Trim() == "=" ? myRow.Field<int>("FareDays") == dayCount : myRow.Field<string>("FareDaysCondition").Trim() == ">" ? (myRow.Field<int>("FareDays") > dayCount ? false : true) : myRow.Field<string>("FareDaysCondition").Trim() == "<" ? (myRow.Field<int>("FareDays") < dayCount ? false : true) : false))
                                   && ((!string.IsNullOrEmpty(myRow.Field<string>("Return_TravelDateFrom")) && !string.IsNullOrEmpty(myRow.Field<string>("Return_TravelDateTo"))) ? (DateTime.Parse(myRow.Field<string>("Return_TravelDateFrom")) <= DateTime.Parse(returnDt) && DateTime.Parse(myRow.Field<string>("Return_TravelDateTo")) >= DateTime.Parse(returnDt)) : true)
                                  )
                                  .OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));

                                    if (rowNew.Any())
                                    {
                                        var resultNew = rowNew.FirstOrDefault();
                                        adtfare = decimal.Parse(resultNew["AdtFare"].ToString());
                                        chdFare = decimal.Parse(resultNew["ChdFare"].ToString());
                                        infFare = decimal.Parse(resultNew["InfFare"].ToString());
                                        isOnlineFare = false;
                                    }
                                    #endregion
                                }
                                #endregion
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                    #endregion

                    #region
                    // Runs after the normal match, so a matching "z" result replaces any fare
                    // chosen above.
                    if (dtofflineDBfareSepcial.Rows.Count > 0)
                    {
                        // Comma-joined carrier codes of every "z" row. The list names the saved
                        // response file, so a different set of carriers leads to a new live
                        // search.
                        var codestr = string.Join(",", dtofflineDBfareSepcial.AsEnumerable().Where(d => d.Field<string>("jType").ToLower().Contains("z")).Select(u => u.Field<string>("Airline Code")));

                        // The summary table is built once per search key; a change of key in the
                        // session clears it.
                        if (HttpContext.Current.Session["dtGDSReturnData"] == null)
                        {
                            // The saved response on disk works as a second cache. When a file for
                            // this carrier list already exists, no request is sent, even for
                            // another route or date.
                            if (!File.Exists(xmlPath + "/01_1P_LowFareSearchReq_RW_Res_" + codestr + ".xml"))
                            {
                                string cabinClassStr = "";
                                // Cabin codes J, Y, F and P map to the search's cabin names; any
                                // other code leaves the text empty.
                                if (cabinCode == "J")
                                {
                                    cabinClassStr = "Business";
                                }
                                else if (cabinCode == "Y")
                                {
                                    cabinClassStr = "Economy";
                                }
                                else if (cabinCode == "F")
                                {
                                    cabinClassStr = "First";
                                }
                                else if (cabinCode == "P")
                                {
                                    cabinClassStr = "PremiumEconomy";
                                }

                                // The live search is always a round trip that returns 30 days
                                // after departure, whatever returnDt is.
                                var returnDts = DateTime.Parse(departDt);
                                returnDts = returnDts.AddDays(30);
                                string retDate = returnDts.ToString("yyyy-MM-dd");


                                TravelPortCompressResult search = new TravelPortCompressResult();
                                tpConnection.Uri = new Uri(tpUri.ToString()); // Set URI if required.

                                search.SearchLowFareSearch(departDt, retDate, depCode, retCode, cabinClassStr, int.Parse(adt), int.Parse(chd), int.Parse(inf), "R",
                                                           xmlPath, "", "", null, null, "", null, true, null, null, null);

                                XmlDocument myXmlDocument = new XmlDocument();
                                // The request document is loaded from xmlPath after
                                // SearchLowFareSearch returns, then sent through tpConnection.
                                myXmlDocument.Load(xmlPath + "/01_1P_LowFareSearchReq_RW_Rq.xml");
                                XmlDocument xmlResponse = tpConnection.SendRequest(myXmlDocument);

                                // Only a non-null response without "ErrorInfo" is saved. Otherwise
                                // no file exists, ReadXml below throws, and the outer catch
                                // returns true.
                                if (!object.Equals(xmlResponse, null) && !xmlResponse.InnerXml.Contains("ErrorInfo"))
                                {
                                    xmlResponse.Save(xmlPath.ToString() + "/01_1P_LowFareSearchReq_RW_Res_" + codestr + ".xml");
                                }
                            }



                            dataset = new DataSet();
                            // ReadXml infers one table per repeated element and links nested
                            // elements through generated "<Parent>_Id" columns, which the lookups
                            // below join on.
                            dataset.ReadXml(xmlPath + "/01_1P_LowFareSearchReq_RW_Res_" + codestr + ".xml");

                            if (!object.Equals(dataset, null))
                            {
                                // Summary columns: the solution's index, the first departing and
                                // returning carriers, the solution total, the per-type fares and
                                // the first departing booking code.
                                dtGDSReturnData = new DataTable();
                                DataColumn column = default(DataColumn);
                                column = new DataColumn("airPriceId", typeof(int));
                                dtGDSReturnData.Columns.Add(column);
                                column = new DataColumn("depAirline", typeof(String));
                                dtGDSReturnData.Columns.Add(column);
                                column = new DataColumn("retAirline", typeof(String));
                                dtGDSReturnData.Columns.Add(column);
                                column = new DataColumn("totAmount", typeof(decimal));
                                dtGDSReturnData.Columns.Add(column);
                                column = new DataColumn("AdtFare", typeof(decimal));
                                dtGDSReturnData.Columns.Add(column);
                                column = new DataColumn("ChdFare", typeof(decimal));
                                dtGDSReturnData.Columns.Add(column);
                                column = new DataColumn("InfFare", typeof(decimal));
                                dtGDSReturnData.Columns.Add(column);
                                column = new DataColumn("depBookingCode", typeof(string));
                                dtGDSReturnData.Columns.Add(column);

                                // Tables are taken by element name; a name the response lacks
                                // yields null.
                                dtAirPricingSolution = dataset.Tables["AirPricingSolution"];
                                dtJourney = dataset.Tables["Journey"];
                                dtFareInfo = dataset.Tables["FareInfo"];
                                dtAirSegment = dataset.Tables["AirSegment"];
                                dtFlightDetails = dataset.Tables["FlightDetails"];
                                dtFlightDetailsRef = dataset.Tables["FlightDetailsRef"];
                                dtFareRuleKey = dataset.Tables["FareRuleKey"];
                                dtBookingCodeInfo = dataset.Tables["CodeshareInfo"];
                                dtPassengerType = dataset.Tables["PassengerType"];
                                dtBookingInfo = dataset.Tables["BookingInfo"];

                                dtAirSegmentRef = dataset.Tables["AirSegmentRef"];
                                dtAirPriceInfo = dataset.Tables["AirPricingInfo"];
                                dtFareInfoRef = dataset.Tables["FareInfoRef"];
                                dtConnection = dataset.Tables["Connection"];

                                // The clone is empty, so its price columns can be retyped to
                                // decimal before any rows are imported.
                                dtPricingSolutionClone = dtAirPricingSolution.Clone();
                                dtPricingSolutionClone.Columns["TotalPrice"].DataType = typeof(decimal);
                                dtPricingSolutionClone.Columns["BasePrice"].DataType = typeof(decimal);
                                dtPricingSolutionClone.Columns["Taxes"].DataType = typeof(decimal);

                                //For converting Fare String to decimal
                                foreach (DataRow row in dtAirPricingSolution.Rows)
                                {
                                    // Each price text loses its first three characters, and the
                                    // rest is converted to decimal when ImportRow copies the row
                                    // into the clone.
                                    string totalPrice = row["TotalPrice"].ToString().Remove(0, 3);
                                    string basePrice = row["BasePrice"].ToString().Remove(0, 3);
                                    string taxes = row["Taxes"].ToString().Remove(0, 3);
                                    row["TotalPrice"] = totalPrice;
                                    row["BasePrice"] = basePrice;
                                    row["Taxes"] = taxes;
                                    dtPricingSolutionClone.ImportRow(row);
                                }
                                dtAirPricingSolution = dtPricingSolutionClone.DefaultView.ToTable();


                                // One summary row per pricing solution. BindFlightDetails refills
                                // the shared per-solution tables on each pass, so they must be
                                // read before the next iteration.
                                for (int i = 0; i < dtAirPricingSolution.Rows.Count; i++)
                                {
                                    decimal adtBasePrice = 0;
                                    decimal chdBasePrice = 0;
                                    decimal infBasePrice = 0;

                                    string AirPricingSolution_Id = dtAirPricingSolution.Rows[i]["AirPricingSolution_Id"].ToString();
                                    BindFlightDetails(AirPricingSolution_Id);

                                    for (int k = 0; k < dtNewAirPrice.Rows.Count; k++)
                                    {
                                        try
                                        {
                                            string passengerType = dtNewAirPrice.Rows[k]["PassengerType"].ToString();
                                            // The per-type fare is BasePrice plus Taxes of the
                                            // pricing info, both without their first three
                                            // characters. If a type appears twice, the later row
                                            // wins; a row that fails to parse leaves that type at
                                            // 0.
                                            var faretemp = decimal.Parse(dtNewAirPrice.Rows[k]["BasePrice"].ToString().Remove(0, 3).ToString());
                                            var taxtemp = decimal.Parse(dtNewAirPrice.Rows[k]["Taxes"].ToString().Remove(0, 3).ToString());

                                            // Only ADT, CNN and INF are used; other passenger
                                            // types are ignored.
                                            if (passengerType == "ADT")
                                            {
                                                adtBasePrice = faretemp + taxtemp;
                                            }
                                            else if (passengerType == "CNN")
                                            {
                                                chdBasePrice = faretemp + taxtemp;
                                            }
                                            else if (passengerType == "INF")
                                            {
                                                infBasePrice = faretemp + taxtemp;
                                            }
                                        }
                                        catch (Exception ex)
                                        {

                                        }

                                    }

                                    DataRow dr = dtGDSReturnData.NewRow();
                                    dr["airPriceId"] = i;
                                    // Row 0 is the earliest segment after sorting by
                                    // DepartureTime. A solution with no segment in either group
                                    // throws here, and the call ends in the outer catch.
                                    dr["depAirline"] = dtDepartFlight.Rows[0]["Carrier"].ToString();
                                    dr["retAirline"] = dtReturnFlight.Rows[0]["Carrier"].ToString();
                                    dr["totAmount"] = decimal.Parse(dtAirPricingSolution.Rows[i]["TotalPrice"].ToString());
                                    dr["AdtFare"] = adtBasePrice;
                                    dr["ChdFare"] = chdBasePrice;
                                    dr["InfFare"] = infBasePrice;
                                    dr["depBookingCode"] = dtDepartFlight.Rows[0]["BookingCode"].ToString();

                                    dtGDSReturnData.Rows.Add(dr);
                                }

                                // Cached so that later calls with the same search key reuse the
                                // summary without reading the file again.
                                HttpContext.Current.Session["dtGDSReturnData"] = dtGDSReturnData;
                            }
                        }
                        else
                        {
                            dtGDSReturnData = (DataTable)HttpContext.Current.Session["dtGDSReturnData"];
                        }

                        // Special rows first try the one-way rules directly; return-side columns
                        // are not checked here, even for a round trip.
                        var rowSp = dtofflineDBfareSepcial.AsEnumerable()
                                                    .Where(myRow => myRow.Field<string>("Airline Code") == depAirlineCode && (myRow.Field<string>("ViaPoint").Trim() == "" || myRow.Field<string>("ViaPoint").Split('/').First() == stopOver.ToString())
                                                    && (string.IsNullOrEmpty(myRow.Field<string>("BookingClass")) || myRow.Field<string>("BookingClass").Contains(depBookingCode)) &&
                                                    (string.IsNullOrEmpty(myRow.Field<string>("PaxCondition")) || (myRow.Field<string>("PaxCondition").Trim() == "=" ? myRow.Field<int>("PaxCount") == totalPax : myRow.Field<string>("PaxCondition").Trim() == ">=" ? (myRow.Field<int>("PaxCount") > totalPax ? false : true) : myRow.Field<string>("PaxCondition").Trim() == "<=" ? (myRow.Field<int>("PaxCount") < totalPax ? false : true) : false))
                                                     && (string.IsNullOrEmpty(Convert.ToString(myRow.Field<int?>("FareDays"))) || string.IsNullOrEmpty(myRow.Field<string>("FareDaysCondition")) || (myRow.Field<string>("FareDaysCondition").Trim() == "=" ? myRow.Field<int>("FareDays") == dayCount : myRow.Field<string>("FareDaysCondition").Trim() == ">" ? (myRow.Field<int>("FareDays") > dayCount ? false : true) : myRow.Field<string>("FareDaysCondition").Trim() == "<" ? (myRow.Field<int>("FareDays") < dayCount ? false : true) : false))
                                                    )
                                                    .OrderBy(myRow => myRow.Field<decimal>("TotalPrice"));

                        if (rowSp.Any())
                        {
                            // A direct match applies the stored fares with no live comparison.
                            var resultsp = rowSp.FirstOrDefault();
                            adtfare = decimal.Parse(resultsp["AdtFare"].ToString());
                            chdFare = decimal.Parse(resultsp["ChdFare"].ToString());
                            infFare = decimal.Parse(resultsp["InfFare"].ToString());
                            isOnlineFare = false;
                        }
                        else
                        {
                            try
                            {
                                // Takes the first "z" row for the carrier in table order, not the
                                // cheapest. If there is none, the null row makes the query below
                                // throw when Any enumerates it, and the empty catch leaves the
                                // fares and return value unchanged.
                                var offlineFareSelect = dtofflineDBfareSepcial.AsEnumerable().Where(x => x.Field<string>("Airline Code") == depAirlineCode).FirstOrDefault();
                                // Cheapest live solution whose first departing carrier matches and
                                // whose departing booking code appears inside the stored row's
                                // BookingClass text.
                                var row = dtGDSReturnData.AsEnumerable()
                                                        .Where(x => x.Field<string>("depAirline") == depAirlineCode && offlineFareSelect.Field<string>("BookingClass").Contains(x.Field<string>("depBookingCode")))
                                                        .OrderBy(x => x.Field<decimal>("totAmount")).Take(1);
                                if (row.Any())
                                {
                                    // The stored fares are applied first so that the comparison
                                    // below uses them.
                                    adtfare = decimal.Parse(offlineFareSelect["AdtFare"].ToString());
                                    chdFare = decimal.Parse(offlineFareSelect["ChdFare"].ToString());
                                    infFare = decimal.Parse(offlineFareSelect["InfFare"].ToString());

                                    var result = row.FirstOrDefault();

                                    // The live solution total is compared with the stored fares
                                    // multiplied by the passenger counts and summed. For example,
                                    // one of each type stored 300 + 200 + 50 = 550 against a live
                                    // total of 520 switches to the live per-type fares. Either way
                                    // isOnlineFare becomes false.
                                    if (decimal.Parse(result["totAmount"].ToString()) < (adtfare * int.Parse(adt) + chdFare * int.Parse(chd) + infFare * int.Parse(inf)))
                                    {
                                        adtfare = decimal.Parse(result["AdtFare"].ToString());
                                        chdFare = decimal.Parse(result["ChdFare"].ToString());
                                        infFare = decimal.Parse(result["InfFare"].ToString());

                                    }

                                    isOnlineFare = false;
                                }
                            }
                            catch (Exception ex)
                            {

                            }

                        }

                    }
                    #endregion
                    #endregion

                }
            }
            catch (Exception ex)
            {
                // Any failure outside the inner catches falls back to the live fare, and only the
                // stack trace is logged.
                isOnlineFare = true;
                exceptionHandler.WriteApplicationError(ex.StackTrace);
            }

            return isOnlineFare;
        }

        /// <summary>
        /// Builds the stored-fare query from the fields ConvertOffline_Online set, then records the
        /// outcome in the session: the table when it has rows, the "IsOfflineDBfare" flag when it
        /// is empty, and nothing when the helper returns null.
        /// </summary>
        private void checkOfflineFare(string accountNo)
        {
            offlineMaster.Depart = departCode;
            offlineMaster.Destination = arrivalCode;
            offlineMaster.DateFrom = DateTime.Parse(departDate);
            offlineMaster.CabinClassCode = cabinClass;
            offlineMaster.AdtCount = int.Parse(adtCount);
            // A child or infant count of "0" is not written, so that property keeps whatever an
            // earlier call on this shared offlineMaster set.
            if (chdCount != "0")
                offlineMaster.ChdCount = int.Parse(chdCount);
            if (infCount != "0")
                offlineMaster.InfCount = int.Parse(infCount);

            offlineMaster.AccountNo = accountNo;
            offlineMaster.jType = jTypeStr;
            // The helper's table replaces dtofflineDBfare outright, so a null result makes
            // ConvertOffline_Online skip the stored-fare block.
            dtofflineDBfare = offlineMasterHelper.GetOfflineDBfare(offlineMaster);

            if (!object.Equals(dtofflineDBfare, null))
            {
                if (dtofflineDBfare.Rows.Count == 0)
                {
                    HttpContext.Current.Session["IsOfflineDBfare"] = "1";
                }

                if (dtofflineDBfare.Rows.Count > 0)
                    HttpContext.Current.Session["dtofflineDBfare"] = dtofflineDBfare;
            }
        }
        /// <summary>
        /// Returns the "Airline Code" values of the stored-fare airline list for a route, date,
        /// cabin and account. It returns null when the query gives no table or no rows, or throws,
        /// so a returned list is never empty.
        /// </summary>
        public List<string> FindListOfAirlines(string _departCode, string _arrivalCode, string _departDate, string _cabinClass, string websiteid)
        {
            List<string> airlineCodes = new List<string>();
            try
            {
                // Maps the cabin words BIZ, ECO, FST and FLX to J, Y, F and P; any other value
                // passes through unchanged.
                if (_cabinClass == "BIZ")
                {
                    _cabinClass = "J";
                }
                else if (_cabinClass == "ECO")
                {
                    _cabinClass = "Y";
                }
                else if (_cabinClass == "FST")
                {
                    _cabinClass = "F";
                }
                else if (_cabinClass == "FLX")
                {
                    _cabinClass = "P";
                }

                DataTable dt = new DataTable();
                // Only these properties are set; AdtCount, jType and the rest keep the values from
                // earlier calls on this instance.
                offlineMaster.Depart = _departCode;
                offlineMaster.Destination = _arrivalCode;
                offlineMaster.DateFrom = DateTime.Parse(_departDate);
                offlineMaster.CabinClassCode = _cabinClass;
                offlineMaster.AccountNo = websiteid;

                dt = offlineMasterHelper.GetOfflineDbFareAirlineList(offlineMaster);
                if (!object.Equals(dt, null))
                {
                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            airlineCodes.Add(dr["Airline Code"].ToString());
                        }
                    }
                    else
                    {
                        airlineCodes = null;
                    }
                }
                else
                {
                    airlineCodes = null;
                }
            }
            catch (Exception ex)
            {
                airlineCodes = null;
            }
            return airlineCodes;
        }

        /// <summary>
        /// Passes the cabin code and jType through unmapped and returns the helper's table, or null
        /// when the date fails to parse or the query throws.
        /// </summary>
        public DataTable GetDetailsOfAirlines(string _departCode, string _arrivalCode, string _departDate, string _cabinClass, string AccountNo, string jType = null)
        {
            DataTable dt = new DataTable();
            try
            {
                offlineMaster.Depart = _departCode;
                offlineMaster.Destination = _arrivalCode;
                offlineMaster.DateFrom = DateTime.Parse(_departDate);
                offlineMaster.CabinClassCode = _cabinClass;
                offlineMaster.AccountNo = AccountNo;
                offlineMaster.jType = jType;

                dt = offlineMasterHelper.GetOfflineDbFareAirlineDetail(offlineMaster);
            }
            catch (Exception ex)
            {
                dt = null;
            }
            return dt;
        }

        /// <summary>
        /// Sets Type "A" and returns the "airlinecodes" values of the prohibited-carriers list for
        /// the account, or null when there is no table, there are no rows, or an exception occurs.
        /// </summary>
        public List<string> FindListOfAirlinesCode(string websiteid, string origin = null, string destination = null)
        {
            List<string> airlineCodes = new List<string>();
            try
            {
                DataTable dt = new DataTable();
                offlineMaster.Type = "A";
                offlineMaster.AccountNo = websiteid;

                dt = offlineMasterHelper.GetProhibitedCarriersAirlineCodeList(offlineMaster);
                if (!object.Equals(dt, null))
                {
                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            airlineCodes.Add(dr["airlinecodes"].ToString());
                        }
                    }
                    else
                    {
                        airlineCodes = null;
                    }
                }
                else
                {
                    airlineCodes = null;
                }
            }
            catch (Exception ex)
            {
                airlineCodes = null;
            }
            return airlineCodes;
        }

        #region "TPFlightData"
        /// <summary>
        /// For one pricing solution, rebuilds its journeys, its pricing infos tagged with passenger
        /// type codes, and their booking infos, then lets BindSegmentRefDetails derive the
        /// segments. Results go into shared fields that ConvertOffline_Online reads; errors are
        /// logged and can leave the tables partly filled.
        /// </summary>
        private void BindFlightDetails(string AirPriceSolId)
        {
            try
            {
                //For Journey
                dtNewJouney = dtJourney.Clone();
                if (!object.Equals(dtJourney, null))
                {
                    // Journey rows are matched on the generated AirPricingSolution_Id column.
                    for (int i = 0; i <= dtJourney.Rows.Count - 1; i++)
                    {
                        if (dtJourney.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                            dtNewJouney.ImportRow(dtJourney.Rows[i]);
                    }
                }

                //Find Airpricess
                dtNewAirPrice = dtAirPriceInfo.Clone();

                // Passenger type codes come from the PassengerType table, joined on
                // AirPricingInfo_Id, and are stored in this added column.
                dtNewAirPrice.Columns.Add("PassengerType");

                // airPriceCount tracks the index of the row just imported into dtNewAirPrice, so
                // the type is written onto that row.
                int airPriceCount = 0;
                if (!object.Equals(dtAirPriceInfo, null))
                {
                    for (int i = 0; i < dtAirPriceInfo.Rows.Count; i++)
                    {
                        if (dtAirPriceInfo.Rows[i]["AirPricingSolution_Id"].ToString() == AirPriceSolId)
                        {
                            dtNewAirPrice.ImportRow(dtAirPriceInfo.Rows[i]);

                            try
                            {
                                // Takes the Code of the first PassengerType row for this pricing
                                // info. When there is none, First throws, the error is logged, and
                                // the type stays empty, so the caller skips that row's fare.
                                var passengerType = dtPassengerType.AsEnumerable().Where(r => r.Field<int>("AirPricingInfo_Id") == int.Parse(dtNewAirPrice.Rows[airPriceCount]["AirPricingInfo_Id"].ToString()))
                                                                                    .Select(r => r.Field<string>("Code")).First();

                                dtNewAirPrice.Rows[airPriceCount]["PassengerType"] = passengerType;
                            }
                            catch (Exception ex)
                            {
                                exceptionHandler.WriteApplicationError(ex.StackTrace);
                            }

                            airPriceCount++;
                        }
                    }
                }

                // Keeps the booking infos that belong to this solution's pricing infos, joined on
                // AirPricingInfo_Id.
                dtBookingInfoClone = dtBookingInfo.Clone();
                for (int i = 0; i < dtNewAirPrice.Rows.Count; i++)
                {
                    for (int j = 0; j < dtBookingInfo.Rows.Count; j++)
                    {
                        if (dtNewAirPrice.Rows[i]["AirPricingInfo_Id"].ToString() == dtBookingInfo.Rows[j]["AirPricingInfo_Id"].ToString())
                            dtBookingInfoClone.ImportRow(dtBookingInfo.Rows[j]);
                    }
                }

                //For Segment Ref
                BindSegmentRefDetails();

                //For Flight Details
                BindSegmentRefDetails();

            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
            }
        }

        /// <summary>
        /// Follows each journey to its AirSegmentRef rows (by Journey_Id) and then to AirSegment
        /// rows (by Key). It splits the segments into departing (Group "0") and returning (any
        /// other Group), sorts each set by DepartureTime, and copies booking codes onto the
        /// departing segments.
        /// </summary>
        private void BindSegmentRefDetails()
        {
            try
            {
                //filter Journey Details
                isFareVisible = true;
                dtNewAirSegmentRef = dtAirSegmentRef.Clone();
                for (int i = 0; i < dtNewJouney.Rows.Count; i++)
                {
                    for (int j = 0; j < dtAirSegmentRef.Rows.Count; j++)
                    {
                        if (dtAirSegmentRef.Rows[j]["Journey_Id"].ToString() == dtNewJouney.Rows[i]["Journey_Id"].ToString())
                            dtNewAirSegmentRef.ImportRow(dtAirSegmentRef.Rows[j]);
                    }
                }

                //Filter TPAirSegment
                dtNewAirSeg = dtAirSegment.Clone();
                for (int i = 0; i < dtNewAirSegmentRef.Rows.Count; i++)
                {
                    for (int j = 0; j < dtAirSegment.Rows.Count; j++)
                    {
                        if (dtAirSegment.Rows[j]["Key"].ToString() == dtNewAirSegmentRef.Rows[i]["Key"].ToString())
                            dtNewAirSeg.ImportRow(dtAirSegment.Rows[j]);
                    }
                }

                //For Find Depart & Return
                dtDepartFlight = dtNewAirSeg.Clone();
                dtReturnFlight = dtNewAirSeg.Clone();

                int check = 0;
                // m stays 0: each pass moves the first remaining row into a group and removes it,
                // so the loop ends once dtNewAirSeg is empty.
                for (int m = 0; m < dtNewAirSeg.Rows.Count; )
                {
                    if (dtNewAirSeg.Rows.Count > 0)
                    {
                        if (dtNewAirSeg.Rows[m]["Group"].ToString() == "0")
                        {
                            dtDepartFlight.ImportRow(dtNewAirSeg.Rows[m]);
                            dtNewAirSeg.Rows.RemoveAt(m);
                            dtNewAirSeg.AcceptChanges();
                        }
                        else
                        {
                            dtReturnFlight.ImportRow(dtNewAirSeg.Rows[m]);
                            dtNewAirSeg.Rows.RemoveAt(m);
                            dtNewAirSeg.AcceptChanges();
                        }
                    }
                    check = check + 1;
                }

                //DepartFlight
                DataView obdt = dtDepartFlight.DefaultView;
                // DepartureTime is compared as the column holds it, which is text when inferred
                // from XML; the first value in that order lands at row 0.
                obdt.Sort = "DepartureTime asc";
                dtDepartFlight = obdt.ToTable();

                //ReturnFlight
                DataView obdt1 = dtReturnFlight.DefaultView;
                obdt1.Sort = "DepartureTime asc";
                dtReturnFlight = obdt1.ToTable();

                //Booking Code Column added
                dtDepartFlight.Columns.Add("BookingCode");
                // Only departing segments receive booking codes below.
                dtReturnFlight.Columns.Add("BookingCode");

                //Find Booking Code
                for (int i = 0; i < dtDepartFlight.Rows.Count; i++)
                {
                    if (isFareVisible)
                    {
                        for (int j = 0; j < dtBookingInfoClone.Rows.Count; j++)
                        {
                            // A segment's code comes from the booking info whose SegmentRef equals
                            // the segment's Key; if several match, the last one wins.
                            if (dtDepartFlight.Rows[i]["Key"].ToString() == dtBookingInfoClone.Rows[j]["SegmentRef"].ToString())
                            {
                                dtDepartFlight.Rows[i]["BookingCode"] = dtBookingInfoClone.Rows[j]["BookingCode"].ToString();
                                dtDepartFlight.AcceptChanges();
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                exceptionHandler.WriteApplicationError(ex.StackTrace);
            }
        }
        #endregion

        #region "Acceptable and prohibited carriers"

        /// <summary>
        /// Sets Type "S" and returns the "airlineCode" values of permitted carriers whose origin
        /// and destination lists are empty or contain the given codes as substrings. Example: a row
        /// with origin "AAA,BBB" is kept for origin "BBB". It returns null when no row remains,
        /// because CopyToDataTable throws on no rows; a null origin or destination against a
        /// non-empty list also throws and yields null, as do no table or any other error.
        /// </summary>
        public List<string> FindListOfPermittedAirlinesCode(string websiteid, string origin = null, string destination = null)
        {
            List<string> airlineCodes = new List<string>();
            try
            {
                DataTable dt = new DataTable();
                offlineMaster.Type = "S";
                offlineMaster.AccountNo = websiteid;
                dt = offlineMasterHelper.GetPermittedAirlineCodeList(offlineMaster);
                if (!object.Equals(dt, null))
                {
                    if (dt.Rows.Count > 0)
                    {
                        var RecheckAirlineList = dt.AsEnumerable().Where(x => (string.IsNullOrEmpty(x.Field<string>("origin")) || x.Field<string>("origin").Contains(origin))
                                                                        && (string.IsNullOrEmpty(x.Field<string>("destination")) || x.Field<string>("destination").Contains(destination))).CopyToDataTable();

                        foreach (DataRow dr in RecheckAirlineList.Rows)
                        {
                            airlineCodes.Add(dr["airlineCode"].ToString());
                        }
                    }
                    else
                    {
                        airlineCodes = null;
                    }
                }
                else
                {
                    airlineCodes = null;
                }
            }
            catch (Exception ex)
            {
                airlineCodes = null;
            }
            return airlineCodes;
        }

        #endregion

    }
}
