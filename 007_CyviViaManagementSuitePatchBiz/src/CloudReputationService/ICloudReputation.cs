using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace CyviVia.ManagementSuite.PatchBiz.CloudReputationService
{
 
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName="CloudReputationService.ICloudReputation")]
    public interface ICloudReputation
    {
        
        [OperationContractAttribute(Action="http://tempuri.org/ICloudReputation/QueryFileReputations", ReplyAction="http://tempuri.org/ICloudReputation/QueryFileReputationsResponse")]
        FileTrust[] QueryFileReputations(out System.DateTime currentUtcTime, int clientVersion, string uidkey, FileIdentifier[] identifiers);

        [OperationContractAttribute(Action="http://tempuri.org/ICloudReputation/QueryFileReputation", ReplyAction="http://tempuri.org/ICloudReputation/QueryFileReputationResponse")]
        FileTrust QueryFileReputation(out System.DateTime currentUtcTime, int clientVersion, string uidkey, FileIdentifier identifier);

        [OperationContractAttribute(Action="http://tempuri.org/ICloudReputation/QueryChanges", ReplyAction="http://tempuri.org/ICloudReputation/QueryChangesResponse")]
        HashTrust[] QueryChanges(int clientVersion, string uidkey, System.DateTime sinceWhen, ref long enumToken, ref long total);
    }
}
