/*
 * Works out per-passenger markup amounts for an air fare from rule rows that MarkupHelper returns,
 * caching rule tables in the ASP.NET session so later calls in the same session skip the database.
 * getTotalMarkupValue and getTotalMarkupWithMarkupType both write adult, child and infant amounts
 * into caller-supplied ref variables and return a total; the first also honours a default markup
 * read by CheckIsDefaultMarkupOn. The second scores each rule by how many wildcard fields it holds
 * and sorts the most general rules first. Because each later match overwrites, the most specific
 * fitting rule decides each passenger type; a second pass over rules tied to a return booking
 * class is then averaged in. getCountryName separately maps a city code to the DestinationStr text
 * in an XML file, and instance fields carry working state from one call to the next, so a result
 * can depend on earlier calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Configuration;
using System.Web;
using System.Data.SqlClient;

/// <summary>
/// Has no constructor logic and keeps all state in fields set at declaration. The Markup object
/// serves both as the query parameter set for MarkupHelper and as the carrier of the journey type
/// that later matching reads.
/// </summary>
public class Markup_Function
{
    #region "Variables"

    /// <summary>
    /// Within both public methods these names are hidden by the ref parameters of the same name, so
    /// assignments there reach the caller's variables and these fields keep their default of zero.
    /// </summary>
    decimal adtMarkup;
    decimal chdMarkup;
    decimal infMarkup;

    /// <summary>
    /// Results of the return-booking-class pass in getTotalMarkupWithMarkupType; reset to zero at
    /// the start of each matching run and merged into the ref amounts at its end, so values from an
    /// earlier call do not leak into a later one that reaches matching.
    /// </summary>
    decimal adtMarkup1;
    decimal chdMarkup1;
    decimal infMarkup1;

    /// <summary>
    /// Shared parameter object: each database call sets some properties on it, and the jType set
    /// during a database fetch stays on it and is read by the return-leg checks of later calls,
    /// including calls that load rules from the session.
    /// </summary>
    Markup markup = new Markup();
    /// <summary>
    /// Data access for rule rows and default-markup settings; MarkupDetails_InsertDeleteSelect
    /// yields a DataSet whose first table is read, and MarkupManage_SelectUpdate yields a DataTable
    /// whose first row is read.
    /// </summary>
    MarkupHelper markupHelper = new MarkupHelper();
    DataSet dsMarkup = new DataSet();
    /// <summary>
    /// Working rule table; it is reassigned in turn to the fetched, session-cached or filtered
    /// table, so after getTotalMarkupWithMarkupType it may hold only the subset used by the last
    /// pass.
    /// </summary>
    DataTable dtMarkupDetails = new DataTable();
    /// <summary>
    /// getTotalMarkupValue always reassigns totalMarkup. getTotalMarkupWithMarkupType returns it
    /// even on paths that skip its assignment, and then the value left by an earlier call on this
    /// instance comes back, or zero for a new instance. totalMarkup1 holds the return-booking-class
    /// total.
    /// </summary>
    decimal totalMarkup = 0, totalMarkup1 = 0;
    /// <summary>
    /// Wildcard tally for the rule row currently being ranked.
    /// </summary>
    int priorityCount = 0;
    DataTable dtReturnMarkupDetails = new DataTable();
    /// <summary>
    /// Managed-markup settings table, mirrored into the session under "dtManageMarkup".
    /// </summary>
    DataTable dtManageMarkup = new DataTable();
    /// <summary>
    /// Set by CheckIsDefaultMarkupOn from the first managed-markup row whenever that row exists,
    /// even when the default markup is switched off.
    /// </summary>
    decimal defaultMarkupAmount = 0;

    /// <summary>
    /// isMinPrice and isMaxPrice are overwritten at the start of every price-band check, so their
    /// initial true values never decide a match.
    /// </summary>
    bool isDefaultMarkupOn = false, isMinPrice = true, isMaxPrice = true;

    #endregion

    public Markup_Function()
    {
    }

    /// <summary>
    /// Simple rule lookup with no markup-type, price, duration, stop-over or passenger-count
    /// conditions. When no default markup is on, each rule row whose route, cabin, airline, country
    /// and booking code fit sets the flat Markup value for its passenger type, and later rows
    /// overwrite earlier ones. When the default is on, the adult gets defaultMarkupAmount and the
    /// other types zero. adtCount, retAirlineCode, retBookingCode and jType do not influence the
    /// result, which is the sum of the three ref amounts.
    /// </summary>
    public decimal getTotalMarkupValue(string departCode, string arrivalCode, string airlineCode, string cabinClass, int adtCount, int chdCount, int infCount, string departDt, ref decimal adtMarkup, ref decimal chdMarkup, ref decimal infMarkup, string websiteId, string fareType, string country, string bookingCode, string retAirlineCode, string retBookingCode, string jType)
    {
        // The default check runs first on every call, and its own session cache means the settings
        // row is read from the database at most once per session while the result is non-null.
        if (!CheckIsDefaultMarkupOn())
        {
            // On a cache miss the rule rows are fetched with the route, cabin, departure date,
            // account and country; the fetched table is not written back to the session in this
            // method.
            if (object.Equals(HttpContext.Current.Session["dtmarkupdetails"], null))
            {
                // Starting from a fresh empty table means a null DataSet below leaves no rows from
                // an earlier call on this instance.
                dtMarkupDetails = new DataTable();

                // Properties not set here, such as AirlineCode or jType, go into the query with
                // whatever values earlier calls on this instance gave the shared markup object.
                markup.DepartCode = departCode;
                markup.ArrivalCode = arrivalCode;
                markup.CabinClass = cabinClass;
                // DateTime.Parse uses the current culture and throws FormatException for text it
                // cannot read, so departDt must be a date the server culture accepts; nothing in
                // this method catches the exception.
                markup.TravelDateFrom = DateTime.Parse(departDt);
                markup.Sa_AccountNo = websiteId;
                markup.DestinationCountry = country;
                markup.Type = "S";

                // A null DataSet leaves dtMarkupDetails as the empty table created above, so no
                // markup is computed from rules.
                dsMarkup = markupHelper.MarkupDetails_InsertDeleteSelect(markup);

                if (!object.Equals(dsMarkup, null))
                {
                    dtMarkupDetails = dsMarkup.Tables[0];
                }
            }
            else
            {
                // Reads the table stored under "dtMarkupDetails", which
                // getTotalMarkupWithMarkupType keeps sorted most-general-first, so the
                // last-match-wins loop below favours the most specific fitting row. The as cast
                // gives null when the entry is missing or not a DataTable.
                dtMarkupDetails = new DataTable();
                dtMarkupDetails = HttpContext.Current.Session["dtMarkupDetails"] as DataTable;
            }

            // When the table is null or empty the ref parameters are not reset, so the incoming
            // values of adtMarkup, chdMarkup and infMarkup pass straight into the returned sum.
            if (!object.Equals(dtMarkupDetails, null))
            {
                if (dtMarkupDetails.Rows.Count > 0)
                {
                    // Zeroing here means a passenger type with no fitting row ends with zero
                    // rather than the caller's incoming value.
                    adtMarkup = 0;
                    chdMarkup = 0;
                    infMarkup = 0;

                    bool specflag = true;

                    // Published-only fare searches get no markup when the isPublishedMarkOn app
                    // setting is "0", and the amounts then stay at the zeros set above. fareType
                    // must not be null, and the setting has to be present whenever fareType
                    // contains that text, because both are dereferenced without a guard.
                    if (fareType.Contains("PublicFaresOnly"))
                    {
                        if (ConfigurationManager.AppSettings["isPublishedMarkOn"].ToString() == "0")
                        {
                            specflag = false;
                        }
                    }

                    if (specflag)
                    {
                        string id = "";
                        // Rows are checked in table order and every fitting row overwrites the
                        // amount for its passenger type, so the last fitting row wins; id ends up
                        // holding the Id of the last row that set any amount.
                        for (int i = 0; i < dtMarkupDetails.Rows.Count; i++)
                        {
                            // markupStr is a comma-separated rule key read by position: 0
                            // departure, 1 arrival, 2 cabin, 3 airline, 4 country. Example:
                            // "AAA,0,Y,0,0" applies to departures from AAA in cabin Y to any
                            // arrival, airline and country. A key with fewer than five parts
                            // throws IndexOutOfRangeException, which this method does not catch.
                            string arr = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[1].Trim();
                            string air = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[3].Trim();
                            string count = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[4].Trim();
                            string cabin = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[2].Trim();
                            string dep = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[0].Trim();
                            string bookingc = dtMarkupDetails.Rows[i]["bookingCode"].ToString().Trim();


                            // A "0" in a key position is a wildcard, and for the airline an empty
                            // value is one too. The booking test is a substring check on the row's
                            // bookingCode text, so bookingCode "Q" fits a row holding "Q,V" and
                            // also one holding "QX". An empty bookingCode fits every row, and a
                            // null one makes Contains throw ArgumentNullException.
                            if ((air == airlineCode || air == "0" || air == "") && (count == country || count == "0") && (arr == arrivalCode || arr == "0") && (cabin == cabinClass || cabin == "0") && (dep == departCode || dep == "0") && ((bookingc.Contains(bookingCode)) || bookingc == ""))
                            {
                                // PaxType "0" applies the row to every passenger type, so one
                                // wildcard row can set the adult, child and infant amounts in a
                                // single iteration.
                                if (dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim().ToLower() == "adt" || dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim() == "0")
                                {
                                    // Markup is taken as a flat amount here with no percentage
                                    // handling, unlike getTotalMarkupWithMarkupType; an empty or
                                    // non-numeric value makes decimal.Parse throw.
                                    adtMarkup = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                    id = dtMarkupDetails.Rows[i]["Id"].ToString();
                                }

                                // Child and infant amounts are assigned only when that passenger
                                // type is present, so with chdCount 0 chdMarkup stays at the zero
                                // set above even if a "chd" row fits.
                                if (chdCount != 0)
                                {
                                    if (dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim().ToLower() == "chd" || dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim() == "0")
                                    {
                                        chdMarkup = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                        id = dtMarkupDetails.Rows[i]["Id"].ToString();
                                    }
                                }

                                if (infCount != 0)
                                {
                                    if (dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim().ToLower() == "inf" || dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim() == "0")
                                    {
                                        infMarkup = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                        id = dtMarkupDetails.Rows[i]["Id"].ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // With the default markup on, the rule table is never consulted: only the adult amount
            // is set, and child and infant get zero. For example, defaultMarkupAmount 15 with two
            // adults and a child still returns 15.
            adtMarkup = defaultMarkupAmount;
            chdMarkup = 0;
            infMarkup = 0;
        }


        // The total is a plain sum of one amount per passenger type, not multiplied by the
        // passenger counts; adult 10, child 5 and infant 0 give 15 for any number of travellers.
        totalMarkup = adtMarkup + chdMarkup + infMarkup;

        return totalMarkup;
    }
    /// <summary>
    /// Reads the managed-markup settings, caching them in the session under "dtManageMarkup", and
    /// sets defaultMarkupAmount and isDefaultMarkupOn from the first row only. A null table or a
    /// table without rows reports the default as off.
    /// </summary>
    private bool CheckIsDefaultMarkupOn()
    {
        // The session cache is checked first, and a stored table, even an empty one, is reused
        // without a database call.
        if (object.Equals(HttpContext.Current.Session["dtManageMarkup"], null))
        {
            // Setting Type on the shared markup object also changes it for later
            // MarkupDetails_InsertDeleteSelect calls, which set Type "S" themselves anyway.
            markup.Type = "S";

            dtManageMarkup = markupHelper.MarkupManage_SelectUpdate(markup);

            // A null result is stored too, and because a null session entry reads as a miss, the
            // database is queried again on each call until a table comes back.
            HttpContext.Current.Session["dtManageMarkup"] = dtManageMarkup;
        }
        else
            dtManageMarkup = HttpContext.Current.Session["dtManageMarkup"] as DataTable;

        if (!object.Equals(dtManageMarkup, null))
        {
            if (dtManageMarkup.Rows.Count > 0)
            {
                // The amount is parsed before the on/off flag is read, so an empty or non-numeric
                // markupAmount throws FormatException even when the default markup is off.
                defaultMarkupAmount = decimal.Parse(dtManageMarkup.Rows[0]["markupAmount"].ToString());

                // A Boolean column value converts to "True" or "False"; the comparison is
                // case-sensitive, so text such as "true" or "1" counts as off.
                if (dtManageMarkup.Rows[0]["isMarkupOn"].ToString() == "True")
                    isDefaultMarkupOn = true;
                else
                    isDefaultMarkupOn = false;
            }
            else
                isDefaultMarkupOn = false;
        }
        else
            isDefaultMarkupOn = false;

        return isDefaultMarkupOn;
    }

    /// <summary>
    /// Looks up cityCode in the DestinationStr XML under the configured path and returns the
    /// DestinationStr text of the first Destination element with that code, or an empty string when
    /// none matches or anything fails. The file is loaded from disk on every call.
    /// </summary>
    public string getCountryName(string cityCode)
    {
        string country = "", countryMarkup = "";

        try
        {
            // The "path" app setting is prefixed verbatim, so it must end with a separator for the
            // relative part to join correctly; a missing setting throws inside the try and yields
            // the empty result.
            string XMLpath = ConfigurationManager.AppSettings["path"].ToString() + "xmlfiles/MasterDetailsXML/DestinationStr.xml";
            XElement xelement = XElement.Load(XMLpath.ToString());
            // Codes are compared ordinally and case-sensitively. Each Destination element needs
            // both a code and a DestinationStr child, because a missing child makes .Value throw
            // NullReferenceException during enumeration, and the catch then returns an empty
            // result even if a later element would match.
            IEnumerable<string> resultList = from x in xelement.Elements("Destination")
                                             where (x.Element("code").Value == cityCode)
                                             select x.Element("DestinationStr").Value;

            // Any() and First() each enumerate the lazy query, so the elements are scanned up to
            // the first match twice; when codes are duplicated, the earliest element in document
            // order wins.
            if (resultList.Any())
                countryMarkup = resultList.First();
            else
                countryMarkup = country;

            return countryMarkup;
        }
        catch (Exception ex)
        {
            // Every exception, including a missing file or malformed XML, is reported the same way
            // as an unknown code: the empty string held in country.
            return countryMarkup = country;
        }
    }

    /// <summary>
    /// Full rule evaluation. It loads and ranks rule rows once per session, then applies the rows
    /// without a return booking class and, separately, those with one. Each row is checked for
    /// airline, arrival and booking code, price band, trip duration, stop-over counts and passenger
    /// count per passenger type. Fixed ("F") or percentage ("P") amounts go into the ref
    /// parameters, and the two passes are averaged where both produced a value. Exceptions during
    /// matching are swallowed, leaving whatever amounts had been reached.
    /// </summary>
    public decimal getTotalMarkupWithMarkupType(string departCode, string arrivalCode, string airlineCode, string cabinClass, int adtCount, int chdCount, int infCount, string departDt, string returnDt, decimal totalDepartDuration, decimal totalReturnDuration, ref decimal adtMarkup, ref decimal chdMarkup, ref decimal infMarkup, string websiteId, string fareType, string country, decimal adtFare, decimal chdFare, decimal infFare, int departStopOverCount, int returnStopOverCount, string bookingCode, string retBookingCode = null, string specialJourneyMarkup = null, string jTypeStr = null, string AdtPaxType = null)
    {
        // Set from AdtPaxType only when children are present; it stays empty otherwise.
        string chdJT = String.Empty;
        // Rules are fetched only when the session holds neither a cached table nor the
        // "IsDBMarkupNull" marker; once an empty result has set that marker, later calls in the
        // session skip the database and compute nothing. The cache is keyed by neither route, date
        // nor airline, so rows fetched for the first search serve every later call in the session,
        // whatever arguments it passes.
        if (object.Equals(HttpContext.Current.Session["dtMarkupDetails"], null) && HttpContext.Current.Session["IsDBMarkupNull"] == null)
        {
            // Cabin names are mapped to single-letter codes before the query: BIZ to J, ECO to Y,
            // FST to F and FLX to P. Any other value, including one already in letter form, passes
            // unchanged, and the mapping only affects the query, since the matching below does not
            // compare cabin.
            if (cabinClass == "BIZ")
            {
                cabinClass = "J";
            }
            else if (cabinClass == "ECO")
            {
                cabinClass = "Y";
            }
            else if (cabinClass == "FST")
            {
                cabinClass = "F";
            }
            else if (cabinClass == "FLX")
            {
                cabinClass = "P";
            }


            // A fresh empty table, so that a null DataSet below leaves no rows from an earlier
            // call in place.
            dtMarkupDetails = new DataTable();

            markup.DepartCode = departCode;
            markup.ArrivalCode = arrivalCode;
            markup.CabinClass = cabinClass;
            markup.TravelDateFrom = DateTime.Parse(departDt);

            // Journey type precedence: a non-empty specialJourneyMarkup, else a non-empty
            // jTypeStr, else "R" when returnDt is non-empty and "O" otherwise.
            // ReturnTravelDateFrom is set only in that last round-trip case. For a one-way search
            // returnDt must be "" rather than null, because null fails the != "" test and
            // DateTime.Parse(null) throws ArgumentNullException outside any try.
            if (!string.IsNullOrEmpty(specialJourneyMarkup))
                markup.jType = specialJourneyMarkup;
            else
            {
                if (!string.IsNullOrEmpty(jTypeStr))
                    markup.jType = jTypeStr;
                else
                {
                    markup.jType = "O";
                    if (returnDt != "")
                    {
                        markup.jType = "R";
                        markup.ReturnTravelDateFrom = DateTime.Parse(returnDt);
                    }
                }
            }

            markup.Sa_AccountNo = websiteId;
            markup.DestinationCountry = country;
            markup.AirlineCode = airlineCode;
            markup.Type = "S";

            // The returned DataSet's first table holds the candidate rule rows. A null DataSet
            // leaves the empty table created above and sets no session entries, so the next call
            // queries again.
            dsMarkup = markupHelper.MarkupDetails_InsertDeleteSelect(markup);

            if (!object.Equals(dsMarkup, null))
            {
                dtMarkupDetails = dsMarkup.Tables[0];


                if (dtMarkupDetails.Rows.Count == 0)
                {
                    // Marking an empty result stops further queries for the rest of the session,
                    // and nothing in this class clears the marker.
                    HttpContext.Current.Session["IsDBMarkupNull"] = "1";
                }
                if (dtMarkupDetails.Rows.Count > 0)
                {
                    if (dtMarkupDetails.Rows.Count > 0)
                    {
                        // Priority counts how general a row is. A wildcard PaxType, an unset
                        // depart or return duration, missing return travel dates, unset depart or
                        // return stop-over counts and an unset booking code each add one point, as
                        // does every "0" among the markupStr parts.
                        dtMarkupDetails.Columns.Add("Priority", typeof(int));

                        for (int j = 0; j < dtMarkupDetails.Rows.Count; j++)
                        {
                            // Reset for each row because priorityCount is a field that still holds
                            // the tally of the previous row or call.
                            priorityCount = 0;
                            
                            if(dtMarkupDetails.Rows[j]["PaxType"].ToString().Trim()=="0")
                                priorityCount++;

                            // Priority reads the value columns (hours and counts), while the
                            // matching below is driven by the condition columns; a "0" or empty
                            // value adds a point either way.
                            if (dtMarkupDetails.Rows[j]["DepartDurationInHours"].ToString().Trim() == "0" || dtMarkupDetails.Rows[j]["DepartDurationInHours"].ToString().Trim() == "")
                                priorityCount++;

                            if (dtMarkupDetails.Rows[j]["ReturnDurationInHours"].ToString().Trim() == "0" || dtMarkupDetails.Rows[j]["ReturnDurationInHours"].ToString().Trim() == "")
                                priorityCount++;

                            // Empty return travel dates count as general; a DBNull value converts
                            // to the empty string through ToString, so a null column adds a point.
                            if (dtMarkupDetails.Rows[j]["ReturnTravelDateFrom"].ToString().Trim() == "")
                                priorityCount++;

                            if (dtMarkupDetails.Rows[j]["ReturnTravelDateTo"].ToString().Trim() == "")
                                priorityCount++;

                            if (dtMarkupDetails.Rows[j]["DepartStopOverCount"].ToString().Trim() == "0" || dtMarkupDetails.Rows[j]["DepartStopOverCount"].ToString().Trim() == "")
                                priorityCount++;

                            if (dtMarkupDetails.Rows[j]["ReturnStopOverCount"].ToString().Trim() == "0" || dtMarkupDetails.Rows[j]["ReturnStopOverCount"].ToString().Trim() == "")
                                priorityCount++;

                            // Only the bookingCode column is scored, and ReturnBookingClass does
                            // not affect priority.
                            if (dtMarkupDetails.Rows[j]["bookingCode"].ToString().Trim() == "0" || dtMarkupDetails.Rows[j]["bookingCode"].ToString().Trim() == "")
                                priorityCount++;

                            // markupStr parts are trimmed before comparison, but an empty part is
                            // not counted, so an empty airline, which the matching treats as a
                            // wildcard, adds no priority. Example: "0,0,Y,0,0" adds 4 points and
                            // "AAA,BBB,Y,XX,0" adds 1.
                            string[] a = dtMarkupDetails.Rows[j]["markupStr"].ToString().Split(',');
                            for (int k = 0; k < a.Length; k++)
                            {
                                if (a[k].ToString().Trim() == "0")
                                    priorityCount++;
                            }

                            // Example: a row with every optional field unset and markupStr
                            // "0,0,0,0,0" scores 8 + 5 = 13, and the same row with airline "XX"
                            // scores 12.
                            dtMarkupDetails.Rows[j]["Priority"] = priorityCount;
                        }

                        // Sorting by descending Priority puts the most general rows first. Because
                        // each fitting row in the matching loops overwrites the earlier amount,
                        // the most specific fitting row (lowest Priority) decides; in the example
                        // above, when both rows fit, the 12-point row comes later and its amount
                        // stands.
                        DataView dv = new DataView(dtMarkupDetails);
                        dv.Sort = "Priority Desc";
                        // ToTable materialises the sorted view as a new table, so the row order
                        // the matching loops rely on is held in the table itself and survives the
                        // session round trip and the Where filters below.
                        dtMarkupDetails = dv.ToTable();


                        // The sorted table, with its Priority column, is what later calls in this
                        // session read instead of querying the database.
                        HttpContext.Current.Session["dtMarkupDetails"] = dtMarkupDetails;
                    }
                }
            }
        }
        else
        {
            dtMarkupDetails = new DataTable();
            // The as cast yields null when no table was cached, for example after "IsDBMarkupNull"
            // was set. The null check below then skips matching entirely: the ref parameters keep
            // their incoming values and the totalMarkup field is returned as it stands.
            dtMarkupDetails = HttpContext.Current.Session["dtMarkupDetails"] as DataTable;
        }

        if (!object.Equals(dtMarkupDetails, null))
        {
            if (dtMarkupDetails.Rows.Count > 0)
            {
                // From this point all per-call results are reset, so they come only from this
                // call's rows; totalMarkup itself is reassigned only after the first pass
                // completes.
                adtMarkup = 0;
                chdMarkup = 0;
                infMarkup = 0;

                adtMarkup1 = 0;
                chdMarkup1 = 0;
                infMarkup1 = 0;

                totalMarkup1 = 0;

                // This is the same published-fares switch as in getTotalMarkupValue. When it
                // blocks markup, the amounts stay zero but totalMarkup is not reassigned, so the
                // method returns whatever the field held before. A null fareType or missing
                // setting throws here and is swallowed by the outer catch.
                bool specflag = true;

                try
                {
                    if (fareType.Contains("PublicFaresOnly"))
                    {
                        if (ConfigurationManager.AppSettings["isPublishedMarkOn"].ToString() == "0")
                        {
                            specflag = false;
                        }
                    }

                    if (specflag)
                    {
                        // Keeps a reference to the full sorted table, because dtMarkupDetails is
                        // replaced by the first pass's filtered copy and the second pass filters
                        // the full set again.
                        DataTable dtMarkupDetailsOneWay = dtMarkupDetails;

                        // First pass over rows without a return booking class; any exception
                        // inside it is swallowed, so the second pass and the merge still run.
                        try
                        {
                            // AdtPaxType selects which row PaxType supplies the adult amount in
                            // the first pass, with empty or null meaning "adt"; the comparison
                            // lower-cases both sides, so "ADT" also matches.
                            if (string.IsNullOrEmpty(AdtPaxType))
                            {
                                AdtPaxType = "adt";
                            }

                            // In this pass child amounts come from rows whose PaxType equals
                            // AdtPaxType or is "0". chdJT itself is not lower-cased while the row
                            // side is, so an upper-case AdtPaxType matches no child row by name.
                            if (chdCount != 0)
                            {
                                chdJT = AdtPaxType;
                            }


                            // The first pass keeps rows without a return booking class.
                            // CopyToDataTable throws InvalidOperationException when no row
                            // qualifies, the enclosing catch swallows it, and totalMarkup is then
                            // not reassigned for this call. Where keeps the priority order, so
                            // last-match-wins still picks the most specific row.
                            dtMarkupDetails = dtMarkupDetails.AsEnumerable().Where(r => string.IsNullOrEmpty(r["ReturnBookingClass"].ToString()) || r["ReturnBookingClass"].ToString().Trim() == "").CopyToDataTable();

                            for (int i = 0; i < dtMarkupDetails.Rows.Count; i++)
                            {
                                // markupStr is read by position as in getTotalMarkupValue, and a
                                // key with fewer than five parts throws and aborts the whole pass;
                                // only arrival (part 1) and airline (part 3) take part in the
                                // match below.
                                string markupType = dtMarkupDetails.Rows[i]["markupType"].ToString().Trim();
                                string arr = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[1].Trim();
                                string air = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[3].Trim();
                                string count = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[4].Trim();
                                string bookingc = dtMarkupDetails.Rows[i]["bookingCode"].ToString().Trim();
                                string cabin = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[2].Trim();
                                string dep = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[0].Trim();

                                // Airline and arrival fit on equality or wildcard; the booking
                                // test is the same substring check on bookingCode as in
                                // getTotalMarkupValue, with an empty row value fitting any
                                // booking.
                                if ((air == airlineCode || air == "0" || air == "") && (arr == arrivalCode || arr == "0") && ((bookingc.Contains(bookingCode)) || bookingc == ""))
                                {
                                    #region "adtMarkup"

                                    // An adult rule needs PaxType equal to AdtPaxType, ignoring
                                    // case, or "0" for all passenger types.
                                    if ( AdtPaxType.ToLower()== dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim().ToLower() || dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim() == "0")
                                    {
                                        // Lower bound of the price band: an empty StartingPrice or
                                        // the exact text "0.00" means no bound, and otherwise the
                                        // adult fare must be at least the parsed value. Text such
                                        // as "0" or "0.0" is parsed and compared, which for a
                                        // lower bound still admits every non-negative fare.
                                        if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) || dtMarkupDetails.Rows[i]["StartingPrice"].ToString() == "0.00")
                                            isMinPrice = true;
                                        else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) && adtFare >= decimal.Parse(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()))
                                            isMinPrice = true;
                                        else
                                            isMinPrice = false;


                                        // Only an empty value or exactly "0.00" disables the upper
                                        // bound, so EndingPrice "0" is a real limit that rejects
                                        // any fare above zero. Example: StartingPrice "100.00",
                                        // EndingPrice "500.00" and adtFare 250 pass, while adtFare
                                        // 600 fails.
                                        if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) || dtMarkupDetails.Rows[i]["EndingPrice"].ToString() == "0.00")
                                            isMaxPrice = true;
                                        else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) && adtFare <= decimal.Parse(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()))
                                            isMaxPrice = true;
                                        else
                                            isMaxPrice = false;

                                        // The remaining tests run only for rows whose price band
                                        // fits the adult fare.
                                        if (isMinPrice && isMaxPrice)
                                        {
                                            // checkFlag starts false and becomes true only through
                                            // a passing duration test or the absence of a depart
                                            // duration condition.
                                            bool checkFlag = false;

                                            // A depart condition of ">=" or "<=" compares
                                            // totalDepartDuration with DepartDurationInHours. The
                                            // return duration is examined only when that passes
                                            // and only for journey type "R", and a return
                                            // condition on a one-way journey, or any other
                                            // condition text, passes. Example: depart ">=" 5 with
                                            // a duration of 6 and return "<=" 4 with a return
                                            // duration of 5 on an "R" journey gives false.
                                            if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == ">=")
                                            {
                                                // Convert.ToDecimal runs only when a condition is
                                                // present; an empty or non-numeric hours value under
                                                // a condition throws FormatException, which ends
                                                // this pass through the catch below.
                                                if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                {
                                                    if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                    {
                                                        if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                    {
                                                        if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        checkFlag = true;
                                                    }
                                                }
                                            }
                                            else if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == "<=")
                                            {
                                                if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                {
                                                    if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                    {
                                                        if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                    {
                                                        if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        checkFlag = true;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                checkFlag = true;
                                            }

                                            // The depart stop-over test runs only if the durations
                                            // passed, and a condition other than ">=" or "<="
                                            // leaves checkFlag as it is. Example: "<=" with
                                            // DepartStopOverCount 1 admits 0 or 1 stops and
                                            // rejects 2.
                                            if (checkFlag)
                                            {
                                                if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                {
                                                    if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                    {
                                                        checkFlag = true;
                                                    }
                                                    else
                                                    {
                                                        checkFlag = false;
                                                    }
                                                }
                                                else if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                {
                                                    if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                    {
                                                        checkFlag = true;
                                                    }
                                                    else
                                                    {
                                                        checkFlag = false;
                                                    }
                                                }
                                            }
                                            // A negative returnStopOverCount skips the return
                                            // stop-over test for adults and children; when the
                                            // test does run, it applies only to journey type "R".
                                            if (returnStopOverCount > -1)
                                            {
                                                if (checkFlag)
                                                {
                                                    if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                    {
                                                        if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                    {
                                                        if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                }
                                            }

                                            // PaxCount and PaxCondition must both be set to
                                            // restrict the rule, and an unknown condition then
                                            // rejects it. ">=" admits adtCount of at least
                                            // PaxCount and "<=" at most PaxCount, while "="
                                            // compares text, so a PaxCount of "02" never equals 2.
                                            // Example: ">=" with PaxCount "2" fits adtCount 3.
                                            if (checkFlag)
                                            {
                                                // checkFlagAdt defaults to true, so rows without a
                                                // passenger-count rule apply to any number of
                                                // adults.
                                                bool checkFlagAdt = true;
                                                if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCondition"].ToString()))
                                                {
                                                    checkFlagAdt = false;

                                                    if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "=" && dtMarkupDetails.Rows[i]["PaxCount"].ToString() == adtCount.ToString())
                                                    {
                                                        checkFlagAdt = true;
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) <= adtCount)
                                                    {
                                                        checkFlagAdt = true;
                                                    }

                                                    else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) >= adtCount)
                                                    {
                                                        checkFlagAdt = true;
                                                    }
                                                }

                                                if (checkFlagAdt)
                                                {
                                                    // markupType "F" takes Markup as a fixed amount, and
                                                    // "P" takes it as a percentage of the adult fare,
                                                    // rounded to two places with Math.Round's default
                                                    // to-even rounding. For example, 5 on 250 gives
                                                    // 12.50, and 1 on 12.50 gives 0.125, stored as 0.12.
                                                    // Any other type leaves the amount unchanged.
                                                    if (markupType == "F")
                                                    {
                                                        adtMarkup = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                    }
                                                    else if (markupType == "P")
                                                    {
                                                        decimal AdtFare = adtFare;
                                                        decimal markupPer = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                        adtMarkup = Math.Round((AdtFare * markupPer) / 100, 2);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    #endregion

                                    #region "chdMarkup"

                                    // The child rule runs only when children are present and uses
                                    // chdFare and chdCount in place of the adult values; the row
                                    // PaxType must equal chdJT or be "0".
                                    if (chdCount != 0)
                                    {
                                        if (dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim().ToLower() == chdJT || dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim() == "0")
                                        {

                                            // The child price band uses chdFare with the same
                                            // bounds rules, so one band can admit the adult fare
                                            // and reject the child fare. Example: a band of 100.00
                                            // to 500.00 with adtFare 250 and chdFare 80 sets the
                                            // adult amount but not the child one.
                                            if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) || dtMarkupDetails.Rows[i]["StartingPrice"].ToString() == "0.00")
                                                isMinPrice = true;
                                            else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) && chdFare >= decimal.Parse(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()))
                                                isMinPrice = true;
                                            else
                                                isMinPrice = false;


                                            if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) || dtMarkupDetails.Rows[i]["EndingPrice"].ToString() == "0.00")
                                                isMaxPrice = true;
                                            else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) && chdFare <= decimal.Parse(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()))
                                                isMaxPrice = true;
                                            else
                                                isMaxPrice = false;

                                            if (isMinPrice && isMaxPrice)
                                            {

                                                bool checkFlag = false;

                                                // Child duration tests repeat the adult ones with
                                                // the same totalDepartDuration and
                                                // totalReturnDuration, so duration conditions never
                                                // separate passenger types.
                                                if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                {
                                                    if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            checkFlag = true;
                                                        }
                                                    }
                                                }
                                                else if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                {
                                                    if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            checkFlag = true;
                                                        }

                                                    }
                                                }
                                                else
                                                {
                                                    checkFlag = true;
                                                }
                                                if (checkFlag)
                                                {
                                                    // Stop-over limits likewise compare the journey's
                                                    // counts, not anything specific to children.
                                                    if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                    {
                                                        if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                    {
                                                        if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                }
                                                // As for adults, a negative returnStopOverCount
                                                // skips the return stop-over test.
                                                if (returnStopOverCount > -1)
                                                {
                                                    if (checkFlag)
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                        {
                                                            if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                        {
                                                            if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                    }
                                                }

                                                // The passenger-count test uses chdCount, so a count
                                                // rule on a wildcard "0" row is checked separately
                                                // against adults, children and infants and can apply
                                                // to some types and not others. Example: "=" with
                                                // PaxCount "1", adtCount 2 and chdCount 1 sets only
                                                // the child amount.
                                                if (checkFlag)
                                                {
                                                    bool checkFlagChd = true;
                                                    if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCondition"].ToString()))
                                                    {
                                                        checkFlagChd = false;

                                                        if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "=" && dtMarkupDetails.Rows[i]["PaxCount"].ToString() == chdCount.ToString())
                                                        {
                                                            checkFlagChd = true;
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) <= chdCount)
                                                        {
                                                            checkFlagChd = true;
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) >= chdCount)
                                                        {
                                                            checkFlagChd = true;
                                                        }
                                                    }

                                                    if (checkFlagChd)
                                                    {
                                                        // A percentage child markup is based on chdFare, so
                                                        // the same row can give different adult and child
                                                        // amounts, while a fixed markup gives each type the
                                                        // same value.
                                                        if (markupType == "F")
                                                        {
                                                            chdMarkup = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                        }
                                                        else if (markupType == "P")
                                                        {
                                                            decimal ChdFare = chdFare;
                                                            decimal markupPer = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                            chdMarkup = Math.Round((ChdFare * markupPer) / 100, 2);
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                    }

                                    #endregion

                                    #region "infMarkup"

                                    // Only rows with PaxType "inf" apply to infants; unlike for
                                    // adults and children, a "0" wildcard row never sets the
                                    // infant amount in this method.
                                    if (infCount != 0)
                                    {
                                        if (dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim().ToLower() == "inf")
                                        {
                                            if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) || dtMarkupDetails.Rows[i]["StartingPrice"].ToString() == "0.00")
                                                isMinPrice = true;
                                            else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) && infFare >= decimal.Parse(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()))
                                                isMinPrice = true;
                                            else
                                                isMinPrice = false;


                                            // The infant price band uses infFare, and EndingPrice
                                            // "0" would again reject any positive infant fare.
                                            if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) || dtMarkupDetails.Rows[i]["EndingPrice"].ToString() == "0.00")
                                                isMaxPrice = true;
                                            else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) && infFare <= decimal.Parse(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()))
                                                isMaxPrice = true;
                                            else
                                                isMaxPrice = false;

                                            if (isMinPrice && isMaxPrice)
                                            {
                                                bool checkFlag = false;

                                                // Infant duration tests use the same journey inputs
                                                // and the same ">=" and "<=" rules as the adult
                                                // block.
                                                if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                {
                                                    if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            checkFlag = true;
                                                        }
                                                    }
                                                }
                                                else if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                {
                                                    if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            checkFlag = true;
                                                        }

                                                    }
                                                }
                                                else
                                                {
                                                    checkFlag = true;
                                                }

                                                if (checkFlag)
                                                {
                                                    // The depart stop-over test for infants has the same
                                                    // meaning as for adults.
                                                    if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                    {
                                                        if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                    {
                                                        if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                }

                                                // Unlike the adult and child blocks, no
                                                // returnStopOverCount > -1 guard wraps this test. On
                                                // a journey of type "R" a return stop-over condition
                                                // is therefore evaluated even when -1 was passed,
                                                // and ">=" with any non-negative count then rejects
                                                // the infant rule.
                                                if (checkFlag)
                                                {
                                                    if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                    {
                                                        if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                    {
                                                        if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                }

                                                if (checkFlag)
                                                {
                                                    bool checkFlagInf = true;
                                                    if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCondition"].ToString()))
                                                    {
                                                        checkFlagInf = false;

                                                        // Infant passenger-count rules compare with
                                                        // infCount, using the same meanings of =, >= and <=
                                                        // as for adults.
                                                        if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "=" && dtMarkupDetails.Rows[i]["PaxCount"].ToString() == infCount.ToString())
                                                        {
                                                            checkFlagInf = true;
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString())<= infCount)
                                                        {
                                                            checkFlagInf = true;
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) >= infCount)
                                                        {
                                                            checkFlagInf = true;
                                                        }
                                                    }

                                                    if (checkFlagInf)
                                                    {
                                                        // The infant amount is fixed, or a percentage of
                                                        // infFare rounded to two places.
                                                        if (markupType == "F")
                                                        {
                                                            infMarkup = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                        }
                                                        else if (markupType == "P")
                                                        {
                                                            decimal InfFare = infFare;
                                                            decimal markupPer = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                            infMarkup = Math.Round((InfFare * markupPer) / 100, 2);
                                                        }
                                                    }
                                                }
                                            }
                                        }


                                    #endregion
                                    }
                                }
                            }

                            // The first-pass total is reached only if the whole loop ran without
                            // an exception. A parse failure on any row leaves totalMarkup
                            // unchanged, while the ref amounts keep whatever the rows before the
                            // failure set.
                            totalMarkup = adtMarkup + chdMarkup + infMarkup;
                        }
                        catch (Exception ex)
                        {
                           
                        }

                      
                        // Second pass over rows with a return booking class, writing to the fields
                        // ending in 1; its errors are swallowed separately so they do not undo the
                        // first pass.
                        try
                        {
                            // This filters the full sorted table again. When no row carries a
                            // ReturnBookingClass, CopyToDataTable throws, the catch below absorbs
                            // it and totalMarkup1 stays zero, so the first pass alone decides.
                            dtMarkupDetails = dtMarkupDetailsOneWay.AsEnumerable().Where(r => !string.IsNullOrEmpty(r["ReturnBookingClass"].ToString()) && r["ReturnBookingClass"].ToString().Trim() != "").CopyToDataTable();


                            if (!object.Equals(dtMarkupDetails, null) && dtMarkupDetails.Rows.Count > 0)
                            {
                                for (int i = 0; i < dtMarkupDetails.Rows.Count; i++)
                                {
                                    string markupType = dtMarkupDetails.Rows[i]["markupType"].ToString().Trim();
                                    // Only the arrival and airline parts are read from markupStr
                                    // in this pass, so a key with at least four parts is enough
                                    // here.
                                    string arr = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[1].Trim();
                                    string air = dtMarkupDetails.Rows[i]["markupStr"].ToString().Trim().Split(',')[3].Trim();
                                    string bookingc = "";
                                    try
                                    {
                                        bookingc = dtMarkupDetails.Rows[i]["ReturnBookingClass"].ToString().Trim();
                                    }
                                    catch
                                    {

                                    }
                                    // A null retBookingCode becomes empty, and since every string
                                    // contains the empty string, every row of this pass then
                                    // passes the booking test.
                                    if (retBookingCode == null)
                                        retBookingCode = "";

                                    // The booking test looks for retBookingCode as a substring of
                                    // the row's ReturnBookingClass, and the bookingCode column is
                                    // not consulted in this pass.
                                    if ((air == airlineCode || air == "0" || air == "") && (arr == arrivalCode || arr == "0") && ((bookingc.Contains(retBookingCode)) || bookingc == ""))
                                    {
                                        #region "adtMarkup"

                                        // Adult rows in this pass are chosen by the fixed text
                                        // "adt" or "0", regardless of AdtPaxType.
                                        if (dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim().ToLower() == "adt" || dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim() == "0")
                                        {
                                            // The price band for the return-class adult rule uses
                                            // the same adtFare and the same bounds rules as the
                                            // first pass.
                                            if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) || dtMarkupDetails.Rows[i]["StartingPrice"].ToString() == "0.00")
                                                isMinPrice = true;
                                            else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) && adtFare >= decimal.Parse(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()))
                                                isMinPrice = true;
                                            else
                                                isMinPrice = false;


                                            if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) || dtMarkupDetails.Rows[i]["EndingPrice"].ToString() == "0.00")
                                                isMaxPrice = true;
                                            else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) && adtFare <= decimal.Parse(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()))
                                                isMaxPrice = true;
                                            else
                                                isMaxPrice = false;

                                            if (isMinPrice && isMaxPrice)
                                            {
                                                bool checkFlag = false;

                                                // The duration and stop-over tests below repeat the
                                                // first pass exactly; only the booking class, the
                                                // pax type text and the target fields differ.
                                                if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                {
                                                    if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            checkFlag = true;
                                                        }
                                                    }
                                                }
                                                else if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                {
                                                    if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                        {
                                                            if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            checkFlag = true;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    checkFlag = true;
                                                }

                                                if (checkFlag)
                                                {
                                                    if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                    {
                                                        if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                    {
                                                        if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                        {
                                                            checkFlag = true;
                                                        }
                                                        else
                                                        {
                                                            checkFlag = false;
                                                        }
                                                    }
                                                }
                                                // A negative returnStopOverCount skips this test, as
                                                // in the first pass.
                                                if (returnStopOverCount > -1)
                                                {
                                                    if (checkFlag)
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                        {
                                                            if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                        {
                                                            if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                    }
                                                }

                                                if (checkFlag)
                                                {
                                                    // As in the first pass, a row with no count rule
                                                    // applies to any number of adults.
                                                    bool checkFlagAdt = true;
                                                    if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCondition"].ToString()))
                                                    {
                                                        checkFlagAdt = false;

                                                        if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "=" && dtMarkupDetails.Rows[i]["PaxCount"].ToString() == adtCount.ToString())
                                                        {
                                                            checkFlagAdt = true;
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) <= adtCount)
                                                        {
                                                            checkFlagAdt = true;
                                                        }

                                                        else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) >= adtCount)
                                                        {
                                                            checkFlagAdt = true;
                                                        }
                                                    }

                                                    if (checkFlagAdt)
                                                    {
                                                        if (markupType == "F")
                                                        {
                                                            // The return-class adult amount is kept apart from
                                                            // adtMarkup so the two passes can be averaged
                                                            // afterwards.
                                                            adtMarkup1 = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                        }
                                                        else if (markupType == "P")
                                                        {
                                                            decimal AdtFare = adtFare;
                                                            decimal markupPer = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                            adtMarkup1 = Math.Round((AdtFare * markupPer) / 100, 2);
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        #endregion

                                        #region "chdMarkup1"

                                        if (chdCount != 0)
                                        {
                                            // Child rows in this pass use the fixed text "chd" or
                                            // "0", not chdJT.
                                            if (dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim().ToLower() == "chd" || dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim() == "0")
                                            {

                                                // The child price band is checked against chdFare,
                                                // as in the first pass.
                                                if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) || dtMarkupDetails.Rows[i]["StartingPrice"].ToString() == "0.00")
                                                    isMinPrice = true;
                                                else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) && chdFare >= decimal.Parse(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()))
                                                    isMinPrice = true;
                                                else
                                                    isMinPrice = false;


                                                if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) || dtMarkupDetails.Rows[i]["EndingPrice"].ToString() == "0.00")
                                                    isMaxPrice = true;
                                                else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) && chdFare <= decimal.Parse(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()))
                                                    isMaxPrice = true;
                                                else
                                                    isMaxPrice = false;

                                                if (isMinPrice && isMaxPrice)
                                                {

                                                    bool checkFlag = false;

                                                    if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                    {
                                                        if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                        {
                                                            if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                            {
                                                                if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                            }
                                                            else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                            {
                                                                if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                    {
                                                        if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                        {
                                                            if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                            {
                                                                if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                            }
                                                            else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                            {
                                                                if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        checkFlag = true;
                                                    }

                                                    if (checkFlag)
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                        {
                                                            if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                        {
                                                            if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                    }
                                                    // A negative returnStopOverCount skips this test for
                                                    // return-class child rules.
                                                    if (returnStopOverCount > -1)
                                                    {
                                                        if (checkFlag)
                                                        {
                                                            if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                            {
                                                                if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                                else
                                                                {
                                                                    checkFlag = false;
                                                                }
                                                            }
                                                            else if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                            {
                                                                if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                                else
                                                                {
                                                                    checkFlag = false;
                                                                }
                                                            }
                                                        }
                                                    }

                                                    if (checkFlag)
                                                    {
                                                        bool checkFlagChd = true;
                                                        if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCondition"].ToString()))
                                                        {
                                                            checkFlagChd = false;

                                                            if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "=" && dtMarkupDetails.Rows[i]["PaxCount"].ToString() == chdCount.ToString())
                                                            {
                                                                checkFlagChd = true;
                                                            }
                                                            else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) <= chdCount)
                                                            {
                                                                checkFlagChd = true;
                                                            }
                                                            else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) >= chdCount)
                                                            {
                                                                checkFlagChd = true;
                                                            }
                                                        }

                                                        if (checkFlagChd)
                                                        {
                                                            if (markupType == "F")
                                                            {
                                                                chdMarkup1 = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                            }
                                                            else if (markupType == "P")
                                                            {
                                                                decimal ChdFare = chdFare;
                                                                decimal markupPer = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                                chdMarkup1 = Math.Round((ChdFare * markupPer) / 100, 2);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        #endregion

                                        #region "infMarkup1"

                                        if (infCount != 0)
                                        {
                                            // Infant rows again need PaxType "inf", and as in the
                                            // first pass no negative-count guard protects the
                                            // return stop-over test below.
                                            if (dtMarkupDetails.Rows[i]["PaxType"].ToString().Trim().ToLower() == "inf")
                                            {
                                                // The infant price band is checked against infFare.
                                                if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) || dtMarkupDetails.Rows[i]["StartingPrice"].ToString() == "0.00")
                                                    isMinPrice = true;
                                                else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()) && infFare >= decimal.Parse(dtMarkupDetails.Rows[i]["StartingPrice"].ToString()))
                                                    isMinPrice = true;
                                                else
                                                    isMinPrice = false;


                                                if (string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) || dtMarkupDetails.Rows[i]["EndingPrice"].ToString() == "0.00")
                                                    isMaxPrice = true;
                                                else if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()) && infFare <= decimal.Parse(dtMarkupDetails.Rows[i]["EndingPrice"].ToString()))
                                                    isMaxPrice = true;
                                                else
                                                    isMaxPrice = false;

                                                if (isMinPrice && isMaxPrice)
                                                {
                                                    bool checkFlag = false;

                                                    if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == ">=")
                                                    {
                                                        if (totalDepartDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                        {
                                                            if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                            {
                                                                if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                            }
                                                            else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                            {
                                                                if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                    }
                                                    else if (dtMarkupDetails.Rows[i]["DepartDurationCondition"].ToString().Trim() == "<=")
                                                    {
                                                        if (totalDepartDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartDurationInHours"].ToString().Trim()))
                                                        {
                                                            if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                            {
                                                                if (totalReturnDuration >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                            }
                                                            else if (dtMarkupDetails.Rows[i]["ReturnDurationCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                            {
                                                                if (totalReturnDuration <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnDurationInHours"].ToString().Trim()))
                                                                {
                                                                    checkFlag = true;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                checkFlag = true;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        checkFlag = true;
                                                    }

                                                    if (checkFlag)
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == ">=")
                                                        {
                                                            if (departStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["DepartStopOverCondition"].ToString().Trim() == "<=")
                                                        {
                                                            if (departStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["DepartStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                    }

                                                    if (checkFlag)
                                                    {
                                                        if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == ">=" && markup.jType == "R")
                                                        {
                                                            if (returnStopOverCount >= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                        else if (dtMarkupDetails.Rows[i]["ReturnStopOverCondition"].ToString().Trim() == "<=" && markup.jType == "R")
                                                        {
                                                            if (returnStopOverCount <= Convert.ToDecimal(dtMarkupDetails.Rows[i]["ReturnStopOverCount"].ToString().Trim()))
                                                            {
                                                                checkFlag = true;
                                                            }
                                                            else
                                                            {
                                                                checkFlag = false;
                                                            }
                                                        }
                                                    }

                                                    if (checkFlag)
                                                    {
                                                        bool checkFlagInf = true;
                                                        // The infant count rule compares infCount.
                                                        if (!string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) && !string.IsNullOrEmpty(dtMarkupDetails.Rows[i]["PaxCondition"].ToString()))
                                                        {
                                                            checkFlagInf = false;

                                                            if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "=" && dtMarkupDetails.Rows[i]["PaxCount"].ToString() == infCount.ToString())
                                                            {
                                                                checkFlagInf = true;
                                                            }
                                                            else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == ">=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) <= infCount)
                                                            {
                                                                checkFlagInf = true;
                                                            }
                                                            else if (dtMarkupDetails.Rows[i]["PaxCondition"].ToString() == "<=" && int.Parse(dtMarkupDetails.Rows[i]["PaxCount"].ToString()) >= infCount)
                                                            {
                                                                checkFlagInf = true;
                                                            }
                                                        }

                                                        if (checkFlagInf)
                                                        {
                                                            // Return-class infant amount; it is merged into
                                                            // infMarkup only when infCount is non-zero.
                                                            if (markupType == "F")
                                                            {
                                                                infMarkup1 = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                            }
                                                            else if (markupType == "P")
                                                            {
                                                                decimal InfFare = infFare;
                                                                decimal markupPer = decimal.Parse(dtMarkupDetails.Rows[i]["Markup"].ToString());
                                                                infMarkup1 = Math.Round((InfFare * markupPer) / 100, 2);
                                                            }
                                                        }
                                                    }
                                                }
                                            }


                                            #endregion
                                        }
                                    }
                                }

                                // The return-class total is likewise set only when the loop
                                // completes without an exception.
                                totalMarkup1 = adtMarkup1 + chdMarkup1 + infMarkup1;
                            }
                        }
                        catch (Exception ex)
                        {
                           
                        }

                        // Totals combine as a mean when both passes produced a non-zero total and
                        // otherwise fall back to whichever one is non-zero; for example, 20 and 30
                        // give 25, 20 and 0 keep 20, and 0 and 30 give 30.
                        if (totalMarkup1 != 0 && totalMarkup != 0)
                            totalMarkup = (totalMarkup + totalMarkup1) / 2;
                        else if (totalMarkup1 != 0 && totalMarkup == 0)
                            totalMarkup = totalMarkup1;

                        // Per-type amounts combine by the same rule, type by type, so the returned
                        // total need not equal the sum of the ref amounts. With children present,
                        // adult 10 and child 6 in the first pass and adult 20 and child 0 in the
                        // second give a total of (16 + 20) / 2 = 18, but amounts of 15 and 6,
                        // which sum to 21.
                        if (adtMarkup == 0 && adtMarkup1 != 0)
                            adtMarkup = adtMarkup1;
                        else if (adtMarkup != 0 && adtMarkup1 != 0)
                            adtMarkup = (adtMarkup1 + adtMarkup) / 2;

                        // Child and infant merging is guarded by the counts; with a zero count
                        // both passes skip that type, so its amounts stay zero either way.
                        if (chdCount != 0)
                        {
                            if (chdMarkup == 0 && chdMarkup1 != 0)
                                chdMarkup = chdMarkup1;
                            else if (chdMarkup != 0 && chdMarkup1 != 0)
                                chdMarkup = (chdMarkup + chdMarkup1) / 2;
                        }
                        if (infCount != 0)
                        {
                            if (infMarkup == 0 && infMarkup1 != 0)
                                infMarkup = infMarkup1;
                            else if (infMarkup != 0 && infMarkup1 != 0)
                                infMarkup = (infMarkup + infMarkup1) / 2;
                        }
                    }
                }
                catch (Exception ex)
                {
                }

            }
        }

        // The method returns the field, so on every path that skipped the total assignments (no
        // rows, published fares blocked, a failing first pass) the value comes from an earlier
        // call on this instance, or is zero for a new one.
        decimal tTotalMarkup = totalMarkup;
        
        return tTotalMarkup;
    }
}
