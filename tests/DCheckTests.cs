/*
 * Runs the host's dCheck.asmx search through the shared HostFixture and checks its answers in
 * three ways: against the supplier reply file the host writes under xmlfiles/1001, against fixed
 * fault strings, and against rows the tests add to markup_details, offline_fare and city_country.
 * Each search is read back with SupplierTotals straight after it, because that helper picks the
 * newest reply file. Tests that add rows delete them in finally, so the shared database is as
 * before for the next test. Each date is counted from today, so the searches stay inside the
 * host's allowed booking window.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Joins the xUnit collection that shares one HostFixture. Tests in the same collection never
    /// run in parallel, which matters because these tests change shared database rows.
    /// </summary>
    [Collection("host")]
    public class DCheckTests
    {
        private readonly HostFixture host;

        public DCheckTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Host.Search already unwraps the service envelope, so this parses the inner result, whose
        /// flight children the tests read.
        /// </summary>
        private XElement Search(string searchStr)
        {
            return XElement.Parse(host.Search("dCheck.asmx", searchStr));
        }

        /// <summary>The totals of the stand-in's last answer, by carrier of the first segment.</summary>
        private ILookup<string, decimal> SupplierTotals(string journeyType)
        {
            // Takes the newest file matching the journey type (O or R) in any subfolder, so it
            // must be called right after the search it checks. Element names are matched by
            // LocalName, so namespaces are ignored. Each AirPricingSolution is keyed by the
            // Carrier of the AirSegment that its first AirSegmentRef points to. Its value is
            // TotalPrice without the first three characters, so GBP812.40 gives 812.40. Callers
            // use Single(), so a carrier with two solutions fails the test.
            FileInfo answer = new DirectoryInfo(Path.Combine(host.WebRoot, "xmlfiles", "1001")).GetFiles("01_1P_LowFareSearchReq_" + journeyType + "W_res.xml", SearchOption.AllDirectories)
                .OrderBy(f => f.LastWriteTimeUtc).Last();
            XElement rsp = XElement.Load(answer.FullName);
            return rsp.Elements().Where(e => e.Name.LocalName == "AirPricingSolution").ToLookup(
                s => rsp.Descendants().First(g => g.Name.LocalName == "AirSegment" && (string)g.Attribute("Key") == (string)s.Descendants().First(r => r.Name.LocalName == "AirSegmentRef").Attribute("Key")).Attribute("Carrier").Value,
                s => decimal.Parse(((string)s.Attribute("TotalPrice")).Substring(3), CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Single() fails when the answer has no flight or two flights of the carrier. The
        /// invariant culture parses 812.40 the same on any machine locale.
        /// </summary>
        private static decimal Price(XElement flights, string carrier)
        {
            return decimal.Parse(flights.Elements("flight").Single(f => (string)f.Element("marketingAirline") == carrier).Element("price").Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void SearchAnswersEveryItineraryOfTheSupplierOneWayAndReturn()
        {
            // A one-way search 30 days out for two adults and one child.
            XElement oneWay = Search("origin=LHR&destination=JFK&depDate=" + HostFixture.Day(30) + "&adults=2&children=1&Class=ECO");
            var totals = SupplierTotals("O");
            // The host must answer as many flights as the supplier offered, with nothing dropped
            // or merged.
            Assert.Equal(2, oneWay.Elements("flight").Count());
            foreach (XElement flight in oneWay.Elements("flight"))
            {
                var legs = flight.Element("segment").Elements("leg").ToList();
                Assert.Single(flight.Elements("segment"));
                // With no markup or stored fare for this route, the host's price must equal the
                // supplier total for the same carrier.
                Assert.Equal(totals[flight.Element("marketingAirline").Value].Single(), decimal.Parse(flight.Element("price").Value, CultureInfo.InvariantCulture));
                Assert.Equal(flight.Element("marketingAirline").Value, legs[0].Element("operatingAirline").Value);
                Assert.Equal(new[] { "LHR", HostFixture.Day(30), "JFK" }, new[] { legs[0].Element("origin").Value, legs[0].Element("departureDate").Value, legs.Last().Element("destination").Value });
                Assert.StartsWith(host.Setting("landingUrl"), flight.Element("url").Value);
            }
            // One itinerary is direct and one has two legs.
            Assert.Equal(new[] { 1, 2 }, oneWay.Elements("flight").Select(f => f.Element("segment").Elements("leg").Count()).OrderBy(n => n));

            // A return search for one adult and one infant; each flight must then carry an
            // outbound and an inbound segment.
            XElement both = Search("origin=LHR&destination=JFK&depDate=" + HostFixture.Day(30) + "&retDate=" + HostFixture.Day(37) + "&adults=1&Infants=1&Class=ECO");
            Assert.Equal(2, both.Elements("flight").Count());
            foreach (XElement flight in both.Elements("flight"))
            {
                XElement back = flight.Elements("segment").Last();
                Assert.Equal(2, flight.Elements("segment").Count());
                // This reads the newest return reply again on each pass, which is the reply to the
                // search above.
                Assert.Equal(SupplierTotals("R")[flight.Element("marketingAirline").Value].Single(), decimal.Parse(flight.Element("price").Value, CultureInfo.InvariantCulture));
                Assert.Equal(new[] { "JFK", HostFixture.Day(37), "LHR" }, new[] { back.Element("leg").Element("origin").Value, back.Element("leg").Element("departureDate").Value, back.Elements("leg").Last().Element("destination").Value });
            }

            // A departure only two days out is refused. The exact text is compared, so any change
            // in wording breaks this test.
            Assert.Equal("<MasterDetails><faultError>Server error!! Departure Date Not Allowed</faultError></MasterDetails>",
                host.Search("dCheck.asmx", "origin=LHR&destination=JFK&depDate=" + HostFixture.Day(2) + "&adults=1&Class=ECO"));
        }

        [Fact]
        public void MarkupRowsRaiseThePriceOfTheirAirline()
        {
            // A fixed ('F') markup of 10 for BA on account 1001.
            host.Sql("INSERT INTO markup_details (Sa_AccountNo, Airline, PaxType, Markup, MarkupType) VALUES ('1001', 'BA', '0', 10, 'F')");
            try
            {
                XElement flights = Search("origin=LHR&destination=JFK&depDate=" + HostFixture.Day(31) + "&adults=2&children=1&Class=ECO");
                var totals = SupplierTotals("O");
                // The markup is added once per passenger: two adults and one child give 3 × 10 =
                // 30 on top of the supplier total.
                Assert.Equal(totals["BA"].Single() + 3 * 10, Price(flights, "BA"));
                // Carriers without a markup row keep the supplier total.
                Assert.Equal(totals["EI"].Single(), Price(flights, "EI"));
                // MAN-CDG flies 1h 15m and 2h 5m (125 minutes); both lie within 2h 30m.
                host.Sql("INSERT INTO markup_details (Sa_AccountNo, FromCity, ToCity, CabinClass, Markup, MarkupType, DepartDurationCondition, DepartDurationInHours) VALUES ('1001', 'MAN', 'CDG', 'Y', 10, 'F', '<=', 2.30)");
                // One adult, so each flight rises by exactly 10.
                flights = Search("origin=MAN&destination=CDG&depDate=" + HostFixture.Day(31) + "&adults=1&Class=ECO");
                totals = SupplierTotals("O");
                Assert.Equal(2, flights.Elements("flight").Count());
                Assert.All(flights.Elements("flight"), f => Assert.Equal(totals[f.Element("marketingAirline").Value].Single() + 10, Price(flights, f.Element("marketingAirline").Value)));
            }
            finally
            {
                // The cleanup matches the inserted rows by their columns, so it runs even when an
                // assert fails.
                host.Sql("DELETE FROM markup_details WHERE Sa_AccountNo = '1001' AND Airline = 'BA' AND Markup = 10");
                host.Sql("DELETE FROM markup_details WHERE Sa_AccountNo = '1001' AND FromCity = 'MAN' AND ToCity = 'CDG'");
            }
        }

        [Fact]
        public void RouteListDecidesWhichRoutesAreSearched()
        {
            // The shared tail of the query: 30 days out, one adult, economy.
            string day = "&depDate=" + HostFixture.Day(30) + "&adults=1&Class=ECO";
            string refused = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
            // LHR-JFK is in the route list and gets flights.
            Assert.NotEmpty(Search("origin=LHR&destination=JFK" + day).Elements("flight"));
            // MAN-CDG is not listed; its countries GB-FR are.
            Assert.NotEmpty(Search("origin=MAN&destination=CDG" + day).Elements("flight"));
            // Both refused pairs must give this exact fault string, not an empty flight list.
            Assert.Equal(refused, host.Search("dCheck.asmx", "origin=JFK&destination=CDG" + day));
            Assert.Equal(refused, host.Search("dCheck.asmx", "origin=AAA&destination=BBB" + day));
        }

        [Fact]
        public void StoredFareReplacesOnlyADearerOnlineFare()
        {
            // The stored fares cover only this one day (TravelDateFrom and TravelDateTo are
            // equal).
            DateTime day = DateTime.Today.AddDays(32);
            // @p0 is the airline, @p1 the day for both bounds, @p2 and @p3 the adult and child
            // fares, and the infant fare is 0.
            string insert = "INSERT INTO offline_fare (AccountNo, AirlineCode, Depart, Destination, CabinClassCode, jType, TravelDateFrom, TravelDateTo, AdtFare, ChdFare, InfFare) VALUES ('1001', @p0, 'LHR', 'JFK', 'Y', 'O', @p1, @p1, @p2, @p3, 0)";
            host.Sql(insert, "BA", day, 300m, 200m);
            host.Sql(insert, "EI", day, 3000m, 2000m);
            try
            {
                XElement flights = Search("origin=LHR&destination=JFK&depDate=" + HostFixture.Day(32) + "&adults=2&children=1&Class=ECO");
                // The BA stored fare wins: 2 adults × 300 + 1 child × 200 = 800.
                Assert.Equal(2 * 300 + 200, Price(flights, "BA"));
                // The EI stored fare (3000 per adult) is dearer than the supplier total, so the
                // online price is kept.
                Assert.Equal(SupplierTotals("O")["EI"].Single(), Price(flights, "EI"));
            }
            finally
            {
                // Deletes both stored rows by their common route and day.
                host.Sql("DELETE FROM offline_fare WHERE AccountNo = '1001' AND Depart = 'LHR' AND Destination = 'JFK' AND TravelDateFrom = @p0", day);
            }
        }

        [Fact]
        public void SupplierFaultTextIsAnswered()
        {
            // The country rows let BHX-NCE pass the route list (GB-FR); the stand-in knows neither airport.
            host.Sql("INSERT INTO city_country (CityCode, CountryCode) VALUES ('BHX', 'GB'), ('NCE', 'FR')");
            try
            {
                // The supplier's fault text comes back inside MasterDetails, with no faultError
                // wrapper.
                Assert.Equal("<MasterDetails>Invalid airport or city code: BHX</MasterDetails>",
                    host.Search("dCheck.asmx", "origin=BHX&destination=NCE&depDate=" + HostFixture.Day(30) + "&adults=1&Class=ECO"));
            }
            finally
            {
                host.Sql("DELETE FROM city_country WHERE CityCode IN ('BHX', 'NCE')");
            }
        }
    }
}
