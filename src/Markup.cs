/*
 * Plain data carriers with no behaviour of their own. MarkupHelper reads different subsets of
 * Markup's properties when it builds stored procedure parameters. For example, GetDurationTime
 * uses the lowercase origin and destination, while MarkupDetails_InsertDeleteSelect uses
 * DepartCode and ArrivalCode. Date properties left unset keep the DateTime default, which that
 * method sends as NULL.
 */
using System;


public class Markup
{
    public Markup()
    {
    }
    public DateTime DateFrom { get; set; }
    public string Type { get; set; }
    public string DepartCode { get; set; }
    public string ArrivalCode { get; set; }
    public string CabinClass { get; set; }
    public string AirlineCode { get; set; }
    public string BookingClass { get; set; }
    public string FareBasis { get; set; }
    public string FromCountry { get; set; }
    public string DestinationCountry { get; set; }
    public string Fare { get; set; }
    public string PaxType { get; set; }
    public decimal MarkupAmount { get; set; }
    public DateTime TravelDateFrom { get; set; }
    public DateTime TravelDateTo { get; set; }
    public int MarkupId { get; set; }
    /// <summary>
    /// Sent as NVarChar of size 20 by MarkupDetails_InsertDeleteSelect but size 50 by
    /// GetSiteDetails.
    /// </summary>
    public String Sa_AccountNo { get; set; }
    public DateTime ReturnTravelDateFrom { get; set; }
    public string jType { get; set; }
    public string origin { get; set; }
    public string destination { get; set; }
    public string AccountNo { get; set; }
    public string Destination_Country { get; set; }
    public string Origin_Country { get; set; }
}

public class CacheGDS
{
    public string origin { get; set; }
    public string destination { get; set; }
    public string depDate { get; set; }
    public string retDate { get; set; }
    public string Class { get; set; }
    public string adults { get; set; }
    public string children { get; set; }
    public string Infants { get; set; }
    public string userHit { get; set; }
    public string gdsType { get; set; }
}
