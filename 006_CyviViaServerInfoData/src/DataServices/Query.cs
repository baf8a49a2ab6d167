// A namespace that AlertLogData.cs and HardwareLogData.cs import and take nothing from; declared
// beside its users.
namespace CyviVia.DataServices.Query { }
