namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// The entry point of a plug-in action assembly (type CyviVia.Provisioning.Business.Plugin.PLuggableIndex):
	/// makes its action logic and views and installs it.
	/// </summary>
	public interface IPLuggableIndex
	{
		IPLuggableAction CreatePluggableAction(IParameters action);
		CyviVia.ManagementSuite.Diagnostics.IPLuggableActionView_WinUI CreateActionView_WinUI(IParameters action);
		CyviVia.Provisioning.Data.IPLuggableActionView_WebUI CreateActionView_WebUI(PAction action);
		bool Install(string langID);
	}
}
