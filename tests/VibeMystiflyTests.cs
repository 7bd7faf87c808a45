/*
 * Drives searches on the LHR–DXB and LHR–DEL routes through dCheck.asmx, jetRadar.svc and
 * jetCost.svc, checking flight counts, legs, directions and how prices scale with adults. The last
 * test takes a baseline search, then inserts a markup, a stored fare and a code-share row keyed on
 * the carriers that baseline returned, searches again and compares prices. Its finally block
 * deletes those rows by the same keys.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    [Collection("host")]
    public class VibeMystiflyTests
    {
        private readonly HostFixture host;

        public VibeMystiflyTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Parses a feed with a single root and returns its direct children of the given name;
        /// jetRadar answers use "variant" instead of "flight".
        /// </summary>
        private static List<XElement> Flights(string feed, string name = "flight")
        {
            return XElement.Parse(feed).Elements(name).ToList();
        }

        /// <summary>
        /// Reads the price with the invariant culture so a '.' decimal point parses on any machine.
        /// </summary>
        private static decimal Price(XElement flight)
        {
            return decimal.Parse(flight.Element("price").Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void VibeRouteAnswersOneWayAndReturnFlightsThroughDCheck()
        {
            // The adult count is left open at the end so the same query runs with one and with two
            // adults.
            string oneWay = "origin=LHR&destination=DXB&depDate=" + HostFixture.Day(30) + "&Class=ECO&adults=";
            List<XElement> single = Flights(host.Search("dCheck.asmx", oneWay + "1"));
            List<XElement> pair = Flights(host.Search("dCheck.asmx", oneWay + "2"));
            // One flight must be direct and the other have one stop, in either order.
            Assert.Equal(new[] { 1, 2 }, single.Select(f => f.Descendants("leg").Count()).OrderBy(n => n));
            Assert.All(single, f => Assert.Single(f.Elements("segment")));
            // Compared in answer order: each two-adult price must be exactly twice the matching
            // one-adult price, so 180.00 must become 360.00.
            Assert.Equal(single.Select(f => Price(f) * 2), pair.Select(Price));

            // A return with two adults, a child and an infant; each of the two flights must go LHR
            // to DXB on day 30 and come back on day 37.
            List<XElement> round = Flights(host.Search("dCheck.asmx", "origin=LHR&destination=DXB&depDate=" + HostFixture.Day(30) + "&retDate=" + HostFixture.Day(37) + "&adults=2&children=1&Infants=1&Class=ECO"));
            Assert.Equal(2, round.Count);
            foreach (XElement flight in round)
            {
                XElement[] segments = flight.Elements("segment").ToArray();
                Assert.Equal(2, segments.Length);
                Assert.Equal(new[] { "LHR", "DXB", HostFixture.Day(30) }, new[] { segments[0].Elements("leg").First().Element("origin").Value, segments[0].Elements("leg").Last().Element("destination").Value, segments[0].Element("leg").Element("departureDate").Value });
                Assert.Equal(new[] { "DXB", "LHR", HostFixture.Day(37) }, new[] { segments[1].Elements("leg").First().Element("origin").Value, segments[1].Elements("leg").Last().Element("destination").Value, segments[1].Element("leg").Element("departureDate").Value });
            }
        }

        [Fact]
        public void MystiflyRouteAnswersFlightsThroughJetRadarAndJetCost()
        {
            List<XElement> variants = Flights(host.Get("/jetRadar.svc/api/search?from=LHR&to=DEL&date1=" + HostFixture.Day(30) + "&date2=" + HostFixture.Day(37) + "&adults=2&children=1&infants=1&cabin=Y&partner=" + host.Setting("jetRadarPartner") + "&password=" + host.Setting("jetRadarPassword") + "&locale=en&currency=GBP"), "variant");
            Assert.Equal(2, variants.Count);
            Assert.All(variants, v => Assert.Equal(new[] { "LHR", "DEL" }, v.Elements("segment").Select(s => s.Element("flight").Element("departure").Value)));

            List<XElement> flights = Flights(host.Search("jetCost.svc", "origin=LHR&destination=DEL&depDate=" + HostFixture.Day(30) + "&adults=1&Class=ECO"));
            Assert.Equal(new[] { 1, 2 }, flights.Select(f => f.Descendants("leg").Count()).OrderBy(n => n));
        }

        [Fact]
        public void CommonFilterAppliesStoredFareAndMarkupButNoCodeShareOrSameAirlineRuleToVibe()
        {
            string search = "origin=LHR&destination=DXB&depDate=" + HostFixture.Day(45) + "&adults=1&Class=ECO";
            List<XElement> before = Flights(host.Search("dCheck.asmx", search));
            // Single throws unless the baseline has exactly one direct and one one-stop flight;
            // their carriers key the rows inserted below.
            XElement direct = before.Single(f => f.Descendants("leg").Count() == 1), oneStop = before.Single(f => f.Descendants("leg").Count() == 2);
            string directCarrier = direct.Element("marketingAirline").Value, stopCarrier = oneStop.Element("marketingAirline").Value;
            string secondCarrier = oneStop.Descendants("leg").Last().Element("operatingAirline").Value;
            // The one-stop flight must change carrier on its second leg, so the code-share row
            // below pairs two different airlines.
            Assert.NotEqual(stopCarrier, secondCarrier);
            try
            {
                host.Sql("INSERT INTO markup_details (Sa_AccountNo, FromCity, ToCity, CabinClass, Airline, Markup, MarkupType) VALUES ('1001', 'LHR', 'DXB', 'Y', @p0, 25, 'F')", stopCarrier);
                host.Sql("INSERT INTO offline_fare (AccountNo, AirlineCode, Depart, Destination, CabinClassCode, jType, TravelDateFrom, TravelDateTo, AdtFare) VALUES ('1001', @p0, 'LHR', 'DXB', 'Y', 'O', @p1, @p1, 95)", directCarrier, HostFixture.Day(45));
                host.Sql("INSERT INTO airline_codeshare (websiteId, origin, destination, airlineCode, airlineCode_codeShare) VALUES ('1001', 'LHR', 'DXB', @p0, @p1)", stopCarrier, secondCarrier);
                List<XElement> after = Flights(host.Search("dCheck.asmx", search));
                // The direct flight's price is replaced by the stored adult fare of 95.
                Assert.Equal(95m, Price(after.Single(f => f.Element("marketingAirline").Value == directCarrier)));
                // The one-stop flight must still be present and gain the flat markup of 25: a
                // baseline of 310 must read 335.
                Assert.Equal(Price(oneStop) + 25, Price(after.Single(f => f.Element("marketingAirline").Value == stopCarrier)));
                // for two adults a stored fare above one adult's online fare is dearer than the online total
                string pair = "origin=LHR&destination=DXB&depDate=" + HostFixture.Day(46) + "&adults=2&Class=ECO";
                decimal online = Price(Flights(host.Search("dCheck.asmx", pair)).Single(f => f.Element("marketingAirline").Value == directCarrier));
                // The stored adult fare is half the online total plus 10; an online total of 400
                // gives 210 per adult and 420 for two, so the expected answer keeps the cheaper
                // online 400.
                host.Sql("INSERT INTO offline_fare (AccountNo, AirlineCode, Depart, Destination, CabinClassCode, jType, TravelDateFrom, TravelDateTo, AdtFare) VALUES ('1001', @p0, 'LHR', 'DXB', 'Y', 'O', @p1, @p1, @p2)", directCarrier, HostFixture.Day(46), online / 2 + 10);
                Assert.Equal(online, Price(Flights(host.Search("dCheck.asmx", pair)).Single(f => f.Element("marketingAirline").Value == directCarrier)));
            }
            finally
            {
                host.Sql("DELETE FROM markup_details WHERE Sa_AccountNo = '1001' AND Airline = @p0 AND Markup = 25", stopCarrier);
                host.Sql("DELETE FROM offline_fare WHERE AccountNo = '1001' AND AirlineCode = @p0 AND TravelDateFrom = @p1 AND AdtFare = 95", directCarrier, HostFixture.Day(45));
                // The day-46 fare is removed without matching its amount, which was computed from
                // the search above.
                host.Sql("DELETE FROM offline_fare WHERE AccountNo = '1001' AND AirlineCode = @p0 AND TravelDateFrom = @p1", directCarrier, HostFixture.Day(46));
                host.Sql("DELETE FROM airline_codeshare WHERE websiteId = '1001' AND airlineCode = @p0 AND airlineCode_codeShare = @p1", stopCarrier, secondCarrier);
            }
        }
    }
}
