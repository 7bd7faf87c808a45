/*
 * Integration tests for the fares.svc, jetCost.svc, meta.svc, jetRadar.svc and MultiCity.svc
 * endpoints, each sending real searches through the shared host and checking the answer's
 * structure, prices or fault text. Tests that need data seed it first, such as stored fares or a
 * second site account with its route list and API row, and delete it in finally. Most then call
 * ForgetSearches for the departure days they used, so later searches on those days find no earlier
 * click or cache rows. Most tests search departure days no other test uses, which keeps that
 * cleanup by day from touching another test's rows. Scalar reads single values back from the
 * database the site writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MySqlConnector;
using Xunit;

namespace zenvoTo.Tests
{
    /// <summary>fares, jetCost, meta, jetRadar and MultiCity on the Travelport (1P) routes.</summary>
    [Collection("host")]
    public class ServicesTests
    {
        private readonly HostFixture host;

        public ServicesTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Short form of the fixture's day string, used both in query strings and as SQL parameters
        /// so the two match.
        /// </summary>
        private static string D(int n) => HostFixture.Day(n);

        /// <summary>
        /// Reads the first connection string listed in the site's Web.config, so the query runs
        /// against the database the site writes to.
        /// </summary>
        private string Scalar(string sql, params object[] values)
        {
            string connectionString = XDocument.Load(Path.Combine(host.WebRoot, "Web.config")).Descendants("connectionStrings").Elements("add").First().Attribute("connectionString").Value;
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                // Values bind in order to @p0, @p1 and so on; Scalar(sql, D(80)) binds D(80) to
                // @p0.
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                // Convert.ToString turns a COUNT such as 2 into "2" and a missing row into an
                // empty string, so every assertion compares strings.
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        /// <summary>Deletes the click log and cache rows the searches of a departure day wrote.</summary>
        private void ForgetSearches(params int[] days)
        {
            foreach (int n in days)
            {
                // Click rows match on the calendar date of DepartDate.
                host.Sql("DELETE FROM external_clicks WHERE DATE(DepartDate) = @p0", D(n));
                // Cache rows match any depDate that begins with the day string, whatever follows
                // it.
                host.Sql("DELETE FROM cache_gds WHERE depDate LIKE @p0", D(n) + "%");
            }
        }

        /// <summary>
        /// Inserts a one-way LX fare for account 1001 from LHR to JFK, valid only on the given day
        /// since from and to are equal, with adult fare 321 and one stored flight, 318, from 10:00
        /// to 13:00. The cabin code and day are the only values callers vary.
        /// </summary>
        private void StoredFare(string cabin, int day)
        {
            host.Sql("INSERT INTO offline_fare (AccountNo, AirlineCode, Depart, Destination, CabinClassCode, jType, TravelDateFrom, TravelDateTo, AdtFare, d_airline_0, d_flightNumber_0, d_origin_0, d_destination_0, d_departTime_0, d_arrivalTime_0, d_equipment_0, d_dayCount_0) "
                + "VALUES ('1001', 'LX', 'LHR', 'JFK', @p0, 'O', @p1, @p1, 321, 'LX', '318', 'LHR', 'JFK', '10:00', '13:00', '333', 0)", cabin, D(day));
        }

        /// <summary>
        /// Counts direct segment children; the tests expect 1 for one-way answers and 2 for return
        /// answers.
        /// </summary>
        private static int Segments(XElement offer) => offer.Elements("segment").Count();

        [Fact]
        public void FaresAnswersOneWayAndReturnAndLogsTheClick()
        {
            try
            {
                XElement oneWay = XElement.Parse(host.Search("fares.svc", "origin=LHR&destination=JFK&depDate=" + D(80) + "&adults=1&children=0&Infants=0&Class=ECO"));
                Assert.NotEmpty(oneWay.Elements("flight"));
                // A one-way answer must give every flight a single segment.
                Assert.All(oneWay.Elements("flight"), f => Assert.Equal(1, Segments(f)));
                XElement both = XElement.Parse(host.Search("fares.svc", "origin=LHR&destination=JFK&depDate=" + D(80) + "&retDate=" + D(87) + "&adults=2&children=1&Infants=1&Class=ECO"));
                Assert.NotEmpty(both.Elements("flight"));
                // On the return search each flight's last segment must end back at the origin,
                // LHR.
                Assert.All(both.Elements("flight"), f => Assert.Equal("LHR", f.Elements("segment").Last().Elements("leg").Last().Element("destination").Value));
                // Both searches above are logged under websiteId 1001 although neither sends an
                // AccountNo.
                Assert.Equal("2", Scalar("SELECT COUNT(*) FROM external_clicks WHERE DATE(DepartDate) = @p0 AND Origin = 'LHR' AND websiteId = '1001'", D(80)));
                // Only the second search had a child and an infant, so this selects its row and
                // expects it marked R for return.
                Assert.Equal("R", Scalar("SELECT jType FROM external_clicks WHERE DATE(DepartDate) = @p0 AND Chd = 1 AND Inf = 1", D(80)));
                // Scalar returns the first row only, so this checks the first distinct address
                // logged for the day.
                Assert.Equal("127.0.0.1", Scalar("SELECT DISTINCT User_IPadress FROM external_clicks WHERE DATE(DepartDate) = @p0", D(80)));
                // a Mystifly route with a stored fare, searched without children and infants
                host.Sql("INSERT INTO offline_fare (AccountNo, AirlineCode, Depart, Destination, CabinClassCode, jType, TravelDateFrom, TravelDateTo, AdtFare) VALUES ('1001', 'AI', 'LHR', 'DEL', 'Y', 'O', @p0, @p0, 150)", D(80));
                // Omits children and Infants entirely and still expects an answer of two flights.
                Assert.Equal(2, XElement.Parse(host.Search("fares.svc", "origin=LHR&destination=DEL&depDate=" + D(80) + "&adults=1&Class=ECO")).Elements("flight").Count());
            }
            finally
            {
                // Removes the DEL fare by airline, destination and day.
                host.Sql("DELETE FROM offline_fare WHERE AirlineCode = 'AI' AND Destination = 'DEL' AND TravelDateFrom = @p0", D(80));
                ForgetSearches(80);
            }
        }

        [Fact]
        public void SecondIdenticalSearchReusesTheFirstSupplierAnswer()
        {
            // Both calls send this exact string so the second search matches the first.
            string searchStr = "origin=LON&destination=PAR&depDate=" + D(81) + "&adults=1&children=0&Infants=0&Class=ECO";
            try
            {
                Assert.Contains("<flight>", host.Search("fares.svc", searchStr));
                // The newest click row's UserHit names the folder under xmlfiles/1001 where that
                // search saved its files.
                string firstHit = Scalar("SELECT UserHit FROM external_clicks WHERE DATE(DepartDate) = @p0 AND Origin = 'LON' ORDER BY Id DESC LIMIT 1", D(81));
                string answer = Path.Combine(host.WebRoot, "xmlfiles", "1001", firstHit, "01_1P_LowFareSearchReq_OW_res.xml");
                // Rewrites every FlightNumber in the saved one-way response to 4321; the check
                // below passes only if the second search builds its answer from this file rather
                // than from a fresh supplier reply.
                File.WriteAllText(answer, Regex.Replace(File.ReadAllText(answer), "FlightNumber=\"\\d+\"", "FlightNumber=\"4321\""));
                XElement second = XElement.Parse(host.Search("fares.svc", searchStr));
                Assert.All(second.Descendants("flightNumber"), n => Assert.Equal("4321", n.Value));
            }
            finally { ForgetSearches(81); }
        }

        [Fact]
        public void JetCostAnswersWithAndWithoutAccountNo()
        {
            // Folders for account 9901: the route list written here, and the site configuration
            // expected to appear after a search; both are deleted in finally.
            string routes = Path.Combine(host.WebRoot, "excelRouteList", "9901"), site = Path.Combine(host.WebRoot, "SiteConfig", "9901");
            Directory.CreateDirectory(routes);
            // Two route records: LHR–JFK allowed only from day 80 to day 90, and LON–NYC with
            // empty dates.
            File.WriteAllText(Path.Combine(routes, "RouteList.xml"), "<Records><Record><Origin>LHR</Origin><Destination>JFK</Destination><GDS>1P</GDS><FromDate>" + D(80) + "</FromDate><ToDate>" + D(90)
                + "</ToDate></Record><Record><Origin>LON</Origin><Destination>NYC</Destination><GDS>1P</GDS><FromDate></FromDate><ToDate></ToDate></Record></Records>");
            // Registers 9901 as a site with an API row whose OriginalIpcc is P0009901 and whose
            // URL comes from the tpUrl setting.
            host.Sql("INSERT INTO site_master (SaAccountNo, SiteId, SiteUrl, CompanyName) VALUES ('9901', '77', 'site.test', 'Test')");
            host.Sql("INSERT INTO site_api (SaAccountNo, APIName, OriginalIpcc, APIUserName, APIPass, APIUrl, APICode) VALUES ('9901', '1P', 'P0009901', 'u', 'p', @p0, '1P')", host.Setting("tpUrl"));
            try
            {
                string pax = "&adults=1&children=0&Infants=0&Class=ECO";
                Assert.Contains("<flights><flight>", host.Search("jetCost.svc", "origin=LHR&destination=JFK&depDate=" + D(82) + "&retDate=" + D(89) + pax));
                // With AccountNo 9901, day 83 falls inside the first record's window of days 80 to
                // 90.
                Assert.Contains("<flights><flight>", host.Search("jetCost.svc", "origin=LHR&destination=JFK&depDate=" + D(83) + pax + "&AccountNo=9901"));
                // The search leaves a siteConfig.xml for 9901 whose pcc must equal the
                // OriginalIpcc inserted above.
                Assert.Equal("P0009901", XElement.Load(Path.Combine(site, "siteConfig.xml")).Element("GDS").Element("pcc").Value);
                // The click is logged under the account passed in, 9901, rather than 1001.
                Assert.Equal("9901", Scalar("SELECT websiteId FROM external_clicks WHERE DATE(DepartDate) = @p0", D(83)));
                // the first record's date window; a record with empty dates takes every date
                Assert.Equal("<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>", host.Search("jetCost.svc", "origin=LHR&destination=JFK&depDate=" + D(95) + pax + "&AccountNo=9901"));
                // LON–NYC on the same day 95 still answers, because that record's dates are empty.
                Assert.Contains("<flights><flight>", host.Search("jetCost.svc", "origin=LON&destination=NYC&depDate=" + D(95) + pax + "&AccountNo=9901"));
            }
            finally
            {
                // Each folder is checked first, since Directory.Delete throws on a missing path
                // and an early failure may leave some uncreated.
                foreach (string dir in new[] { routes, site, Path.Combine(host.WebRoot, "xmlfiles", "9901") }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
                host.Sql("DELETE FROM site_api WHERE SaAccountNo = '9901'");
                host.Sql("DELETE FROM site_master WHERE SaAccountNo = '9901'");
                ForgetSearches(82, 83, 95);
            }
        }

        [Fact]
        public void MetaAnswersAndMergesThePermittedCarrierResults()
        {
            // An economy LX fare on day 84 for the merged meta answer to include.
            StoredFare("Y", 84);
            try
            {
                // sup=OpenApi returns one XML document whose ItineraryDetails carry an index
                // attribute.
                XElement master = XElement.Parse(host.Search("meta.svc", "origin=LHR&destination=JFK&depDate=" + D(84) + "&adults=1&children=0&Infants=0&Class=ECO&sup=OpenApi"));
                var indexes = master.Elements("ItineraryDetails").Select(i => (string)i.Attribute("index")).ToList();
                // The merged answer must hold at least one index starting with tp_ together with
                // the index db_2000.
                Assert.Contains(indexes, i => i.StartsWith("tp_"));
                Assert.Contains("db_2000", indexes);
            }
            finally { host.Sql("DELETE FROM offline_fare WHERE AirlineCode = 'LX' AND TravelDateFrom = @p0", D(84)); }
        }

        [Fact]
        public void MetaAnswersInEveryOutputFormat()
        {
            string searchStr = "origin=LHR&destination=JFK&depDate=" + D(85) + "&retDate=" + D(92) + "&adults=1&children=0&Infants=0&Class=ECO";
            // The sup=jc answer has no single root, so it is wrapped in <r> before parsing; the
            // sup=jr answer below is handled the same way.
            XElement jc = XElement.Parse("<r>" + host.Search("meta.svc", searchStr + "&sup=jc") + "</r>");
            Assert.NotEmpty(jc.Elements("flight"));
            // The search has a retDate, so each flight needs two segments.
            Assert.All(jc.Elements("flight"), f => Assert.Equal(2, Segments(f)));
            Assert.NotEmpty(XElement.Parse("<r>" + host.Search("meta.svc", searchStr + "&sup=jr") + "</r>").Elements("variant"));
            Assert.StartsWith("{\"flightItineraries\":[{", host.Search("meta.svc", searchStr + "&sup=json"));
            // This call puts the query after /air/ in the path instead of going through
            // host.Search, and asks for sup=wego with format=json.
            string json = host.Get("/meta.svc/air/" + searchStr + "&sup=wego&format=json");
            // Here the JSON comes back as a string inside GetSearchAirFareResponseResult, which is
            // why its inner quotes appear escaped.
            Assert.StartsWith("{\"GetSearchAirFareResponseResult\":\"{\\\"flightItineraries\\\":[{", json);
            Assert.Contains("leg2", json);
            Assert.Equal("MasterAirDetails", XElement.Parse(host.Search("meta.svc", searchStr + "&sup=OpenApi")).Name.LocalName);
            // without sup the answer is the search's folder; Dir=1 asks the supplier for non-stop flights
            string folder = host.Search("meta.svc", "origin=LHR&destination=JFK&depDate=" + D(85) + "&adults=1&children=0&Infants=0&Class=ECO&Dir=1");
            // The returned folder is relative to the web root; its saved one-way request must
            // carry MaxStops="0".
            Assert.Contains("MaxStops=\"0\"", File.ReadAllText(Path.Combine(host.WebRoot, folder, "01_1P_LowFareSearchReq_OW_Rq.xml")));
        }

        [Fact]
        public void JetRadarAnswersVariantsAndHandsLegTwoToMultiCity()
        {
            // Valid partner credentials from the fixture's settings, appended after each route and
            // its dates.
            string query = "&adults=1&children=0&infants=0&cabin=Y&partner=" + host.Setting("jetRadarPartner") + "&password=" + host.Setting("jetRadarPassword") + "&locale=en&currency=GBP";
            try
            {
                // A return search on days 86 and 93 must answer under a variants root with two
                // segments per variant.
                XElement both = XElement.Parse(host.Get("/jetRadar.svc/api/search?from=LON&to=NYC&date1=" + D(86) + "&date2=" + D(93) + query));
                Assert.Equal("variants", both.Name.LocalName);
                Assert.All(both.Elements("variant"), v => Assert.Equal(2, Segments(v)));
                // Giving from2, to2 and date2 makes this a two-leg search; each variant's segments
                // must depart on days 86 and 88 in that order.
                XElement multi = XElement.Parse(host.Get("/jetRadar.svc/api/search?from=LON&to=PAR&date1=" + D(86) + "&from2=PAR&to2=ROM&date2=" + D(88) + query));
                Assert.NotEmpty(multi.Elements("variant"));
                Assert.All(multi.Elements("variant"), v => Assert.Equal(new[] { D(86), D(88) }, v.Elements("segment").Select(g => g.Element("flight").Element("departureDate").Value)));
            }
            finally { ForgetSearches(86); }
        }

        [Fact]
        public void JetRadarRefusesWrongCredentials()
        {
            // Only the password differs from a valid call, and the answer must be exactly this
            // fault document.
            Assert.Equal("<MasterDetails><faultError>Invalid credentials!!</faultError></MasterDetails>",
                host.Get("/jetRadar.svc/api/search?from=LON&to=NYC&date1=" + D(86) + "&adults=1&children=0&infants=0&cabin=Y&partner=" + host.Setting("jetRadarPartner") + "&password=wrong&locale=en&currency=GBP"));
        }

        [Fact]
        public void MultiCityAnswersTwoAndThreeLegs()
        {
            string query = "&adults=1&children=0&infants=0&cabin=Y&partner=" + host.Setting("jetRadarPartner") + "&password=" + host.Setting("jetRadarPassword") + "&locale=en&currency=GBP";
            try
            {
                XElement two = XElement.Parse(host.Get("/MultiCity.svc/api/search?from=LON&to=PAR&date1=" + D(96) + "&from2=PAR&to2=ROM&date2=" + D(98) + query));
                Assert.NotEmpty(two.Elements("variant"));
                Assert.All(two.Elements("variant"), v => Assert.Equal(2, Segments(v)));
                // The three-leg search starts on day 97 rather than 96, so each search has its own
                // first day and both are cleared in finally.
                XElement three = XElement.Parse(host.Get("/MultiCity.svc/api/search?from=LON&to=PAR&date1=" + D(97) + "&from2=PAR&to2=ROM&date2=" + D(99) + "&from3=ROM&to3=LON&date3=" + D(101) + query));
                Assert.NotEmpty(three.Elements("variant"));
                // Each variant's segments must depart on days 97, 99 and 101 in leg order.
                Assert.All(three.Elements("variant"), v => Assert.Equal(new[] { D(97), D(99), D(101) }, v.Elements("segment").Select(g => g.Element("flight").Element("departureDate").Value)));
            }
            finally { ForgetSearches(96, 97); }
        }

        [Fact]
        public void MultiCityFollowsItsRouteList()
        {
            // Shared second leg NYC–LAX on day 100; cabin is left out so each call below can set
            // its own.
            string query = "&from2=NYC&to2=LAX&date2=" + D(100) + "&adults=1&children=0&infants=0&partner=" + host.Setting("jetRadarPartner") + "&password=" + host.Setting("jetRadarPassword") + "&locale=en&currency=GBP";
            string refused = "<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>";
            try
            {
                // LON–NYC in cabin Y is answered with variants.
                Assert.Equal("variants", XElement.Parse(host.Get("/MultiCity.svc/api/search?from=LON&to=NYC&date1=" + D(98) + "&cabin=Y" + query)).Name.LocalName);
                // The same legs in cabin C are refused, and so is origin MAN in cabin Y below;
                // only the first leg's origin and the cabin differ across the three calls.
                Assert.Equal(refused, host.Get("/MultiCity.svc/api/search?from=LON&to=NYC&date1=" + D(98) + "&cabin=C" + query));
                Assert.Equal(refused, host.Get("/MultiCity.svc/api/search?from=MAN&to=NYC&date1=" + D(98) + "&cabin=Y" + query));
            }
            finally { ForgetSearches(98); }
        }

        [Fact]
        public void JetRadarAndMultiCityApplyStoredFares()
        {
            // A J-cabin LX fare on day 102, expected to show up in the cabin C searches below.
            StoredFare("J", 102);
            // an economy stored fare for BA's booking classes (the stand-in books M or L) reprices BA's itineraries
            host.Sql("INSERT INTO offline_fare (AccountNo, AirlineCode, Depart, Destination, CabinClassCode, jType, TravelDateFrom, TravelDateTo, AdtFare, BookingClass) VALUES ('1001', 'BA', 'LHR', 'JFK', 'Y', 'O', @p0, @p0, 123, 'ML')", D(102));
            string query = "&adults=1&children=0&infants=0&partner=" + host.Setting("jetRadarPartner") + "&password=" + host.Setting("jetRadarPassword") + "&locale=en&currency=GBP";
            try
            {
                // Runs the same checks on a one-way jetRadar.svc search and on a MultiCity.svc
                // search whose first leg is the same LHR–JFK on day 102.
                foreach (string search in new[] { "/jetRadar.svc/api/search?from=LHR&to=JFK&date1=" + D(102), "/MultiCity.svc/api/search?from=LHR&to=JFK&date1=" + D(102) + "&from2=JFK&to2=LAX&date2=" + D(104) })
                {
                    XElement economy = XElement.Parse(host.Get(search + "&cabin=Y" + query));
                    // The economy answer must include a BA variant priced at the stored 123.00.
                    Assert.Contains(economy.Elements("variant"), v => v.Element("price").Value == "123.00" && v.Descendants("marketingCarrier").First().Value == "BA");
                    XElement business = XElement.Parse(host.Get(search + "&cabin=C" + query));
                    // The cabin C answer must include a variant priced at the J fare's 321.00
                    // whose first flight number is the stored 318.
                    Assert.Contains(business.Elements("variant"), v => v.Element("price").Value == "321.00" && v.Descendants("number").First().Value == "318");
                }
            }
            finally
            {
                // Removes both stored fares of day 102 in one statement.
                host.Sql("DELETE FROM offline_fare WHERE AirlineCode IN ('LX', 'BA') AND TravelDateFrom = @p0", D(102));
                ForgetSearches(102);
            }
        }
    }
}
