/*
 * Turns a device id into a fixed file name: the SHA-256 of its UTF-8 bytes written as 64 uppercase
 * hex characters.
 */
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public class Hash
    {
        public static string HashDeviceId(string deviceId)
        {
            SHA256 sha = SHA256.Create();
            byte[] hashedBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(deviceId));
            StringBuilder builder = new StringBuilder();
            foreach (byte b in hashedBytes)
            {
                // X2 pads each byte to two digits, so 0x0A becomes "0A" and the length stays
                // fixed.
                builder.AppendFormat("{0:X2}", b);
            }

            return builder.ToString();
        }
    }
}
