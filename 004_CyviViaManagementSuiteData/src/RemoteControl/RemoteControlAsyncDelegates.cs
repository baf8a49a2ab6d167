using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Xml.Serialization;
using CyviVia.ManagementSuite;
using System.Xml.Serialization.Advanced;

namespace CyviVia.ManagementSuite.Data.RemoteControl 
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void GetCsaRtaForMachineCompletedEventHandler(object sender, GetCsaRtaForMachineCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void StartRemoteControlCompletedEventHandler(object sender, StartRemoteControlCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void StartRing3RemoteControlCompletedEventHandler(object sender, StartRing3RemoteControlCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void GetRemoteControlRightsCompletedEventHandler(object sender, GetRemoteControlRightsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void GetRemoteControlRightsWithGuidCompletedEventHandler(object sender, GetRemoteControlRightsWithGuidCompletedEventArgs e);

}
