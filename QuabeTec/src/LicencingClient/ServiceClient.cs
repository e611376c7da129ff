using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;

namespace QuabeTec.LicencingClient
{
    [DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal class ServiceClient : ClientBase<IService>, IService
    {

        public ServiceClient()
        {
        }

        public ServiceClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public ActivationResult PerformActivation(string MachineHash, Guid LicenceKey, int Port)
        {
            return base.Channel.PerformActivation(MachineHash, LicenceKey, Port);
        }

        public Task<ActivationResult> PerformActivationAsync(string MachineHash, Guid LicenceKey, int Port)
        {
            return base.Channel.PerformActivationAsync(MachineHash, LicenceKey, Port);
        }

        public bool UpdateActivation(Guid ActivationID, string MachineHash, int Port)
        {
            return base.Channel.UpdateActivation(ActivationID, MachineHash, Port);
        }

        public Task<bool> UpdateActivationAsync(Guid ActivationID, string MachineHash, int Port)
        {
            return base.Channel.UpdateActivationAsync(ActivationID, MachineHash, Port);
        }

        public string RequestMigration(string OldKey, string NewEmailAddress)
        {
            return base.Channel.RequestMigration(OldKey, NewEmailAddress);
        }

        public Task<string> RequestMigrationAsync(string OldKey, string NewEmailAddress)
        {
            return base.Channel.RequestMigrationAsync(OldKey, NewEmailAddress);
        }

        public LicenceSummary[] GetLicenceSummaries(Guid[] LicenceKeys)
        {
            return base.Channel.GetLicenceSummaries(LicenceKeys);
        }

        public Task<LicenceSummary[]> GetLicenceSummariesAsync(Guid[] LicenceKeys)
        {
            return base.Channel.GetLicenceSummariesAsync(LicenceKeys);
        }

        public LicenceSummary GetLicenceSummary(Guid LicenceKey)
        {
            return base.Channel.GetLicenceSummary(LicenceKey);
        }

        public Task<LicenceSummary> GetLicenceSummaryAsync(Guid LicenceKey)
        {
            return base.Channel.GetLicenceSummaryAsync(LicenceKey);
        }
    }
}
