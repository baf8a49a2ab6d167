namespace CyviVia.ManagementSuite.Database
{
	public static class LDWC_IPAddress
	{
		/// <summary>An address as the inventory pads it (010.001.002.003) in its usual form (10.1.2.3).</summary>
		public static string Unpad(string paddedAddress)
		{
			return IpAddressString.Unpad(paddedAddress) ?? string.Empty;
		}
	}
}
