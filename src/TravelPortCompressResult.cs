/*
 * Builds Travelport low-fare search requests as indented XML files on disk; nothing here sends
 * them. The constructor fills the branch and provider fields from app settings.
 * SearchLowFareSearch overwrites both fields on every call, using per-account values when they are
 * found, and the overwritten values stay on the instance. SearchLowFare_MultiSearch reads those
 * fields as they stand, so its output depends on whether, and with which account,
 * SearchLowFareSearch ran earlier on the same object. Each method opens one file, writes a
 * LowFareSearchReq root with search legs, search modifiers, passengers and pricing modifiers in
 * that order, and closes the file.
 */
using System;
using System.Collections;
using System.Xml;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using zenvoTo;

    public class TravelPortCompressResult
    {
        private string tpUri;
        /// <summary>
        /// Provider code written into PreferredProviders/Provider by both search methods; the
        /// constructor sets it and SearchLowFareSearch resets it on each call.
        /// </summary>
        private string gdsProvider;
        /// <summary>
        /// Written as the root TargetBranch attribute; it has the same lifecycle as gdsProvider.
        /// </summary>
        private string targetBranch;
        /// <summary>
        /// Added to the configured MaxStops in SearchLowFare_MultiSearch and incremented after each
        /// use, so the value grows across calls on one instance: with MaxStops "1" the first call
        /// writes 1, the second 2, the third 3.
        /// </summary>
        private int addStopCount = 0;
        /// <summary>
        /// A single request object reused for duration lookups; its origin, destination and account
        /// are overwritten before each lookup.
        /// </summary>
        Markup markup = new Markup();
        /// <summary>
        /// Result of the duration lookup. Only the first row's TimeDuration is read, and it becomes
        /// MaxJourneyTime; the field is null when no account is given.
        /// </summary>
        DataTable dtSiteDetail = new DataTable();
        MarkupHelper MarkupHelper = new MarkupHelper();
        CommonFunction commonFunction = new CommonFunction();
        /// <summary>
        /// The AppSettings indexer returns null for a missing key, so all three keys must be
        /// configured or the ToString calls throw while the object is built.
        /// </summary>
        public TravelPortCompressResult()
        {
            this.tpUri = System.Configuration.ConfigurationManager.AppSettings["tpUrl"].ToString();
            this.gdsProvider = System.Configuration.ConfigurationManager.AppSettings["tpGdsProvider"].ToString();
            this.targetBranch = System.Configuration.ConfigurationManager.AppSettings["tpTargetBranch"].ToString();
        }

        /// <summary>
        /// DepartType and ReturnType pick a City or Airport element for each end. jType "R" adds a
        /// return leg. isReturnOneWay writes CityOrAirport at every end, takes the inbound cabin
        /// from SplInBoundCabinClass and skips the account carrier filters. A Dir other than null,
        /// "" or "0" restricts the search to non-stop, single-carrier flights. The file is
        /// overwritten on each call with the same path, jType and suffix.
        /// </summary>
        public void SearchLowFareSearch(string DepDt, string RetDt, string DepartCode, string Arrival, string CabinClass, int Adt, int Chd, int Inf, string jType, string xmlPath, string DepartType, string ReturnType, List<string> DBOfferPermittedAirlineList = null, List<string> prohibitedAirlineCodeList = null, string xmlNameSuffix = "", string currency = null, bool isReturnOneWay = false, string accountNo = null, string Dir=null, string SplInBoundCabinClass = null)
        {
            string TP_TargetBranch = string.Empty;
            string TP_Provider = string.Empty;
            // Per-account credentials and the journey-time limit are looked up only when accountNo
            // is given. Otherwise the configured branch and provider are used and no journey-time
            // limit is sent.
            if (!string.IsNullOrEmpty(accountNo))
            {
                // The two credential lookups feed targetBranch and gdsProvider below; an empty
                // result from either falls back to configuration on its own.
                TP_TargetBranch = commonFunction.GetWebSiteApiCredential("pcc", "Flight", accountNo).ToString();
                TP_Provider = commonFunction.GetWebSiteApiCredential("API", "Flight", accountNo);
                markup.destination = Arrival;
                markup.origin = DepartCode;
                markup.AccountNo = accountNo;
                // The duration lookup uses the origin, destination and account copied into markup
                // just above.
                dtSiteDetail = MarkupHelper.GetDurationTime(markup);
            }
            else
                dtSiteDetail = null;
            // An empty credential lookup falls back to the configured value, so a later call
            // without accountNo uses the configured branch and provider.
            targetBranch = !string.IsNullOrEmpty(TP_TargetBranch) ? TP_TargetBranch : System.Configuration.ConfigurationManager.AppSettings["tpTargetBranch"].ToString();

            gdsProvider = !string.IsNullOrEmpty(TP_Provider) ? TP_Provider : System.Configuration.ConfigurationManager.AppSettings["tpGdsProvider"].ToString();
            // The path is xmlPath plus a fixed prefix, jType and the suffix: xmlPath "out", jType
            // "R" and an empty suffix give "out/01_1P_LowFareSearchReq_RW_Rq.xml". A null encoding
            // makes the writer use UTF-8.
            XmlTextWriter Writer = new XmlTextWriter(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + jType + "W_Rq" + xmlNameSuffix + ".xml", null);
            Writer.Formatting = Formatting.Indented;
            Writer.WriteStartDocument();
            // The root sets the default namespace to the air schema. Common-schema children
            // redeclare their own default namespace with an xmlns attribute, and unmarked children
            // inherit the air namespace.
            Writer.WriteStartElement("LowFareSearchReq");
            Writer.WriteAttributeString("TargetBranch", targetBranch.ToString());
            Writer.WriteAttributeString("SolutionResult", "true");
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/air_v50_0");
            Writer.WriteStartElement("BillingPointOfSaleInfo");
            Writer.WriteAttributeString("OriginApplication", "UAPI");
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteStartElement("SearchAirLeg");
            Writer.WriteStartElement("SearchOrigin");
            // In this mode the DepartType and ReturnType values are not read for this leg.
            if (isReturnOneWay)
                Writer.WriteStartElement("CityOrAirport");
            else
            {
                // The comparison is ordinal and case-sensitive, so "City" or "airport" both give
                // Airport. DepartType must be non-null whenever isReturnOneWay is false, or Equals
                // throws.
                if (DepartType.Equals("city"))
                    Writer.WriteStartElement("City");
                else
                    Writer.WriteStartElement("Airport");
            }
            Writer.WriteAttributeString("Code", DepartCode);
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteEndElement();

            Writer.WriteStartElement("SearchDestination");
            if (isReturnOneWay)
                Writer.WriteStartElement("CityOrAirport");
            else
            {
                if (ReturnType.Equals("city"))
                    Writer.WriteStartElement("City");
                else
                    Writer.WriteStartElement("Airport");
            }
            Writer.WriteAttributeString("Code", Arrival);
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteEndElement();

            Writer.WriteStartElement("SearchDepTime");
            // DepDt is written as given, with no parsing or reformatting, unlike the dates of the
            // extra legs in SearchLowFare_MultiSearch.
            Writer.WriteAttributeString("PreferredTime", DepDt);
            Writer.WriteEndElement();

            Writer.WriteStartElement("AirLegModifiers");
            Writer.WriteAttributeString("AllowDirectAccess", "true");
            Writer.WriteStartElement("PreferredCabins");
            Writer.WriteStartElement("CabinClass");
            Writer.WriteAttributeString("Type", CabinClass);
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            Writer.WriteEndElement();

            // Only an exact "R" adds the second leg. Its origin and destination are swapped, so
            // ReturnType now decides the origin element and DepartType the destination element.
            if (jType == "R")
            {
                Writer.WriteStartElement("SearchAirLeg");
                Writer.WriteStartElement("SearchOrigin");
                if (isReturnOneWay)
                    Writer.WriteStartElement("CityOrAirport");
                else
                {
                    if (ReturnType.Equals("city"))
                        Writer.WriteStartElement("City");
                    else
                        Writer.WriteStartElement("Airport");
                }
                Writer.WriteAttributeString("Code", Arrival);
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();

                Writer.WriteStartElement("SearchDestination");
                if (isReturnOneWay)
                    Writer.WriteStartElement("CityOrAirport");
                else
                {
                    if (DepartType.Equals("city"))
                        Writer.WriteStartElement("City");
                    else
                        Writer.WriteStartElement("Airport");
                }
                Writer.WriteAttributeString("Code", DepartCode);
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();

                Writer.WriteStartElement("SearchDepTime");
                // RetDt is read only here, so for any jType other than "R" it has no effect on the
                // request.
                Writer.WriteAttributeString("PreferredTime", RetDt);
                Writer.WriteEndElement();

                Writer.WriteStartElement("AirLegModifiers");
                Writer.WriteAttributeString("AllowDirectAccess", "true");
                Writer.WriteStartElement("PreferredCabins");
                Writer.WriteStartElement("CabinClass");
                // SplInBoundCabinClass is written as given; when it is null, WriteAttributeString
                // writes an empty Type value.
                if (isReturnOneWay)
                    Writer.WriteAttributeString("Type", SplInBoundCabinClass);
                else
                    Writer.WriteAttributeString("Type", CabinClass);
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();
                Writer.WriteEndElement();
                Writer.WriteEndElement();
            }

            // AirSearchModifiers opens in both branches and stays open through the provider and
            // carrier elements until the closing call after FlightType. Only a non-empty duration
            // table adds MaxJourneyTime.
            if (dtSiteDetail != null && dtSiteDetail.Rows.Count > 0)
            {
                Writer.WriteStartElement("AirSearchModifiers");
                Writer.WriteAttributeString("MaxJourneyTime", dtSiteDetail.Rows[0]["TimeDuration"].ToString());
            }
            else
            {
                Writer.WriteStartElement("AirSearchModifiers");
            }            
            // MaxSolutions must be configured, or ToString throws.
            Writer.WriteAttributeString("MaxSolutions", System.Configuration.ConfigurationManager.AppSettings["MaxSolutions"].ToString());
            Writer.WriteStartElement("PreferredProviders");
            Writer.WriteStartElement("Provider");
            Writer.WriteAttributeString("Code", gdsProvider.ToString());
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            try
            {
                // Offer-permitted codes are written verbatim, with no trimming, splitting or
                // upper-casing, unlike the account list below.
                if (!object.Equals(DBOfferPermittedAirlineList, null) && DBOfferPermittedAirlineList.Count > 0)
                {
                    Writer.WriteStartElement("PermittedCarriers");
                    foreach (string strPCODE in DBOfferPermittedAirlineList)
                    {
                        Writer.WriteStartElement("Carrier");
                        Writer.WriteAttributeString("Code", strPCODE);
                        Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                        Writer.WriteEndElement();
                    }
                    Writer.WriteEndElement();
                }
                // The account-based permitted and prohibited filters run only for the unsuffixed
                // request and not in return-one-way mode. If the offer list was also written, the
                // request then carries two separate PermittedCarriers elements.
                if (string.IsNullOrEmpty(xmlNameSuffix) && !isReturnOneWay)
                {
                    List<string> lstRet = null;
                    CheckOffline_OnlineFare objChk = new CheckOffline_OnlineFare();
                    // accountNo may be null here. Each returned entry can hold several
                    // comma-separated codes.
                    lstRet = objChk.FindListOfPermittedAirlinesCode(accountNo, DepartCode, Arrival);
                    if (lstRet != null)
                    {
                        if (lstRet.Count > 0)
                        {
                            Writer.WriteStartElement("PermittedCarriers");
                            for (int i = 0; i < lstRet.Count; i++)
                            {
                                // An entry " ai, 6e,," gives the codes AI and 6E; blank pieces
                                // produce no Carrier.
                                string[] arr = lstRet[i].Split(',');
                                for (int j = 0; j < arr.Length; j++)
                                {
                                    if (arr[j].Trim() != "")
                                    {
                                        Writer.WriteStartElement("Carrier");
                                        Writer.WriteAttributeString("Code", arr[j].Trim().ToUpper());
                                        Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                                        Writer.WriteEndElement();
                                    }
                                }
                            }
                            Writer.WriteEndElement();
                        }
                    }

                    // Only the first entry of the prohibited list is read and split on commas:
                    // "ek, qr" gives EK and QR. Any later entries are not read.
                    if (prohibitedAirlineCodeList != null)
                    {
                        if (prohibitedAirlineCodeList.Count > 0)
                        {
                            Writer.WriteStartElement("ProhibitedCarriers");
                            var listCnt = prohibitedAirlineCodeList[0].Split(',');
                            for (int i = 0; i < listCnt.Length; i++)
                            {
                                if (listCnt[i].Trim() != "")
                                {
                                    Writer.WriteStartElement("Carrier");
                                    Writer.WriteAttributeString("Code", listCnt[i].Trim().ToUpper());
                                    Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                                    Writer.WriteEndElement();
                                }
                            }
                            Writer.WriteEndElement();
                        }
                    }
                }
            }
            catch (Exception ex) { }
            // A Dir of null, "" or "0" leaves the flight type open. Any other value, for example
            // "1", asks for zero connections, zero stops and a single carrier.
            if (Dir != "0" && !string.IsNullOrEmpty(Dir))
            {
                Writer.WriteStartElement("FlightType");
                Writer.WriteAttributeString("RequireSingleCarrier", "true");
                Writer.WriteAttributeString("MaxConnections", "0");
                Writer.WriteAttributeString("MaxStops", "0");
                Writer.WriteEndElement();
            }


            // This closes AirSearchModifiers; the passenger elements that follow are siblings of
            // the legs.
            Writer.WriteEndElement();

            // One SearchPassenger is written per traveller, in the order adults, children,
            // infants: Adt 2, Chd 1, Inf 0 give ADT, ADT, CNN. Zero or negative counts write none.
            for (int i = 0; i < Adt; i++)
            {
                Writer.WriteStartElement("SearchPassenger");
                Writer.WriteAttributeString("Code", "ADT");
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
            }
            for (int i = 0; i < Chd; i++)
            {
                Writer.WriteStartElement("SearchPassenger");
                Writer.WriteAttributeString("Code", "CNN");
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
            }

            for (int i = 0; i < Inf; i++)
            {
                Writer.WriteStartElement("SearchPassenger");
                Writer.WriteAttributeString("Code", "INF");
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
            }

            // This text lands in the file as a literal XML comment.
            Writer.WriteComment("Add AirSearchModifiers");

            // The currency always comes from the currencyCode setting here; the fare indicator
            // restricts results to public fares.
            Writer.WriteStartElement("AirPricingModifiers");
            Writer.WriteAttributeString("FaresIndicator", "PublicFaresOnly");
            Writer.WriteAttributeString("CurrencyType", System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString());
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            Writer.Close();
        }

        /// <summary>
        /// Every leg endpoint is written as CityOrAirport. The first leg comes from the parameters,
        /// and legs two to four come from the from/to/date keys of hashSearchDetails, which must be
        /// non-null. RetDt only affects nothing, and jType is used only in the file name. The
        /// branch and provider come from the instance fields as last set.
        /// </summary>
        public void SearchLowFare_MultiSearch(string DepDt, string RetDt, string DepartCode, string Arrival, string CabinClass, int Adt, int Chd, int Inf, string jType, string xmlPath, List<string> airlineCodes = null, List<string> airlineCodeList = null, string xmlNameSuffix = "", string currency = null, Hashtable hashSearchDetails = null)
        {
            XmlTextWriter Writer = new XmlTextWriter(xmlPath.ToString() + "/01_1P_LowFareSearchReq_" + jType + "W_Rq" + xmlNameSuffix + ".xml", null);
            Writer.Formatting = Formatting.Indented;
            Writer.WriteStartDocument();
            Writer.WriteStartElement("LowFareSearchReq");
            Writer.WriteAttributeString("TargetBranch", targetBranch.ToString());
            Writer.WriteAttributeString("ReturnUpsellFare", "true");
            Writer.WriteAttributeString("SolutionResult", "true");
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/air_v50_0");
            Writer.WriteStartElement("BillingPointOfSaleInfo");
            Writer.WriteAttributeString("OriginApplication", "UAPI");
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteStartElement("SearchAirLeg");
            Writer.WriteStartElement("SearchOrigin");
            Writer.WriteStartElement("CityOrAirport");
            Writer.WriteAttributeString("Code", DepartCode);
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteEndElement();

            Writer.WriteStartElement("SearchDestination");
            Writer.WriteStartElement("CityOrAirport");
            Writer.WriteAttributeString("Code", Arrival);
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteEndElement();

            Writer.WriteStartElement("SearchDepTime");
            Writer.WriteAttributeString("PreferredTime", DepDt);
            Writer.WriteEndElement();

            Writer.WriteStartElement("AirLegModifiers");
            Writer.WriteAttributeString("AllowDirectAccess", "true");
            Writer.WriteStartElement("PreferredCabins");
            Writer.WriteStartElement("CabinClass");
            Writer.WriteAttributeString("Type", CabinClass);
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            Writer.WriteEndElement();


            // Each extra leg is tested on its own, so "from3" without "from2" still adds a leg.
            // Once "fromN" is present, "toN" and "dateN" must also exist, or ToString on the
            // missing value throws.
            if (hashSearchDetails.ContainsKey("from2"))
            {
                Writer.WriteStartElement("SearchAirLeg");
                Writer.WriteStartElement("SearchOrigin");
                Writer.WriteStartElement("CityOrAirport");
                Writer.WriteAttributeString("Code", hashSearchDetails["from2"].ToString());
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();

                Writer.WriteStartElement("SearchDestination");
                Writer.WriteStartElement("CityOrAirport");
                Writer.WriteAttributeString("Code", hashSearchDetails["to2"].ToString());
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();

                Writer.WriteStartElement("SearchDepTime");
                // The stored date is parsed under the current culture and rewritten as
                // year-month-day, so any accepted format is normalised and any time part is
                // dropped.
                Writer.WriteAttributeString("PreferredTime", DateTime.Parse(hashSearchDetails["date2"].ToString()).ToString("yyyy-MM-dd"));
                Writer.WriteEndElement();

                Writer.WriteStartElement("AirLegModifiers");
                Writer.WriteAttributeString("AllowDirectAccess", "true");
                Writer.WriteStartElement("PreferredCabins");
                Writer.WriteStartElement("CabinClass");
                Writer.WriteAttributeString("Type", CabinClass);
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();
                Writer.WriteEndElement();
                Writer.WriteEndElement();
            }

            if (hashSearchDetails.ContainsKey("from3"))
            {
                Writer.WriteStartElement("SearchAirLeg");
                Writer.WriteStartElement("SearchOrigin");
                Writer.WriteStartElement("CityOrAirport");
                Writer.WriteAttributeString("Code", hashSearchDetails["from3"].ToString());
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();

                Writer.WriteStartElement("SearchDestination");
                Writer.WriteStartElement("CityOrAirport");
                Writer.WriteAttributeString("Code", hashSearchDetails["to3"].ToString());
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();

                Writer.WriteStartElement("SearchDepTime");
                Writer.WriteAttributeString("PreferredTime", DateTime.Parse(hashSearchDetails["date3"].ToString()).ToString("yyyy-MM-dd"));
                Writer.WriteEndElement();

                Writer.WriteStartElement("AirLegModifiers");
                Writer.WriteAttributeString("AllowDirectAccess", "true");
                Writer.WriteStartElement("PreferredCabins");
                Writer.WriteStartElement("CabinClass");
                Writer.WriteAttributeString("Type", CabinClass);
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();
                Writer.WriteEndElement();
                Writer.WriteEndElement();
            }

            if (hashSearchDetails.ContainsKey("from4"))
            {
                Writer.WriteStartElement("SearchAirLeg");
                Writer.WriteStartElement("SearchOrigin");
                Writer.WriteStartElement("CityOrAirport");
                Writer.WriteAttributeString("Code", hashSearchDetails["from4"].ToString());
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();

                Writer.WriteStartElement("SearchDestination");
                Writer.WriteStartElement("CityOrAirport");
                Writer.WriteAttributeString("Code", hashSearchDetails["to4"].ToString());
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();

                Writer.WriteStartElement("SearchDepTime");
                Writer.WriteAttributeString("PreferredTime", DateTime.Parse(hashSearchDetails["date4"].ToString()).ToString("yyyy-MM-dd"));
                Writer.WriteEndElement();

                Writer.WriteStartElement("AirLegModifiers");
                Writer.WriteAttributeString("AllowDirectAccess", "true");
                Writer.WriteStartElement("PreferredCabins");
                Writer.WriteStartElement("CabinClass");
                Writer.WriteAttributeString("Type", CabinClass);
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
                Writer.WriteEndElement();
                Writer.WriteEndElement();
                Writer.WriteEndElement();
            }



            // This is the same modifier block as the single search, but it never carries
            // MaxJourneyTime.
            Writer.WriteStartElement("AirSearchModifiers");
            Writer.WriteAttributeString("MaxSolutions", System.Configuration.ConfigurationManager.AppSettings["MaxSolutions"].ToString());
            Writer.WriteStartElement("PreferredProviders");
            Writer.WriteStartElement("Provider");
            Writer.WriteAttributeString("Code", gdsProvider.ToString());
            Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            try
            {
                // Permitted and prohibited carriers are exclusive here: the prohibited list is
                // used only when no permitted codes are given.
                if (!object.Equals(airlineCodes, null) && airlineCodes.Count > 0)
                {
                    Writer.WriteStartElement("PermittedCarriers");
                    foreach (string strPCODE in airlineCodes)
                    {
                        Writer.WriteStartElement("Carrier");
                        Writer.WriteAttributeString("Code", strPCODE);
                        Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                        Writer.WriteEndElement();
                    }
                    Writer.WriteEndElement();
                    // FlightType is added only when a non-empty MaxStops setting exists. A
                    // non-numeric value makes Int32.Parse throw, and the surrounding catch
                    // discards that exception.
                    if (ConfigurationManager.AppSettings["MaxStops"] != "" && !object.Equals(ConfigurationManager.AppSettings["MaxStops"], null))
                    {
                        Writer.WriteStartElement("FlightType");
                        Writer.WriteAttributeString("RequireSingleCarrier", "true");
                        Writer.WriteAttributeString("MaxStops", (Int32.Parse(ConfigurationManager.AppSettings["MaxStops"].ToString()) + addStopCount).ToString());
                        Writer.WriteEndElement();
                        addStopCount++;
                    }
                }
                else
                {
                    if (!object.Equals(airlineCodeList, null) && airlineCodeList.Count > 0)
                    {
                        Writer.WriteStartElement("ProhibitedCarriers");
                        // As in the single search, only the first list entry is split on commas,
                        // trimmed and upper-cased, and blank pieces are skipped.
                        var listCnt = airlineCodeList[0].Split(',');
                        for (int i = 0; i < listCnt.Length; i++)
                        {
                            if (listCnt[i].Trim() != "")
                            {
                                Writer.WriteStartElement("Carrier");
                                Writer.WriteAttributeString("Code", listCnt[i].Trim().ToUpper());
                                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                                Writer.WriteEndElement();
                            }
                        }
                        Writer.WriteEndElement();
                    }
                }
            }
            catch (Exception ex) { }
            Writer.WriteEndElement();

            for (int i = 0; i < Adt; i++)
            {
                Writer.WriteStartElement("SearchPassenger");
                Writer.WriteAttributeString("Code", "ADT");
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
            }
            for (int i = 0; i < Chd; i++)
            {
                Writer.WriteStartElement("SearchPassenger");
                Writer.WriteAttributeString("Code", "CNN");
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
            }

            for (int i = 0; i < Inf; i++)
            {
                Writer.WriteStartElement("SearchPassenger");
                Writer.WriteAttributeString("Code", "INF");
                Writer.WriteAttributeString("xmlns", "http://www.travelport.com/schema/common_v50_0");
                Writer.WriteEndElement();
            }

            Writer.WriteComment("Add AirSearchModifiers");
            Writer.WriteStartElement("AirPricingModifiers");
            // This search asks for public and private fares. A non-null currency argument, even an
            // empty one, overrides the currencyCode setting.
            Writer.WriteAttributeString("FaresIndicator", "PublicAndPrivateFares");
            if (!object.Equals(currency, null))
                Writer.WriteAttributeString("CurrencyType", currency);
            else
                Writer.WriteAttributeString("CurrencyType", System.Configuration.ConfigurationManager.AppSettings["currencyCode"].ToString());
            Writer.WriteEndElement();
            Writer.WriteEndElement();
            // Closing the writer flushes and releases the file, so the request can be read only
            // after this call returns.
            Writer.Close();
        }
    }
