namespace zenvoTo.PCApi {

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="zenvoTo.PCApi.FlightBookingServiceSoap")]
    public interface FlightBookingServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SearchFare", ReplyAction="*")]
        string SearchFare(string InputSTR);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SearchFare", ReplyAction="*")]
        System.Threading.Tasks.Task<string> SearchFareAsync(string InputSTR);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Search_MSFare", ReplyAction="*")]
        string Search_MSFare(string InputSTR);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Search_MSFare", ReplyAction="*")]
        System.Threading.Tasks.Task<string> Search_MSFareAsync(string InputSTR);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/FareBreakup", ReplyAction="*")]
        string FareBreakup(string FareBreakupRq);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/FareBreakup", ReplyAction="*")]
        System.Threading.Tasks.Task<string> FareBreakupAsync(string FareBreakupRq);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AirFareMatch", ReplyAction="*")]
        string AirFareMatch(string bookingXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AirFareMatch", ReplyAction="*")]
        System.Threading.Tasks.Task<string> AirFareMatchAsync(string bookingXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/BookFlight", ReplyAction="*")]
        string BookFlight(string bookingXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/BookFlight", ReplyAction="*")]
        System.Threading.Tasks.Task<string> BookFlightAsync(string bookingXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RetrievePNR", ReplyAction="*")]
        string RetrievePNR(string inputXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RetrievePNR", ReplyAction="*")]
        System.Threading.Tasks.Task<string> RetrievePNRAsync(string inputXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RetrieveETicket", ReplyAction="*")]
        string RetrieveETicket(string inputXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RetrieveETicket", ReplyAction="*")]
        System.Threading.Tasks.Task<string> RetrieveETicketAsync(string inputXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelPNR", ReplyAction="*")]
        string CancelPNR(string inputXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelPNR", ReplyAction="*")]
        System.Threading.Tasks.Task<string> CancelPNRAsync(string inputXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/BrandFares", ReplyAction="*")]
        string BrandFares(string bookingXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/BrandFares", ReplyAction="*")]
        System.Threading.Tasks.Task<string> BrandFaresAsync(string bookingXML);
    }
}
