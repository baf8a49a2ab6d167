namespace CyviVia.ManagementSuite.Database
{
	public static class LDWC_IPAddress
	{
		/// <summary>An address as the inventory pads it (010.001.002.003) in its usual form (10.1.2.3).</summary>
		public static string Unpad(string paddedAddress)
		{
			if (string.IsNullOrEmpty(paddedAddress))
				return string.Empty;
			string[] parts = paddedAddress.Split('.');
			for (int i = 0; i < parts.Length; i++)
			{
				parts[i] = parts[i].TrimStart('0');
				if (parts[i].Length == 0)
					parts[i] = "0";
			}
			return string.Join(".", parts);
		}
	}
}
