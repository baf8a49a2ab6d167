using System.Web;
using System.Web.SessionState;

namespace CyviVia.ManagementSuite.Data.CoreSettings 
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void GetSingleSignOnSettingCompletedEventHandler(object sender, GetSingleSignOnSettingCompletedEventArgs e);
    
}
