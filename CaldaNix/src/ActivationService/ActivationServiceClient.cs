#pragma warning disable 1591

namespace ActivationService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ActivationService.IService")]
    internal interface IService
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/PerformActivation", ReplyAction="http://tempuri.org/IService/PerformActivationResponse")]
        ActivationResult PerformActivation(string MachineHash, System.Guid LicenceKey, int Port);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/PerformActivation", ReplyAction="http://tempuri.org/IService/PerformActivationResponse")]
        System.Threading.Tasks.Task<ActivationResult> PerformActivationAsync(string MachineHash, System.Guid LicenceKey, int Port);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/UpdateActivation", ReplyAction="http://tempuri.org/IService/UpdateActivationResponse")]
        bool UpdateActivation(System.Guid ActivationID, string MachineHash, int Port);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/UpdateActivation", ReplyAction="http://tempuri.org/IService/UpdateActivationResponse")]
        System.Threading.Tasks.Task<bool> UpdateActivationAsync(System.Guid ActivationID, string MachineHash, int Port);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/RefreshActivation", ReplyAction="http://tempuri.org/IService/RefreshActivationResponse")]
        ActivationResult RefreshActivation(string MachineHash, System.Guid ActivationId, int Port);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/RefreshActivation", ReplyAction="http://tempuri.org/IService/RefreshActivationResponse")]
        System.Threading.Tasks.Task<ActivationResult> RefreshActivationAsync(string MachineHash, System.Guid ActivationId, int Port);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/RequestMigration", ReplyAction="http://tempuri.org/IService/RequestMigrationResponse")]
        string RequestMigration(string OldKey, string NewEmailAddress);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/RequestMigration", ReplyAction="http://tempuri.org/IService/RequestMigrationResponse")]
        System.Threading.Tasks.Task<string> RequestMigrationAsync(string OldKey, string NewEmailAddress);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/GetLicenceSummaries", ReplyAction="http://tempuri.org/IService/GetLicenceSummariesResponse")]
        LicenceSummary[] GetLicenceSummaries(System.Guid[] LicenceKeys);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/GetLicenceSummaries", ReplyAction="http://tempuri.org/IService/GetLicenceSummariesResponse")]
        System.Threading.Tasks.Task<LicenceSummary[]> GetLicenceSummariesAsync(System.Guid[] LicenceKeys);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/GetLicenceSummary", ReplyAction="http://tempuri.org/IService/GetLicenceSummaryResponse")]
        LicenceSummary GetLicenceSummary(System.Guid LicenceKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/GetLicenceSummary", ReplyAction="http://tempuri.org/IService/GetLicenceSummaryResponse")]
        System.Threading.Tasks.Task<LicenceSummary> GetLicenceSummaryAsync(System.Guid LicenceKey);
    }

    /// <summary>
    /// Represents the state of an activation
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ActivationState", Namespace="http://schemas.datacontract.org/2004/07/CaldaNixLicencing")]
    internal enum ActivationState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoSuchKey = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExpiredKey = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DisabledKey = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LimitReached = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GiftKey = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ActivationNotValidForThisHost = 6,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class ServiceClient : System.ServiceModel.ClientBase<IService>, IService
    {

        public ServiceClient() : 
                this(GetDefaultBinding(), GetDefaultEndpointAddress())
        {
            this.Endpoint.Name = ServiceClient.EndpointConfiguration.BasicHttpBinding_IService.ToString();
        }

        public ServiceClient(ServiceClient.EndpointConfiguration endpointConfiguration) : 
                this(GetBindingForEndpoint(endpointConfiguration), GetEndpointAddress(endpointConfiguration))
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }

        public ServiceClient(ServiceClient.EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                this(GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress))
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }

        public ServiceClient(ServiceClient.EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                this(GetBindingForEndpoint(endpointConfiguration), remoteAddress)
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }

        public ServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }

        public virtual System.Threading.Tasks.Task OpenAsync()
        {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        public virtual System.Threading.Tasks.Task CloseAsync()
        {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }

        public ActivationResult PerformActivation(string MachineHash, System.Guid LicenceKey, int Port)
        {
            return base.Channel.PerformActivation(MachineHash, LicenceKey, Port);
        }
        
        public System.Threading.Tasks.Task<ActivationResult> PerformActivationAsync(string MachineHash, System.Guid LicenceKey, int Port)
        {
            return base.Channel.PerformActivationAsync(MachineHash, LicenceKey, Port);
        }

        public bool UpdateActivation(System.Guid ActivationID, string MachineHash, int Port)
        {
            return base.Channel.UpdateActivation(ActivationID, MachineHash, Port);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateActivationAsync(System.Guid ActivationID, string MachineHash, int Port)
        {
            return base.Channel.UpdateActivationAsync(ActivationID, MachineHash, Port);
        }

        public ActivationResult RefreshActivation(string MachineHash, System.Guid ActivationId, int Port)
        {
            return base.Channel.RefreshActivation(MachineHash, ActivationId, Port);
        }
        
        public System.Threading.Tasks.Task<ActivationResult> RefreshActivationAsync(string MachineHash, System.Guid ActivationId, int Port)
        {
            return base.Channel.RefreshActivationAsync(MachineHash, ActivationId, Port);
        }

        public string RequestMigration(string OldKey, string NewEmailAddress)
        {
            return base.Channel.RequestMigration(OldKey, NewEmailAddress);
        }
        
        public System.Threading.Tasks.Task<string> RequestMigrationAsync(string OldKey, string NewEmailAddress)
        {
            return base.Channel.RequestMigrationAsync(OldKey, NewEmailAddress);
        }

        public LicenceSummary[] GetLicenceSummaries(System.Guid[] LicenceKeys)
        {
            return base.Channel.GetLicenceSummaries(LicenceKeys);
        }
        
        public System.Threading.Tasks.Task<LicenceSummary[]> GetLicenceSummariesAsync(System.Guid[] LicenceKeys)
        {
            return base.Channel.GetLicenceSummariesAsync(LicenceKeys);
        }

        public LicenceSummary GetLicenceSummary(System.Guid LicenceKey)
        {
            return base.Channel.GetLicenceSummary(LicenceKey);
        }
        
        public System.Threading.Tasks.Task<LicenceSummary> GetLicenceSummaryAsync(System.Guid LicenceKey)
        {
            return base.Channel.GetLicenceSummaryAsync(LicenceKey);
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(ServiceClient.EndpointConfiguration endpointConfiguration)
        {
            if ((endpointConfiguration == ServiceClient.EndpointConfiguration.BasicHttpBinding_IService))
            {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(ServiceClient.EndpointConfiguration endpointConfiguration)
        {
            if ((endpointConfiguration == ServiceClient.EndpointConfiguration.BasicHttpBinding_IService))
            {
                return new System.ServiceModel.EndpointAddress("http://localhost:55495/Service.svc");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.Channels.Binding GetDefaultBinding()
        {
            return ServiceClient.GetBindingForEndpoint(ServiceClient.EndpointConfiguration.BasicHttpBinding_IService);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress()
        {
            return ServiceClient.GetEndpointAddress(ServiceClient.EndpointConfiguration.BasicHttpBinding_IService);
        }
        
        public enum EndpointConfiguration
        {
            
            BasicHttpBinding_IService,
        }
    }
}

#pragma warning restore 1591
