/*
 * Runs a return search with a child on the MAN–DXB route through jetCost.svc and checks that both
 * flights come back complete: one segment each way on the right dates, a two-letter airline code
 * matching the inbound carrier, and a price above 80.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    [Collection("host")]
    public class SunshineTests
    {
        private readonly HostFixture host;

        public SunshineTests(HostFixture host)
        {
            this.host = host;
        }

        // Route MAN-DXB has GDS SG. With a child the feed only comes out when CommonFilter has
        // re-priced the Sunshine offers (SG_Result leaves the child fees empty).
        [Fact]
        public void JetCostReturnSearchWithChildAnswersSunshineFlights()
        {
            // No Infants parameter is sent; the request has two adults and one child.
            string result = host.Search("jetCost.svc", "origin=MAN&destination=DXB&depDate=" + HostFixture.Day(40) + "&retDate=" + HostFixture.Day(47) + "&adults=2&children=1&Class=ECO");
            XElement[] flights = XElement.Parse(result).Elements("flight").ToArray();
            Assert.Equal(2, flights.Length);
            foreach (XElement flight in flights)
            {
                // Takes the first leg of each segment, so two entries mean one outbound and one
                // inbound segment.
                XElement[] legs = flight.Elements("segment").Select(s => s.Element("leg")).ToArray();
                Assert.Equal(2, legs.Length);
                Assert.Matches("^[A-Z]{2}$", (string)flight.Element("marketingAirline"));
                Assert.Equal((string)flight.Element("marketingAirline"), (string)legs[1].Element("operatingAirline"));
                Assert.Equal(new[] { "MAN", "DXB", HostFixture.Day(40) }, new[] { (string)legs[0].Element("origin"), (string)legs[0].Element("destination"), (string)legs[0].Element("departureDate") });
                Assert.Equal(new[] { "DXB", "MAN", HostFixture.Day(47) }, new[] { (string)legs[1].Element("origin"), (string)legs[1].Element("destination"), (string)legs[1].Element("departureDate") });
                // The invariant culture keeps '.' as the decimal point regardless of machine
                // settings.
                Assert.True(decimal.Parse((string)flight.Element("price"), System.Globalization.CultureInfo.InvariantCulture) > 80);
            }
        }
    }
}
