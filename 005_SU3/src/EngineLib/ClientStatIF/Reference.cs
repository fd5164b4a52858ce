namespace EngineLib.ClientStatIF
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContract(ConfigurationName = "ClientStatIF.ClientStatSoap")]
    public interface ClientStatSoap
    {
        [System.ServiceModel.OperationContract(Action = "http://tempuri.org/Report", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormat(SupportFaults = true)]
        string Report(string payload);

        [System.ServiceModel.OperationContract(Action = "http://tempuri.org/Report", ReplyAction = "*")]
        System.Threading.Tasks.Task<string> ReportAsync(string payload);
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class ClientStatSoapClient : System.ServiceModel.ClientBase<ClientStatSoap>, ClientStatSoap
    {
        public ClientStatSoapClient()
        {
        }

        public ClientStatSoapClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public ClientStatSoapClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public ClientStatSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public ClientStatSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public string Report(string payload)
        {
            return base.Channel.Report(payload);
        }

        public System.Threading.Tasks.Task<string> ReportAsync(string payload)
        {
            return base.Channel.ReportAsync(payload);
        }
    }
}
