namespace AsteriskClient.ServiceReference1 {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class integration_ioSoapClient : System.ServiceModel.ClientBase<AsteriskClient.ServiceReference1.integration_ioSoap>, AsteriskClient.ServiceReference1.integration_ioSoap {
        
        public integration_ioSoapClient() {
        }
        
        public integration_ioSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public integration_ioSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public integration_ioSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public integration_ioSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string ProcessClientAction(string actionString) {
            return base.Channel.ProcessClientAction(actionString);
        }
        
        public System.Threading.Tasks.Task<string> ProcessClientActionAsync(string actionString) {
            return base.Channel.ProcessClientActionAsync(actionString);
        }
        
        public string ProcessMspApiAction(string actionString) {
            return base.Channel.ProcessMspApiAction(actionString);
        }
        
        public System.Threading.Tasks.Task<string> ProcessMspApiActionAsync(string actionString) {
            return base.Channel.ProcessMspApiActionAsync(actionString);
        }
        
        public string GetToken() {
            return base.Channel.GetToken();
        }
        
        public System.Threading.Tasks.Task<string> GetTokenAsync() {
            return base.Channel.GetTokenAsync();
        }
        
        public bool ExternalAuthentication(AsteriskClient.ServiceReference1.SWSToken theToken) {
            return base.Channel.ExternalAuthentication(theToken);
        }
        
        public System.Threading.Tasks.Task<bool> ExternalAuthenticationAsync(AsteriskClient.ServiceReference1.SWSToken theToken) {
            return base.Channel.ExternalAuthenticationAsync(theToken);
        }
    }
}
