using Xunit;

namespace zenvoTo.Tests
{
    [Collection("host")]
    public class DCheckTests
    {
        private readonly HostFixture host;

        public DCheckTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void RouteNotInTheRouteListIsRefused()
        {
            string result = host.Search("dCheck.asmx", "origin=AAA&destination=BBB&depDate=" + HostFixture.Day(30) + "&adults=1&Class=ECO");
            Assert.Equal("<MasterDetails><faultError>Route not exists!!</faultError></MasterDetails>", result);
        }
    }
}
