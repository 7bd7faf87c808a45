namespace zenvoTo.PCApi {

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class FlightBookingServiceSoapClient : System.ServiceModel.ClientBase<zenvoTo.PCApi.FlightBookingServiceSoap>, zenvoTo.PCApi.FlightBookingServiceSoap {
        
        public FlightBookingServiceSoapClient() {
        }
        
        public FlightBookingServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public FlightBookingServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FlightBookingServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FlightBookingServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string SearchFare(string InputSTR) {
            return base.Channel.SearchFare(InputSTR);
        }
        
        public System.Threading.Tasks.Task<string> SearchFareAsync(string InputSTR) {
            return base.Channel.SearchFareAsync(InputSTR);
        }
        
        public string Search_MSFare(string InputSTR) {
            return base.Channel.Search_MSFare(InputSTR);
        }
        
        public System.Threading.Tasks.Task<string> Search_MSFareAsync(string InputSTR) {
            return base.Channel.Search_MSFareAsync(InputSTR);
        }
        
        public string FareBreakup(string FareBreakupRq) {
            return base.Channel.FareBreakup(FareBreakupRq);
        }
        
        public System.Threading.Tasks.Task<string> FareBreakupAsync(string FareBreakupRq) {
            return base.Channel.FareBreakupAsync(FareBreakupRq);
        }
        
        public string AirFareMatch(string bookingXML) {
            return base.Channel.AirFareMatch(bookingXML);
        }
        
        public System.Threading.Tasks.Task<string> AirFareMatchAsync(string bookingXML) {
            return base.Channel.AirFareMatchAsync(bookingXML);
        }
        
        public string BookFlight(string bookingXML) {
            return base.Channel.BookFlight(bookingXML);
        }
        
        public System.Threading.Tasks.Task<string> BookFlightAsync(string bookingXML) {
            return base.Channel.BookFlightAsync(bookingXML);
        }
        
        public string RetrievePNR(string inputXML) {
            return base.Channel.RetrievePNR(inputXML);
        }
        
        public System.Threading.Tasks.Task<string> RetrievePNRAsync(string inputXML) {
            return base.Channel.RetrievePNRAsync(inputXML);
        }
        
        public string RetrieveETicket(string inputXML) {
            return base.Channel.RetrieveETicket(inputXML);
        }
        
        public System.Threading.Tasks.Task<string> RetrieveETicketAsync(string inputXML) {
            return base.Channel.RetrieveETicketAsync(inputXML);
        }
        
        public string CancelPNR(string inputXML) {
            return base.Channel.CancelPNR(inputXML);
        }
        
        public System.Threading.Tasks.Task<string> CancelPNRAsync(string inputXML) {
            return base.Channel.CancelPNRAsync(inputXML);
        }
        
        public string BrandFares(string bookingXML) {
            return base.Channel.BrandFares(bookingXML);
        }
        
        public System.Threading.Tasks.Task<string> BrandFaresAsync(string bookingXML) {
            return base.Channel.BrandFaresAsync(bookingXML);
        }
    }
}
