/*
 * Checks that return searches through the jetCost.svc and fares.svc string services answer both
 * directions of the route. The outbound must start at the origin on the departure date and come in
 * one direct and one two-leg version. The cabin code of the query comes back as a cabin name: ECO
 * as Economy, BIZ as Business.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Uses the single shared HostFixture, and the searches run one after another with the other
    /// host tests.
    /// </summary>
    [Collection("host")]
    public class GallanoCabinetTests
    {
        private readonly HostFixture host;

        public GallanoCabinetTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void GallanoReturnSearchThroughJetCostAnswersBothDirections()
        {
            string dep = HostFixture.Day(30), ret = HostFixture.Day(37);
            XElement result = XElement.Parse(host.Search("jetCost.svc", "origin=LHR&destination=BOM&depDate=" + dep + "&retDate=" + ret + "&adults=2&children=1&Class=ECO"));
            // Only the first segment (outbound) is counted: one flight is direct and one connects.
            Assert.Equal(new[] { 1, 2 }, result.Elements("flight").Select(f => f.Element("segment").Elements("leg").Count()).OrderBy(n => n));
            foreach (XElement flight in result.Elements("flight"))
            {
                XElement[] segments = flight.Elements("segment").ToArray();
                // Segment 0 leaves LHR on the departure date, and segment 1 leaves BOM on the
                // return date.
                Assert.Equal(new[] { "LHR", dep, "BOM", ret }, new[] { (string)segments[0].Element("leg").Element("origin"), (string)segments[0].Element("leg").Element("departureDate"), (string)segments[1].Element("leg").Element("origin"), (string)segments[1].Element("leg").Element("departureDate") });
                // The last leg of each segment lands at the opposite end, so connecting legs do
                // not count as the destination.
                Assert.Equal(new[] { "BOM", "LHR" }, segments.Select(s => (string)s.Elements("leg").Last().Element("destination")));
                Assert.Equal("Economy", (string)flight.Element("segment").Element("leg").Element("cabin"));
            }
        }

        [Fact]
        public void CabinetSearchThroughFaresAnswersTheRoute()
        {
            string dep = HostFixture.Day(30);
            // A return date is given, but only the outbound segment is checked here.
            XElement result = XElement.Parse(host.Search("fares.svc", "origin=LGW&destination=DXB&depDate=" + dep + "&retDate=" + HostFixture.Day(40) + "&adults=1&Class=BIZ"));
            Assert.Equal(new[] { 1, 2 }, result.Elements("flight").Select(f => f.Element("segment").Elements("leg").Count()).OrderBy(n => n));
            foreach (XElement outbound in result.Elements("flight").Select(f => f.Element("segment")))
            {
                // Both the direct and the two-leg outbound must start at LGW on the departure
                // date, end at DXB and report Business for BIZ.
                Assert.Equal(new[] { "LGW", dep, "DXB", "Business" }, new[] { (string)outbound.Element("leg").Element("origin"), (string)outbound.Element("leg").Element("departureDate"), (string)outbound.Elements("leg").Last().Element("destination"), (string)outbound.Element("leg").Element("cabin") });
            }
        }
    }
}
