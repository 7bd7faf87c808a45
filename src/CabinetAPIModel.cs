/*
 * Plain field-only classes for the CabinetAPI request bodies: a fare search (Cabinetmodel with its
 * legs, passenger types and options), a check by fareId, a check by fareId with itinerary ids, a
 * booking Application with passengers and billing, and retrieval or cancellation by booking
 * locator. Nested classes stand for nested JSON objects, and dates are three integers rather than
 * DateTime values.
 */
using System.Collections.Generic;

// Request bodies of CabinetAPI, serialised with JsonConvert.SerializeObject.
public class Cabinetmodel { public List<segmentList> segmentList; public List<requestPassengerTypeList> requestPassengerTypeList; public searchOptions searchOptions; }
/// <summary>
/// One leg of the search; Cabinetmodel holds one entry per leg in segmentList.
/// </summary>
public class segmentList { public departure departure; public destination destination; public departureDate departureDate; }
public class departure { public string iata; public string geoObjectType; }
public class destination { public string iata; public string geoObjectType; }
/// <summary>
/// Day, month and year are separate integers, for example 5, 3 and a four-digit year; no range
/// check is made here.
/// </summary>
public class departureDate { public int day; public int month; public int year; }
/// <summary>
/// One entry per passenger type with its head count, for example ADT with count 2.
/// </summary>
public class requestPassengerTypeList { public string passengerTypeCode; public int count; }
public class searchOptions { public List<string> cabinClassList; public int maxFares; public bool needBaggage; public int maxNumberOfStops; public List<ClosedUserGroupTypeList> closedUserGroupTypeList; public List<FareSourceList> fareSourceList; }
public class ClosedUserGroupTypeList { public string code; public string name; }
public class FareSourceList { public string id; }
public class FlightFareModel { public string fareId; }
/// <summary>
/// Carries the fareId and itinerary ids that CabinetAPI_MasterXmlFunction stores as FareRuleKey and
/// misc keys.
/// </summary>
public class FlightValidateModel { public string fareId; public List<string> itineraryIdList; }
public class Application { public string fareId; public BookingOptions bookingOptions; public List<PassengerList> passengerList; public BillingInformation billingInformation; }
public class BookingOptions { public bool instantTicketOrder; }
/// <summary>
/// One entry per traveller; the date of birth appears both here and in TravelDocument.
/// </summary>
public class PassengerList { public string title; public string firstName; public string lastName; public string passengerTypeCode; public string gender; public DateOfBirth dateOfBirth; public OperationalContactData operationalContactData; public TravelDocument travelDocument; }
public class DateOfBirth { public int day; public int month; public int year; }
public class OperationalContactData { public string emailAddress; public string phoneNumber; public bool emailAddressRefused; public bool phoneNumberRefused; }
public class TravelDocument { public string number; public Nationality nationality; public IssuingCountry issuingCountry; public Expiration expiration; public string type; public DateOfBirth dateOfBirth; }
public class Nationality { public string iso; }
public class IssuingCountry { public string iso; }
public class Expiration { public int day; public int month; public int year; }
public class BillingInformation { public string phoneNumber; public string email; public string country; public string city; public string street; public string zipCode; public string lastName; public string firstName; }
public class RetrieveModel { public BookingData bookingData; public RetrieveOptions retrieveOptions; }
/// <summary>
/// The booking is identified by its locator only.
/// </summary>
public class BookingData { public string locator; }
public class RetrieveOptions { public bool readFlightInfo; public bool readTicketNumbers; public bool readStoredAncillaries; }
public class CancleTicketModel { public BookingData bookingData; public bool forceCancellationOnExistingTickets; }
