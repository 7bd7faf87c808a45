/*
 * Turns a stored fare-search result file into partner feed text. GetProviderFormatString finds the
 * file from the configured path, the account and userHit, and reads it into a DataSet. For each
 * itinerary that has depart segments, it sums the passenger fares and builds segment text: a JSON
 * object for "wego" or "json", a flight element for "jc", or a variant element for "jr". The three
 * create helpers add an encrypted deep link and append to finalStr, using settings that
 * GetProviderFormatString stores in fields beforehand. finalStr is not cleared on entry, so a
 * second call on one instance appends to the text left by the first.
 */
using Core.Common;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;

namespace zenvoTo.function.metaProvider
{
    public class MetaFormatter
    {
        
        /// <summary>
        /// Output buffer for all branches. In the JSON branch it holds comma-terminated objects
        /// until the closing step strips the last comma and wraps them in flightItineraries.
        /// </summary>
        string finalStr = "";
        /// <summary>
        /// Filled by ReadXml. The DepartPaxRow and ReturnPaxRow tables are matched to their
        /// itinerary through the ItineraryDetails_Id column.
        /// </summary>
        private DataSet dsMasterXml = new DataSet();
        private DataTable dtItineraryDetails = new DataTable();
        /// <summary>
        /// Turns the deep-link query string into the text appended to landingUrl.
        /// </summary>
        Encrypt encrypt = new Encrypt();
        /// <summary>
        /// cabinClassStr holds the long cabin name used by the JSON and "jc" legs and the JSON deep
        /// link. cabinCode holds the single letter used only in the "jr" deep link.
        /// </summary>
        string airlineCode, landingUrl, landingWebsiteId, currencyCode, xmlPath, cabinClassStr;
        string cabinClassdefault = ""; //This variable required for momondo.
        /// <summary>
        /// Set by GetProviderFormatString or the helpers and read by later helper calls. feeStr is
        /// cleared before each fee build because getFeesString appends to it.
        /// </summary>
        string userHitStr, landingUrlStr, encryptUrlStr, totalAmount, cabinCode, feeStr;
        /// <summary>
        /// The JSON branch declares locals with these names that hide the fields. The "jc" and "jr"
        /// branches write these fields instead.
        /// </summary>
        string wgPriceStr = "", depSegmentStr = "", retSegmentStr = "";
        /// <summary>
        /// Returns the feed text for the provider, or an empty string when the file is outside the
        /// xmlfiles folder. Any exception gives an empty string, not the part built by then.
        /// </summary>
        public string GetProviderFormatString(string provider, string accountNo,string userHit,string cabinClass, string Jtype = null, string apiTypeStr = null)
        {
            try
            {
                // The leading slash joins the file name to xmlPath. For example, a path setting of
                // D:/data, account 12 and userHit abc give
                // D:/data/xmlfiles/12/abc/MasterAirDetails_TP.xml.
                string masterXmlPath = "/MasterAirDetails_TP.xml";
                cabinClassdefault = cabinClass;
                userHitStr = userHit;
                // accountNo and userHit come from the caller and go straight into the path, which
                // is why the folder check below runs before any read.
                xmlPath = ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles/" + accountNo + "/" + userHit;
                landingUrl = ConfigurationManager.AppSettings["landingUrl"].ToString();
                // Becomes the first pair of every deep-link query string built by the helpers.
                landingWebsiteId = "websiteId=" + accountNo.ToString();
                currencyCode = ConfigurationManager.AppSettings["currencyCode"].ToString();
                // Any cabin value other than these four leaves cabinClassStr and cabinCode as they
                // were. On a fresh instance that is null, which concatenates as empty text.
                if (cabinClass == "BIZ")
                {
                    cabinClassStr = "Business";
                    cabinCode = "J";
                }
                else if (cabinClass == "ECO")
                {
                    cabinClassStr = "Economy";
                    cabinCode = "Y";
                }
                else if (cabinClass == "FST")
                {
                    cabinClassStr = "First";
                    cabinCode = "F";
                }
                else if (cabinClass == "FLX")
                {
                    cabinClassStr = "PremiumEconomy";
                    cabinCode = "P";
                }
                
                // Stops a path that resolves outside xmlfiles, such as a userHit containing "..",
                // from being read.
                if (!IsUnderFolder(ConfigurationManager.AppSettings["path"].ToString() + "/xmlfiles", xmlPath + masterXmlPath))
                {
                    return finalStr;
                }
                // A missing file or malformed XML throws, and the catch below turns that into an
                // empty result.
                dsMasterXml.ReadXml(xmlPath + masterXmlPath);

                if (!object.Equals(dsMasterXml, null))
                {
                    // If the file has no ItineraryDetails table, this is null, the Rows access
                    // below throws, and the result is empty.
                    dtItineraryDetails = dsMasterXml.Tables["ItineraryDetails"];
                    for (int i = 0; i <= dtItineraryDetails.Rows.Count - 1; i++)
                    {
                        // Totals restart for each itinerary, so nothing carries over from the
                        // previous offer.
                        decimal adtFareTotAmt = 0, chdFareTotAmt = 0, infFareTotAmt = 0,totalAmt=0;
                        bool retFlag = false;
                        DataTable dtDepSegments = new DataTable(), dtRetSegments = new DataTable();
                        // An offer with no depart segments, such as a stored-fare summary, has no
                        // legs to show and is skipped.
                        var depRows = dsMasterXml.Tables["DepartPaxRow"].AsEnumerable().Where(x => x.Field<int>("ItineraryDetails_Id") == int.Parse(dsMasterXml.Tables["ItineraryDetails"].Rows[i]["ItineraryDetails_Id"].ToString())).ToList();
                        if (!depRows.Any())
                            continue;
                        // CopyToDataTable throws on an empty sequence, which the check above
                        // prevents. The return path uses Clone instead so an itinerary without
                        // return rows still gets an empty table with the right columns.
                        dtDepSegments = depRows.CopyToDataTable();
                        // retFlag depends only on the table existing in the file, not on this
                        // itinerary having return rows.
                        if (dsMasterXml.Tables.Contains("ReturnPaxRow"))
                        {
                            retFlag = true;
                            var retRows = dsMasterXml.Tables["ReturnPaxRow"].AsEnumerable().Where(x => x.Field<int>("ItineraryDetails_Id") == int.Parse(dsMasterXml.Tables["ItineraryDetails"].Rows[i]["ItineraryDetails_Id"].ToString())).ToList();
                            dtRetSegments = retRows.Any() ? retRows.CopyToDataTable() : dsMasterXml.Tables["ReturnPaxRow"].Clone();
                        }

                        // The adult total is the sum of base, tax and misc fares times the count.
                        // For example, (100 + 20 + 5) × 2 = 250. Unlike the child and infant
                        // counts, AdtCount is parsed without an empty check.
                        adtFareTotAmt = (decimal.Parse(dtItineraryDetails.Rows[i]["AdtBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["AdtTaxFees"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["AdtMiscFees"].ToString())) * int.Parse(dtItineraryDetails.Rows[i]["AdtCount"].ToString());
                        totalAmt = adtFareTotAmt;
                        decimal perAdt, perChd, perInf;
                        perAdt = decimal.Parse(dtItineraryDetails.Rows[i]["AdtBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["AdtTaxFees"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["AdtMiscFees"].ToString());
                        perChd = 0;perInf = 0;
                        // Child fares count only when ChdCount has text. A "0" still enters and
                        // adds zero, but the child fare columns must then parse. For example, 250
                        // for adults plus (80 + 15 + 5) × 1 for a child gives totalAmt 350.
                        if (!string.IsNullOrEmpty(dtItineraryDetails.Rows[i]["ChdCount"].ToString()))
                        {
                            chdFareTotAmt = (decimal.Parse(dtItineraryDetails.Rows[i]["ChdBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["ChdTaxFees"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["ChdMiscFees"].ToString())) * int.Parse(dtItineraryDetails.Rows[i]["ChdCount"].ToString());
                            totalAmt = totalAmt + chdFareTotAmt;
                            perChd = decimal.Parse(dtItineraryDetails.Rows[i]["ChdBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["ChdTaxFees"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["ChdMiscFees"].ToString());
                        }
                        // Infants follow the child rule. An empty InfCount leaves perInf at 0 in
                        // the price object.
                        if (!string.IsNullOrEmpty(dtItineraryDetails.Rows[i]["InfCount"].ToString()))
                        {
                            infFareTotAmt = (decimal.Parse(dtItineraryDetails.Rows[i]["InfBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["InfTaxFees"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["InfMiscFees"].ToString())) * int.Parse(dtItineraryDetails.Rows[i]["InfCount"].ToString());
                            totalAmt = totalAmt + infFareTotAmt;
                            perInf = decimal.Parse(dtItineraryDetails.Rows[i]["InfBaseFare"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["InfTaxFees"].ToString()) + decimal.Parse(dtItineraryDetails.Rows[i]["InfMiscFees"].ToString());
                        }
                        // This match is case-sensitive, unlike the ToLower checks for "jc" and
                        // "jr".
                        if (provider == "wego" || provider == "json")
                        {
                            string wegoPriceStr = "";
                            string depSegmentStr = "";
                            string retSegmentStr = "";
                            // The price fragment ends with a comma so the leg objects added in
                            // createWegoMasterXml follow it directly.
                            wegoPriceStr = "\"price\":{\"currencyCode\":\"" + currencyCode + "\",\"pricePerAdult\":" + perAdt.ToString() + ",\"pricePerChild\":" + perChd.ToString() + ",\"pricePerInfant\":" + perInf.ToString() + ",\"totalAmount\":" + totalAmt.ToString() + ",\"isRefundable\":true},";
                            for (int j = 0; j < dtDepSegments.Rows.Count; j++)
                            {
                                // Each segment object ends with a comma. Only the date part of the
                                // date columns is kept, reformatted to yyyy-MM-dd, then joined
                                // with "T" and the trimmed time. So a DepartDepTime of " 10:30"
                                // ends as T10:30.
                                depSegmentStr = depSegmentStr + "{\"cabin\":\"" + cabinClassStr + "\",\"flightNumber\":\"" + dtDepSegments.Rows[j]["DepartDepFlightno"].ToString() + "\",\"airlineCode\":\"" + dtDepSegments.Rows[j]["DepartAirlineCode"].ToString() + "\",\"operatingAirlineCode\":\"" + dtDepSegments.Rows[j]["DepartAirlineCode"].ToString() + "\",\"aircraftCode\":\"" + dtDepSegments.Rows[j]["Equipment"].ToString() + "\",\"departureDateTime\":\"" + System.DateTime.Parse(dtDepSegments.Rows[j]["DepartDepDate"].ToString()).ToString("yyyy-MM-dd") + "T" + dtDepSegments.Rows[j]["DepartDepTime"].ToString().Trim() + "\",\"arrivalDateTime\":\"" + System.DateTime.Parse(dtDepSegments.Rows[j]["DepartArrDate"].ToString()).ToString("yyyy-MM-dd") + "T" + dtDepSegments.Rows[j]["DepartArrTime"].ToString().Trim() + "\",\"departureAirportCode\":\"" + dtDepSegments.Rows[j]["DepartDepCityCode"].ToString() + "\",\"arrivalAirportCode\":\"" + dtDepSegments.Rows[j]["DepartArrCityCode"].ToString() + "\"},";
                            }
                            // At least one depart row exists here, so there is always a trailing
                            // comma to strip.
                            depSegmentStr = depSegmentStr.Remove(depSegmentStr.Length - 1);
                            // Return legs are only emitted for Jtype "R" when the file has a
                            // ReturnPaxRow table. Otherwise retSegmentStr stays empty and no leg2
                            // is written.
                            if (retFlag && Jtype == "R")
                            {
                                for (int j = 0; j < dtRetSegments.Rows.Count; j++)
                                {
                                    // Return rows with an empty flight number are skipped, so
                                    // every row may be dropped.
                                    if (!string.IsNullOrEmpty(dtRetSegments.Rows[j]["ReturnDepFlightno"].ToString()))
                                    {

                                        retSegmentStr = retSegmentStr + "{\"cabin\":\"" + cabinClassStr + "\",\"flightNumber\":\"" + dtRetSegments.Rows[j]["ReturnDepFlightno"].ToString() + "\",\"airlineCode\":\"" + dtRetSegments.Rows[j]["ReturnAirlineCode"].ToString() + "\",\"operatingAirlineCode\":\"" + dtRetSegments.Rows[j]["ReturnAirlineCode"].ToString() + "\",\"aircraftCode\":\"" + dtRetSegments.Rows[j]["Equipment"].ToString() + "\",\"departureDateTime\":\"" + System.DateTime.Parse(dtRetSegments.Rows[j]["ReturnDepDate"].ToString()).ToString("yyyy-MM-dd") + "T" + dtRetSegments.Rows[j]["ReturnDepTime"].ToString().Trim() + "\",\"arrivalDateTime\":\"" + System.DateTime.Parse(dtRetSegments.Rows[j]["ReturnArrDate"].ToString()).ToString("yyyy-MM-dd") + "T" + dtRetSegments.Rows[j]["ReturnArrTime"].ToString().Trim() + "\",\"departureAirportCode\":\"" + dtRetSegments.Rows[j]["ReturnDepCityCode"].ToString() + "\",\"arrivalAirportCode\":\"" + dtRetSegments.Rows[j]["ReturnArrCityCode"].ToString() + "\"},";
                                    }
                                }
                                // This guard is needed because the loop above may add nothing.
                                if (retSegmentStr.Length > 0)
                                    retSegmentStr = retSegmentStr.Remove(retSegmentStr.Length - 1);
                            }
                            // The arrival code of the last depart segment is passed as the
                            // destination in the deep link.
                            createWegoMasterXml(depSegmentStr, retSegmentStr, wegoPriceStr, dtItineraryDetails.Rows[i]["index"].ToString(), dtDepSegments.Rows[dtDepSegments.Rows.Count - 1]["DepartArrCityCode"].ToString());
                        }
                        if (provider.ToLower() == "jc") //Momondo
                        {
                            depSegmentStr = "";
                            retSegmentStr = "";
                            // These fields keep the airline and the stored TotAmount text. The
                            // "jr" branch prices from TotAmount, while this branch passes the
                            // computed totalAmt.
                            airlineCode = dtItineraryDetails.Rows[i]["AirlineCode"].ToString();
                            totalAmount = dtItineraryDetails.Rows[i]["TotAmount"].ToString();
                            for (int j = 0; j < dtDepSegments.Rows.Count; j++)
                            {
                                depSegmentStr = depSegmentStr + "<leg><operatingAirline>" + dtDepSegments.Rows[j]["DepartAirlineCode"].ToString() + "</operatingAirline><flightNumber>" + dtDepSegments.Rows[j]["DepartDepFlightno"].ToString() + "</flightNumber><origin>" + dtDepSegments.Rows[j]["DepartDepCityCode"].ToString() + "</origin><departureDate>" + System.DateTime.Parse(dtDepSegments.Rows[j]["DepartDepDate"].ToString()).ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtDepSegments.Rows[j]["DepartDepTime"].ToString().Trim() + "</departureTime><destination>" + dtDepSegments.Rows[j]["DepartArrCityCode"].ToString() + "</destination><arrivalDate>" + System.DateTime.Parse(dtDepSegments.Rows[j]["DepartArrDate"].ToString()).ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtDepSegments.Rows[j]["DepartArrTime"].ToString().Trim() + "</arrivalTime><equipment>NA</equipment><cabin>" + cabinClassStr + "</cabin><fareBasis>NA</fareBasis></leg>";
                            }
                            // Unlike the JSON branch, retFlag is not checked. Without a
                            // ReturnPaxRow table, dtRetSegments is the empty DataTable created
                            // above, so the loop adds nothing.
                            if (Jtype == "R")
                            {
                                for (int j = 0; j < dtRetSegments.Rows.Count; j++)
                                {
                                    if (!string.IsNullOrEmpty(dtRetSegments.Rows[j]["ReturnDepFlightno"].ToString()))
                                    {
                                        retSegmentStr = retSegmentStr + "<leg><operatingAirline>" + dtRetSegments.Rows[j]["ReturnAirlineCode"].ToString() + "</operatingAirline><flightNumber>" + dtRetSegments.Rows[j]["ReturnDepFlightno"].ToString() + "</flightNumber><origin>" + dtRetSegments.Rows[j]["ReturnDepCityCode"].ToString() + "</origin><departureDate>" + System.DateTime.Parse(dtRetSegments.Rows[j]["ReturnDepDate"].ToString()).ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtRetSegments.Rows[j]["ReturnDepTime"].ToString().Trim() + "</departureTime><destination>" + dtRetSegments.Rows[j]["ReturnArrCityCode"].ToString() + "</destination><arrivalDate>" + System.DateTime.Parse(dtRetSegments.Rows[j]["ReturnArrDate"].ToString()).ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtRetSegments.Rows[j]["ReturnArrTime"].ToString().Trim() + "</arrivalTime><equipment>NA</equipment><cabin>" + cabinClassStr + "</cabin><fareBasis>NA</fareBasis></leg>";
                                    }
                                }
                            }
                            // Offers totalling 80 or less are left out of the "jc" output. For
                            // example, a computed 350 is written and 75 is skipped.
                            if (Convert.ToDecimal(totalAmt) > 80)
                            {
                                string marketingMediaXmlfunc = provider;
                                // The provider key is passed as the marketing-media argument,
                                // which selects the flight layout in createMomondoMasterXml.
                                createMomondoMasterXml(depSegmentStr, retSegmentStr, totalAmt.ToString(), airlineCode, dtItineraryDetails.Rows[i]["index"].ToString(), marketingMediaXmlfunc, dtDepSegments.Rows[dtDepSegments.Rows.Count - 1]["DepartArrCityCode"].ToString());
                            }
                        }
                        if (provider.ToLower() == "jr") //JetRadar
                        {
                            depSegmentStr = "";
                            retSegmentStr = "";
                            airlineCode = dtItineraryDetails.Rows[i]["AirlineCode"].ToString();
                            totalAmount = dtItineraryDetails.Rows[i]["TotAmount"].ToString();
                            for (int j = 0; j < dtDepSegments.Rows.Count; j++)
                            {
                                // The cabin element carries the raw caller code, such as BIZ, not
                                // the mapped long name.
                                depSegmentStr = depSegmentStr + "<flight><operatingCarrier>" + dtDepSegments.Rows[j]["DepartAirlineCode"].ToString() + "</operatingCarrier><marketingCarrier>" + dtDepSegments.Rows[j]["DepartAirlineCode"].ToString() + "</marketingCarrier><number>" + dtDepSegments.Rows[j]["DepartDepFlightno"].ToString() + "</number><departure>" + dtDepSegments.Rows[j]["DepartDepCityCode"].ToString() + "</departure><departureDate>" + System.DateTime.Parse(dtDepSegments.Rows[j]["DepartDepDate"].ToString()).ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtDepSegments.Rows[j]["DepartDepTime"].ToString().Trim() + "</departureTime><arrival>" + dtDepSegments.Rows[j]["DepartArrCityCode"].ToString() + "</arrival><arrivalDate>" + System.DateTime.Parse(dtDepSegments.Rows[j]["DepartArrDate"].ToString()).ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtDepSegments.Rows[j]["DepartArrTime"].ToString().Trim() + "</arrivalTime><equipment></equipment><cabin>" + cabinClass + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                            }
                            if (Jtype == "R")
                            {
                                // The return text is cleared again before the loop, so only this
                                // itinerary's legs are written.
                                retSegmentStr = string.Empty;
                                for (int j = 0; j < dtRetSegments.Rows.Count; j++)
                                {
                                    if (!string.IsNullOrEmpty(dtRetSegments.Rows[j]["ReturnDepFlightno"].ToString()))
                                    {
                                        retSegmentStr = retSegmentStr + "<flight><operatingCarrier>" + dtRetSegments.Rows[j]["ReturnAirlineCode"].ToString() + "</operatingCarrier><marketingCarrier>" + dtRetSegments.Rows[j]["ReturnAirlineCode"].ToString() + "</marketingCarrier><number>" + dtRetSegments.Rows[j]["ReturnDepFlightno"].ToString() + "</number><departure>" + dtRetSegments.Rows[j]["ReturnDepCityCode"].ToString() + "</departure><departureDate>" + System.DateTime.Parse(dtRetSegments.Rows[j]["ReturnDepDate"].ToString()).ToString("yyyy-MM-dd") + "</departureDate><departureTime>" + dtRetSegments.Rows[j]["ReturnDepTime"].ToString().Trim() + "</departureTime><arrival>" + dtRetSegments.Rows[j]["ReturnArrCityCode"].ToString() + "</arrival><arrivalDate>" + System.DateTime.Parse(dtRetSegments.Rows[j]["ReturnArrDate"].ToString()).ToString("yyyy-MM-dd") + "</arrivalDate><arrivalTime>" + dtRetSegments.Rows[j]["ReturnArrTime"].ToString().Trim() + "</arrivalTime><equipment></equipment><cabin>" + cabinClass + "</cabin><baggage></baggage><handbags></handbags><baggageRecheck>false</baggageRecheck> <fareCode></fareCode><isBus>false</isBus><isTrain>false</isTrain><technicalStop><airportCode></airportCode></technicalStop><technicalStop><airportCode></airportCode></technicalStop></flight>";
                                    }
                                }
                            }
                            // The threshold here is checked against the TotAmount column text, not
                            // the computed total. A value that does not parse throws and empties
                            // the whole result.
                            if (Convert.ToDecimal(totalAmount) > 80)
                            {
                                string wgPriceStrfunc = provider;
                                createJetRadarMasterXml(depSegmentStr, retSegmentStr, totalAmount, dtItineraryDetails.Rows[i]["index"].ToString(), dtDepSegments.Rows[dtDepSegments.Rows.Count - 1]["DepartArrCityCode"].ToString());
                            }
                        }
                    }
                    // If no itinerary added an object, finalStr is empty, Remove(-1) throws, and
                    // the catch returns "".
                    if (provider == "wego" || provider == "json")
                    {
                        finalStr = finalStr.Remove(finalStr.Length - 1);
                        finalStr = "{\"flightItineraries\":[" + finalStr + "]}";
                    }
                }
            }
            catch (Exception)
            {
                // Discards everything appended so far, including any text left by an earlier call.
                finalStr = "";
            }

            return finalStr;
        }
        /// <summary>
        /// Both paths are resolved with GetFullPath before comparing. The base gets exactly one
        /// trailing separator, so a sibling such as xmlfiles2 does not match the xmlfiles prefix.
        /// The comparison ignores case.
        /// </summary>
        private static bool IsUnderFolder(string baseFolder, string filePath)
        {
            string baseFull = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Appends one comma-terminated JSON itinerary. leg2 is present only when return segments
        /// were built. The same deep link fills both URL fields.
        /// </summary>
        private void createWegoMasterXml(string depSegmentStr, string retSegmentStr, string wgPriceStr, string indexId, string arrivalCode)
        {
            landingUrlStr = "";
            encryptUrlStr = "";
            // Query order is websiteId, userHit, indexId, cabinClass (the long name here) and
            // desCode, and it is encrypted as one string.
            encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassStr + "&desCode=" + arrivalCode);
            landingUrlStr = landingUrl +  encryptUrlStr;
            if (retSegmentStr != "")
            {
                finalStr = finalStr + "{" + wgPriceStr + "\"leg1\":{\"segments\":[" + depSegmentStr + "]},\"leg2\":{\"segments\":[" + retSegmentStr + "]},\"deeplinkUrl\":\"" + landingUrlStr + "\",\"mobileDeeplinkUrl\":\"" + landingUrlStr + "\"},";
            }
            else
            {
                finalStr = finalStr + "{" + wgPriceStr + "\"leg1\":{\"segments\":[" + depSegmentStr + "]},\"deeplinkUrl\":\"" + landingUrlStr + "\",\"mobileDeeplinkUrl\":\"" + landingUrlStr + "\"},";
            }
        }

        /// <summary>
        /// Appends one flight element. The class element and the link use the raw cabin code from
        /// the caller. The element is closed after the optional second segment.
        /// </summary>
        private void createMomondoMasterXml(string momondoDepSegmentStr, string momondoRetSegmentStr, string momondoTotAmt, string momondoAirlineCode, string indexId, string marketingMediaXmlfunc, string arrivalCode)
        {
            feeStr = "";
            landingUrlStr = "";
            encryptUrlStr = "";
            // feeStr was cleared just above because getFeesString appends to the field.
            feeStr = getFeesString(momondoTotAmt);
            encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinClassdefault + "&desCode=" + arrivalCode);
            landingUrlStr = landingUrl  +  encryptUrlStr;
            // The logo element is added only when the media argument is exactly "IM".
            if (marketingMediaXmlfunc.ToString() == "IM")
            {
                finalStr = finalStr + "<flight><img>" + ConfigurationManager.AppSettings["companyLogo"].ToString() + "</img><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinClassdefault + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
            }
            else
            {
                finalStr = finalStr + "<flight><price>" + momondoTotAmt + "</price><currency>" + currencyCode + "</currency><class>" + cabinClassdefault + "</class><fees>" + feeStr + "</fees><url>" + landingUrlStr + "</url><marketingAirline>" + momondoAirlineCode + "</marketingAirline><segment>" + momondoDepSegmentStr + "</segment>";
            }
            // A second segment element is written only when return legs were built.
            if (momondoRetSegmentStr != "")
                finalStr = finalStr + "<segment>" + momondoRetSegmentStr + "</segment></flight>";
            else
                finalStr += "</flight>";
        }
        /// <summary>
        /// Builds one fee element per comma-separated cardType entry of the form name-percent. Each
        /// fee is percent / 100 × total, rounded to 2 places with Math.Round's default to-even
        /// rule, and capped at cardMaxCharge. For example, an entry A-2 on 350 gives 7.00, and with
        /// a cap of 5 the written amount is 5.
        /// </summary>
        private string getFeesString(string momondoTotAmt)
        {
            string[] rArr = ConfigurationManager.AppSettings["cardType"].ToString().Split(',');
            for (int i = 0; i < rArr.Length; i++)
            {
                // An entry without a "-" has no rFee[1]. The index error reaches the top-level
                // catch and empties the result.
                string[] rFee = rArr[i].Split('-');
                string feeTotAmt = Math.Round(((decimal.Parse(rFee[1].ToString()) / 100) * decimal.Parse(momondoTotAmt.ToString())), 2).ToString();
                if (decimal.Parse(feeTotAmt) <= decimal.Parse(ConfigurationManager.AppSettings["cardMaxCharge"].ToString()))
                    feeStr = feeStr + "<fee><paymentName>" + rFee[0].ToString() + "</paymentName><amount>" + feeTotAmt + "</amount></fee>";
                else
                    feeStr = feeStr + "<fee><paymentName>" + rFee[0].ToString() + "</paymentName><amount>" + ConfigurationManager.AppSettings["cardMaxCharge"].ToString() + "</amount></fee>";
            }
            return feeStr;
        }
        /// <summary>
        /// Appends one variant element. The price is the TotAmount text passed in as wgPriceStr,
        /// and the deep link carries the one-letter cabinCode.
        /// </summary>
        private void createJetRadarMasterXml(string depSegmentStr, string retSegmentStr, string wgPriceStr, string indexId, string arrivalCode)
        {
            feeStr = "";
            landingUrlStr = "";
            encryptUrlStr = "";
            encryptUrlStr = encrypt.Encrypt_QueryString(landingWebsiteId + "&userHit=" + userHitStr + "&indexId=" + indexId + "&cabinClass=" + cabinCode + "&desCode=" + arrivalCode); //for jetradar "F-first, J-business, P-premium economy, Y-economy"
            landingUrlStr = landingUrl + encryptUrlStr;
            // Seats are left empty, and isCharter and commission are fixed at false and 0 for
            // every variant.
            finalStr = finalStr + "<variant><price>" + wgPriceStr + "</price><currency>" + currencyCode + "</currency><url>" + landingUrlStr + "</url><seats></seats><isCharter>false</isCharter><commission>0</commission><segment>" + depSegmentStr + "</segment>";
            if (retSegmentStr != "")
                finalStr = finalStr + "<segment>" + retSegmentStr + "</segment></variant>";
            else
                finalStr += "</variant>";
        }
    }
}
