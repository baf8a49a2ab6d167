using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Security.Cryptography;
using System.Web.SessionState;
using System.Web;
using System.ServiceProcess;
using System.Management;
using CyviVia.ManagementSuite.Diagnostics;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace CyviVia.ManagementSuite.Data.Core_Anonymous
{
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void GetServiceDeskUrlCompletedEventHandler(object sender, GetServiceDeskUrlCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCode("System.Web.Services", "4.8.3752.0")]
    public delegate void IsEnabledCompletedEventHandler(object sender, IsEnabledCompletedEventArgs e);
}
