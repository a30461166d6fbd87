namespace AsteriskClient.ServiceReference1 {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference1.integration_ioSoap")]
    public interface integration_ioSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProcessClientAction", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string ProcessClientAction(string actionString);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProcessClientAction", ReplyAction="*")]
        System.Threading.Tasks.Task<string> ProcessClientActionAsync(string actionString);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProcessMspApiAction", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string ProcessMspApiAction(string actionString);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProcessMspApiAction", ReplyAction="*")]
        System.Threading.Tasks.Task<string> ProcessMspApiActionAsync(string actionString);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetToken", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetToken();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetToken", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetTokenAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ExternalAuthentication", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool ExternalAuthentication(AsteriskClient.ServiceReference1.SWSToken theToken);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ExternalAuthentication", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> ExternalAuthenticationAsync(AsteriskClient.ServiceReference1.SWSToken theToken);
    }
}
