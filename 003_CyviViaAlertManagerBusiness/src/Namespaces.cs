// Namespaces that LogMonitor.cs and LogMonitorRule.cs import and take nothing from. They are
// declared here, beside their only users, so that no other part sees them (a namespace
// CyviVia.Database seen from 006 would hide the type Database that its Data.cs names).
namespace AlertBiz { }
namespace Alert.Common { }
namespace CyviVia.AlertManager.Constants { }
namespace CyviVia.Database { }
