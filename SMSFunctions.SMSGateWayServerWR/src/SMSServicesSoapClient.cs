namespace SMSFunctions.SMSGateWayServerWR {
    using System.Diagnostics;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class SMSServicesSoapClient : System.ServiceModel.ClientBase<SMSServicesSoap>, SMSServicesSoap {
        
        public SMSServicesSoapClient() {
        }
        
        public SMSServicesSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SMSServicesSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SMSServicesSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SMSServicesSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string SendSMS(string Username, string Password, string MobilePhone, string Message) {
            return base.Channel.SendSMS(Username, Password, MobilePhone, Message);
        }
        
        public System.Threading.Tasks.Task<string> SendSMSAsync(string Username, string Password, string MobilePhone, string Message) {
            return base.Channel.SendSMSAsync(Username, Password, MobilePhone, Message);
        }
        
        public string GetSMSErrorCode(string Username, string Password, string ID) {
            return base.Channel.GetSMSErrorCode(Username, Password, ID);
        }
        
        public System.Threading.Tasks.Task<string> GetSMSErrorCodeAsync(string Username, string Password, string ID) {
            return base.Channel.GetSMSErrorCodeAsync(Username, Password, ID);
        }
    }
}
