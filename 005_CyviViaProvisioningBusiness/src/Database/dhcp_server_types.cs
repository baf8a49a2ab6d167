namespace CyviVia.ManagementSuite.Database
{
	/// <summary>The kind of DHCP server that answers a PXE boot.</summary>
	public enum dhcp_server_types
	{
		LD_PXEPROXY = 0,
		MS_DHCP = 1,
		ICS_DHCPD = 2
	}
}
