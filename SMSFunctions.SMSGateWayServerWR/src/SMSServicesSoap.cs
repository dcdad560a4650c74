namespace SMSFunctions.SMSGateWayServerWR {
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://SMSGateWayServer.dalleFen.dk/", ConfigurationName="SMSGateWayServerWR.SMSServicesSoap")]
    public interface SMSServicesSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://SMSGateWayServer.dalleFen.dk/SendSMS", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SendSMS(string Username, string Password, string MobilePhone, string Message);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://SMSGateWayServer.dalleFen.dk/SendSMS", ReplyAction="*")]
        System.Threading.Tasks.Task<string> SendSMSAsync(string Username, string Password, string MobilePhone, string Message);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://SMSGateWayServer.dalleFen.dk/GetSMSErrorCode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetSMSErrorCode(string Username, string Password, string ID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://SMSGateWayServer.dalleFen.dk/GetSMSErrorCode", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetSMSErrorCodeAsync(string Username, string Password, string ID);
    }
}
