namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>Raised when downloaded definition content does not have the SHA-256 its index gives.</summary>
    public static class HashesDidntMatchAlert
    {
        public const string AlertName = "internal.ldms.SPM.DefinitionHashMismatch";

        public static void AddInstance(string content, string expectedHash, string foundHash)
        {
            Alert alert = new Alert(AlertName);
            alert.SetAlertLevel(3);
            alert.AddPair("content", content);
            alert.AddPair("expected", expectedHash);
            alert.AddPair("found", foundHash);
            alert.RaiseAlert();
        }
    }

    /// <summary>Raised when a downloaded definition index carries no valid signature.</summary>
    public static class SignaturesDidntMatchAlert
    {
        public const string AlertName = "internal.ldms.SPM.DefinitionSignatureInvalid";

        public static void AddInstance(string path)
        {
            Alert alert = new Alert(AlertName);
            alert.SetAlertLevel(3);
            alert.AddPair("path", path);
            alert.RaiseAlert();
        }
    }
}
