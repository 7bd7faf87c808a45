/*
 * Checks that the jetRadar.svc search answers with exactly the itineraries the fare supplier
 * returns for the same trip, each raised by a stored markup. The test inserts a fixed markup row,
 * runs the site search, then sends the supplier its own SOAP request built from the same dates,
 * cabin and passenger counts, and compares the two lists item by item. The markup row is removed
 * in finally whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share one fixture instance and do not run in parallel
    /// with each other, so rows inserted here are not seen by a concurrently running test of
    /// another "host" class.
    /// </summary>
    [Collection("host")]
    public class PcTests
    {
        private readonly HostFixture host;

        public PcTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task PcRouteAnswersTheSuppliersItinerariesWithMarkup()
        {
            // MarkupType 'F' with 10.5 is expected below to act as a flat amount added once per
            // passenger.
            host.Sql("INSERT INTO markup_details (Sa_AccountNo, FromCity, ToCity, CabinClass, Markup, MarkupType) VALUES ('1001', 'LGW', 'JFK', 'Y', @p0, 'F')", 10.5m);
            try
            {
                string body = host.Get("/jetRadar.svc/api/search?from=LGW&to=JFK&date1=" + HostFixture.Day(30) + "&date2=" + HostFixture.Day(37) + "&adults=2&children=1&infants=0&cabin=Y&partner="
                    + host.Setting("jetRadarPartner") + "&password=" + host.Setting("jetRadarPassword") + "&locale=en&currency=GBP");
                XElement[] variants = XElement.Parse(body).Elements("variant").ToArray();

                // The supplier's own answer to the same search, as the adapter asks it.
                Func<int, string> day = n => DateTime.Today.AddDays(n).ToString("dd/MM/yyyy");
                // Rebuilds the trip the site search asked for: days 30 and 37 in dd/MM/yyyy, LGW
                // to JFK, cabin Y, two adults, one child, no infants, journey type R.
                XElement search = new XElement("SearchFare", new XElement("DepartDate", day(30)), new XElement("ReturnDate", day(37)), new XElement("DepartCode", "LGW"), new XElement("ArrivalCode", "JFK"),
                    new XElement("Cabin", "Y"), new XElement("AdtCount", 2), new XElement("ChdCount", 1), new XElement("InfCount", 0), new XElement("JourneyType", "R"));
                XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", ns = "http://tempuri.org/";
                StringContent request = new StringContent(new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(ns + "SearchFare", new XElement(ns + "InputSTR", search.ToString())))).ToString(), Encoding.UTF8, "text/xml");
                request.Headers.Add("SOAPAction", "\"http://tempuri.org/SearchFare\"");
                // Reads the supplier address from the site's own Web.config, so the test queries
                // the same endpoint the site uses.
                string address = XDocument.Load(Path.Combine(host.WebRoot, "Web.config")).Descendants("endpoint").Single(e => (string)e.Attribute("name") == "FlightBookingServiceSoap").Attribute("address").Value;
                string answer = await (await new HttpClient().PostAsync(address, request)).Content.ReadAsStringAsync();
                // The SOAP result holds the itinerary XML as text, so it is parsed a second time
                // to reach the Itinerary elements.
                XElement[] itineraries = XElement.Parse(XElement.Parse(answer).Descendants(ns + "SearchFareResult").Single().Value).Elements("Itinerary").ToArray();

                Assert.NotEmpty(itineraries);
                Assert.Equal(itineraries.Length, variants.Length);
                for (int i = 0; i < variants.Length; i++)
                {
                    // Two adults and one child make three passengers, so each price is the
                    // supplier total plus 31.5; a TotalFare of 400 must appear as 431.5. Items are
                    // compared by position, so the site must keep the supplier's order.
                    Assert.Equal((decimal)itineraries[i].Element("TotalFare") + 3 * 10.5m, (decimal)variants[i].Element("price"));
                    Assert.Equal(itineraries[i].Descendants("FlightNumber").Select(f => f.Value), variants[i].Descendants("number").Select(n => n.Value));
                    // A return search yields two segments per variant, outbound and inbound.
                    Assert.Equal(2, variants[i].Elements("segment").Count());
                }
            }
            finally
            {
                host.Sql("DELETE FROM markup_details WHERE Sa_AccountNo = '1001' AND FromCity = 'LGW' AND ToCity = 'JFK' AND Markup = @p0", 10.5m);
            }
        }
    }
}
