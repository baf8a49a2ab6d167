using System.Collections.Specialized;
using CyviVia.DataServices;

namespace CyviVia.AlertManager.Data
{
	/// <summary>Signals the alert service (alert rulesets, handlers, e-mail settings, alert log).</summary>
	public class AlertSignalProcess : SignalProcess
	{
		public AlertSignalProcess(HybridDictionary dictionary) : base(dictionary, "alertrules", "alert")
		{
		}
	}
}
