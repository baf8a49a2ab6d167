namespace CyviVia.ManagementSuite.PatchBiz.CloudReputationService
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class CloudReputationClient : System.ServiceModel.ClientBase<CyviVia.ManagementSuite.PatchBiz.CloudReputationService.ICloudReputation>, CyviVia.ManagementSuite.PatchBiz.CloudReputationService.ICloudReputation
    {
        public CloudReputationClient()
        {
        }
        
        public CloudReputationClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }
        
        public CloudReputationClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }
        
        public CloudReputationClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }
        
        public CloudReputationClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }

        public CyviVia.ManagementSuite.PatchBiz.CloudReputationService.FileTrust[] QueryFileReputations(out System.DateTime currentUtcTime, int clientVersion, string uidkey, CyviVia.ManagementSuite.PatchBiz.CloudReputationService.FileIdentifier[] identifiers)
        {
            return base.Channel.QueryFileReputations(out currentUtcTime, clientVersion, uidkey, identifiers);
        }

        public CyviVia.ManagementSuite.PatchBiz.CloudReputationService.FileTrust QueryFileReputation(out System.DateTime currentUtcTime, int clientVersion, string uidkey, CyviVia.ManagementSuite.PatchBiz.CloudReputationService.FileIdentifier identifier)
        {
            return base.Channel.QueryFileReputation(out currentUtcTime, clientVersion, uidkey, identifier);
        }

        public CyviVia.ManagementSuite.PatchBiz.CloudReputationService.HashTrust[] QueryChanges(int clientVersion, string uidkey, System.DateTime sinceWhen, ref long enumToken, ref long total)
        {
            return base.Channel.QueryChanges(clientVersion, uidkey, sinceWhen, ref enumToken, ref total);
        }
    }
}
