/*
 * Encrypts strings with RC4 by calling RC4Crypt in a native Win32 DLL through P/Invoke. Crypt
 * serves both directions, because applying RC4 twice with the same key restores the input.
 * EncryptString turns UTF-8 bytes into Base64 text, and DecryptString reverses those steps with
 * the key from GetKey.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data
{
    public class RC4Encryption
    {
        [DllImport("CyviVia.ManagementSuite.WinConsole.Win32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void RC4Crypt(Byte[] data, int dataLen, Byte[] password, int pwdLen, Byte[] newData);

        private static Byte[] StringToByteArray(String s)
        {
            return System.Text.Encoding.UTF8.GetBytes(s);
        }

        public static byte[] Crypt(byte[] password, byte[] data)
        {
            // The output buffer must match the input length, because the native call writes
            // dataLen bytes into it.
            byte[] newData = new byte[data.Length];
            RC4Crypt(data, data.Length, password, password.Length, newData);
            return newData;
        }

        public static byte[] GetKey()
        {
            // A new array is built on every call, so a caller that changes the returned bytes does
            // not affect other calls.
            byte[] key = new byte[16];
            key[0] = 0x00;
            key[1] = 0x00;
            key[2] = 0x00;
            key[3] = 0x00;
            key[4] = 0x00;
            key[5] = 0x00;
            key[6] = 0x00;
            key[7] = 0x00;
            key[8] = 0x00;
            key[9] = 0x00;
            key[10] = 0x00;
            key[11] = 0x00;
            key[12] = 0x00;
            key[13] = 0x00;
            key[14] = 0x00;
            key[15] = 0x00;
            return key;
        }

        public static string EncryptString(string val)
        {
            byte[] data = Crypt(GetKey(), Encoding.UTF8.GetBytes(val));
            string result = Convert.ToBase64String(data);
            return result;
        }

        /// <summary>
        /// Invalid Base64 or any failure in the native call yields an empty string rather than an
        /// exception.
        /// </summary>
        public static string DecryptString(string val)
        {
            try
            {
                byte[] data = Convert.FromBase64String(val);
                byte[] valData = Crypt(GetKey(), data);
                string result = Encoding.UTF8.GetString(valData);
                return result;
            }
            catch
            {
                return "";
            }
        }
    }
}
