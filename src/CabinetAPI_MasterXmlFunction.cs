/*
 * Runs a CabinetAPI low-fare search for one route and party, saves the raw reply, and turns each
 * fareList of it into a GallanoAPI_MasterXmlFunction.Offer. WriteMasterPre then writes those
 * offers under the CB prefix. Every failure, including a null reply or an empty result, ends in
 * the same faultError string, and only a written Pre file gives "<Success></Success>".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Cabinet (CB): searches through CabinetAPI and writes MasterAirDetailsPre_CB.xml, which
/// CommonFilter turns into MasterAirDetails_CB.xml. Misc keys are the reply's itinerary ids (one
/// per direction) and the fare rule key its fareId, the values CabinetAPI.GetAirPrice takes.
/// </summary>
public class CabinetAPI_MasterXmlFunction
{
    public string GetMaster_CB(string DepartDate, string ReturnDate, string DepartCode, string ArrivalCode, string cabinClass, int AdtCount, int ChdCount, int Infcount, string journeyType, string xmlPath, string userHit, string marketingMedia, string accountNo)
    {
        try
        {
            // Maps the site's cabin codes to CabinetAPI names; any other value, null included,
            // becomes Economy.
            string cabinCode = cabinClass == "BIZ" ? "Business" : cabinClass == "FST" ? "First" : cabinClass == "FLX" ? "Premium_Economy" : "Economy";
            // A null reply falls through to the fault string without anything being logged.
            string fareSearchResponse = new CabinetAPI().SearchLowFareSearch(DepartCode, ArrivalCode, "", DepartDate, ReturnDate, cabinCode, AdtCount, ChdCount, Infcount, 0, xmlPath, journeyType, false, false, accountNo);
            if (fareSearchResponse != null)
            {
                XElement root = XElement.Parse(fareSearchResponse);
                // The raw reply is kept in xmlPath for tracing, named with the journey type, e.g.
                // 01_CB_LowFareSearchReq_RW_Res.xml for R.
                root.Save(xmlPath + "/01_CB_LowFareSearchReq_" + journeyType + "W_Res.xml");
                List<GallanoAPI_MasterXmlFunction.Offer> offers = new List<GallanoAPI_MasterXmlFunction.Offer>();
                foreach (XElement fare in root.Elements("fareList"))
                {
                    List<XElement> legs = fare.Elements("legList").ToList();
                    // legList entries are taken in order and the first is the outbound itinerary;
                    // a fare without any legList throws, and the whole search returns the fault
                    // string.
                    GallanoAPI_MasterXmlFunction.Offer offer = new GallanoAPI_MasterXmlFunction.Offer { AirlineCode = (string)fare.Element("validatingCarrier"), FareRuleKey = (string)fare.Element("fareId"), DepartKey = (string)legs[0].Element("itineraryId"), Depart = Segments(legs[0]) };
                    // Only R fills the return leg; otherwise Return stays null, and WriteMasterPre
                    // writes no return rows or return key.
                    if (journeyType == "R")
                    {
                        offer.ReturnKey = (string)legs[1].Element("itineraryId");
                        offer.Return = Segments(legs[1]);
                    }
                    foreach (XElement paxFare in fare.Elements("passengerTypeFareList"))
                    {
                        // The position in the ADT/CHD/INF array picks the fare slot; any other
                        // code gives -1, which throws on the array write and fails the whole
                        // search.
                        int p = Array.IndexOf(new[] { "ADT", "CHD", "INF" }, (string)paxFare.Element("passengerTypeCode"));
                        offer.BaseFare[p] = (decimal)paxFare.Element("baseAmount");
                        offer.Tax[p] = (decimal)paxFare.Element("taxAmount");
                    }
                    offers.Add(offer);
                }
                // WriteMasterPre returns false for zero offers, so a reply without fareList also
                // yields the fault string.
                if (GallanoAPI_MasterXmlFunction.WriteMasterPre("CB", offers, AdtCount.ToString(), ChdCount.ToString(), Infcount.ToString(), xmlPath))
                    return "<Success></Success>";
            }
        }
        catch (Exception ex)
        {
            // Only the stack trace is logged, not the exception message.
            new ExceptionHandler().WriteAPIError(ex.StackTrace);
        }
        return "<faultError>Server error!!</faultError>";
    }

    /// <summary>
    /// Builds one FlightSegment per flightSegmentList entry. Code and name fields get the same
    /// value: the marketing carrier fills both airline fields and the IATA code both city fields.
    /// Missing terminals and booking class become empty strings, while a missing departure or
    /// arrival element throws.
    /// </summary>
    private static List<SG_Result.FlightSegment> Segments(XElement leg)
    {
        return leg.Elements("flightSegmentList").Select(s => new SG_Result.FlightSegment
        {
            AirlineCode = (string)s.Element("marketingCarrier"), AirlineName = (string)s.Element("marketingCarrier"),
            DepCityCode = (string)s.Element("departure").Element("iata"), DepCityName = (string)s.Element("departure").Element("iata"),
            DepDate = GallanoAPI_MasterXmlFunction.Day((string)s.Element("departureDateTime")), DepTime = GallanoAPI_MasterXmlFunction.Time((string)s.Element("departureDateTime")),
            FlightNo = (string)s.Element("flightNumber"),
            ArrCityCode = (string)s.Element("arrival").Element("iata"), ArrCityName = (string)s.Element("arrival").Element("iata"),
            ArrDate = GallanoAPI_MasterXmlFunction.Day((string)s.Element("arrivalDateTime")), ArrTime = GallanoAPI_MasterXmlFunction.Time((string)s.Element("arrivalDateTime")),
            OriginTerminal = (string)s.Element("departure").Element("terminal") ?? "", DestinationTerminal = (string)s.Element("arrival").Element("terminal") ?? "",
            Equipment = (string)s.Element("equipment"), BookingCode = (string)s.Element("bookingClass") ?? ""
        }).ToList();
    }
}
