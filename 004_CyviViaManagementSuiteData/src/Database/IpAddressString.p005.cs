namespace CyviVia.ManagementSuite.Database
{
    public partial class IpAddressString
    {
        /// <summary>An address as inventory pads it (010.001.002.003) without the leading zeros (10.1.2.3).</summary>
        public static string Unpad(string padded)
        {
            if (string.IsNullOrEmpty(padded))
                return padded;
            string[] parts = padded.Trim().Split('.');
            if (parts.Length != 4)
                return padded;
            for (int i = 0; i < 4; i++)
            {
                int n;
                if (!int.TryParse(parts[i], out n))
                    return padded;
                parts[i] = n.ToString();
            }
            return string.Join(".", parts);
        }
    }
}
