/*
 * Runs searches on the MAN–JFK route through the jetCost.svc and meta.svc endpoints and checks the
 * flights they return: how many, their legs and dates in each direction, the airline fields and a
 * price floor.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    [Collection("host")]
    public class SabreTests
    {
        private readonly HostFixture host;

        public SabreTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void SabreRouteAnswersTheStandInFlightsBothWays()
        {
            string result = host.Search("jetCost.svc", "origin=MAN&destination=JFK&depDate=" + HostFixture.Day(30) + "&retDate=" + HostFixture.Day(37) + "&adults=2&children=1&Infants=0&Class=ECO");
            XElement[] flights = XElement.Parse(result).Elements("flight").ToArray();
            Assert.Equal(2, flights.Length);
            // Sorts the leg counts of each flight's first segment, so one flight must be direct
            // and the other have one connection, in either order.
            Assert.Equal(new[] { 1, 2 }, flights.Select(f => f.Element("segment").Elements("leg").Count()).OrderBy(n => n));
            foreach (XElement flight in flights)
            {
                XElement[] segments = flight.Elements("segment").ToArray();
                // The outbound must start at MAN on day 30 at its first leg and reach JFK at its
                // last leg; the next line checks the inbound the reverse way on day 37.
                Assert.Equal(new[] { "MAN", HostFixture.Day(30), "JFK" }, new[] { segments[0].Element("leg").Element("origin").Value, segments[0].Element("leg").Element("departureDate").Value, segments[0].Elements("leg").Last().Element("destination").Value });
                Assert.Equal(new[] { "JFK", HostFixture.Day(37), "MAN" }, new[] { segments[1].Element("leg").Element("origin").Value, segments[1].Element("leg").Element("departureDate").Value, segments[1].Elements("leg").Last().Element("destination").Value });
                Assert.Equal(segments[0].Element("leg").Element("operatingAirline").Value, flight.Element("marketingAirline").Value);
                // Parsed with the invariant culture, so a '.' decimal point reads the same on any
                // machine.
                Assert.True(decimal.Parse(flight.Element("price").Value, System.Globalization.CultureInfo.InvariantCulture) > 200);
            }
        }

        [Fact]
        public void MetaFeedOfSabreItinerariesNamesTheirAirline()
        {
            string result = host.Search("meta.svc", "origin=MAN&destination=JFK&depDate=" + HostFixture.Day(30) + "&adults=1&children=0&Infants=0&Class=ECO&sup=jc");
            // The answer is a run of flight elements with no single root, so it is wrapped in a
            // root element before parsing.
            XElement[] flights = XElement.Parse("<flights>" + result + "</flights>").Elements("flight").ToArray();
            Assert.Equal(2, flights.Length);
            Assert.All(flights, f => Assert.Equal(f.Element("segment").Element("leg").Element("operatingAirline").Value, f.Element("marketingAirline").Value));
        }
    }
}
