/*
 * Names the right strings that can be attached to trusted items as plain string constants, so
 * callers compare and build rights text from one set of spellings.
 */
namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
	public class RightString
	{
        /// <summary>
        /// TrustedFolder.ToString treats a rights list holding only this value specially, writing
        /// the path alone with no rights part.
        /// </summary>
        public const string BypassAll = "BypassAll";
        public const string BypassBufferwall = "BypassBufferwall";
        public const string UserAllowed = "UserAllowed";
        public const string TrustedPrograms = "TrustedPrograms";
        public const string BypassRegwall = "BypassRegwall";
        public const string AddToStartup = "AddToStartup";
        public const string AllowExecution = "AllowExecution";
        public const string AllowNetSmtp = "AllowNetSmtp";
        public const string ProtectProcess = "ProtectProcess";
        public const string Inheritable = "Inheritable";
        public const string AuthorizedInstaller = "AuthorizedInstaller";
        public const string TrustedNetConnect = "TrustedNetConnect";
        public const string NetConnect = "NetConnect";
        public const string TrustedNetListen = "TrustedNetListen";
        public const string NetListen = "NetListen";
	}
}
