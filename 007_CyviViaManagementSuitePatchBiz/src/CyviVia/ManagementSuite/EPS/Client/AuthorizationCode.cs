using System;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;

namespace CyviVia.ManagementSuite.EPS.Client
{
    /// <summary>
    /// The request side generates a code and checks the reply. The reply side derives an
    /// authorization code and an operation code from that request code. Both sides must be built
    /// with the same salt.
    /// </summary>
    public abstract class AuthorizationCode
    {
        private const int MIN_CODE_V1_LENGTH = 7;      // length can vary from 7 to 8 chars
        private const int MIN_CODE_V2_LENGTH = 9;      // length can vary from 9 to 10 chars (1st char may be extended to letters g-z)

        protected string salt;

        public AuthorizationCode(string Salt)
        {
            salt = Salt;
        }

        /// <summary>
        /// Known good algorithm for SHA1 encoding
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static byte[] StringSha1(string s)
        {
            byte[] byteArray = Encoding.UTF8.GetBytes(s);

            // SHA1 generates a 20 byte hash code
            using (SHA1Managed sha = new SHA1Managed())
            {
                byte[] hashCode = sha.ComputeHash(byteArray, 0, byteArray.Length);
                return hashCode;
            }
        }

        /// <summary>
        /// Take a SHA1, then truncate it to 4 bytes to build an integer code from the input string
        /// Arcane techniques are used to increase the amount of entropy in the resulting value: overlap 4 byte samples 
        /// and xor with salt.  This by no means guarantees different output codes, but it does introduce increasing 
        /// likelyhood of producing different codes from similar input codes.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        protected uint EncodeStringWithSalt(string s)
        {
            // The hashed input is "<salt>/<code>". For example, salt "k" and code "g03123456" give
            // "k/g03123456".
            string sSalt = String.Format("{0}/{1}", salt, s);
            byte[] hashCode = StringSha1(sSalt);

            // Generate two uints 
            uint sample1 = BitConverter.ToUInt32(hashCode, 1);
            uint sample2 = BitConverter.ToUInt32(hashCode, 3);

            // xor together to create more entropy in resulting uint
            uint authCode = sample1 ^ sample2;

            return authCode;
        }

        /// <summary>
        /// Only a lowercase first character from g to z marks version 2. Anything else, including a
        /// string of length 1 or less, is version 1.
        /// </summary>
        protected static bool IsCodeV2(string RequestCode)
        {
            // check to see if extended char is present (go beyond letter 'F')
            if (RequestCode.Length > 1)
            {
                char ch = RequestCode[0];
                if (ch >= 'g' && ch <= 'z')
                {
                    return true;
                }
            }

            return false;
        }

        public static int GetMinimalExpectedLength(string RequestCode)
        {
            if (!IsCodeV2(RequestCode))
            {
                return MIN_CODE_V1_LENGTH;
            }

            return MIN_CODE_V2_LENGTH;
        }
    }

    public class AuthorizationCodeRequest : AuthorizationCode
    {
        private readonly char code1;        // ascii, g-y
        private readonly uint code2;        // hexadecimal number

        public AuthorizationCodeRequest(string SharedSecret, uint OperationCode) : base (SharedSecret)
        {
            // SecureNext(6, 25) returns 6 to 24, so code1 is 'g' to 'y' and always marks version
            // 2.
            code1 = (char)('a' + SecureNext(6, 25));      // 'a' is the minimum that is valid

            // The low 24 bits are random from 0x100000 up to 0xFFFFFE, and OperationCode fills the
            // top byte. Bits of OperationCode above the lowest 8 are shifted out.
            code2 = (uint)(SecureNext(0x00100000, 0x00ffffff) | (OperationCode << 24));
        }

        private static int SecureNext(int minValue, int maxValue)
        {
            byte[] bytes = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }

            // maxValue is exclusive, because the remainder is always below the range.
            uint range = (uint)(maxValue - minValue);
            return (int)(minValue + (BitConverter.ToUInt32(bytes, 0) % range));
        }

        private static uint GenerateObfuscationKey(string SharedSecret)
        {
            // Generate an obfuscation key from the shared secret.  No need to keep this secret, but it is deterministic and unique
            // to the shared secret within all practical purposes.
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(SharedSecret);
                using (SHA1Managed sha = new SHA1Managed())
                {
                    byte[] hashCode = sha.ComputeHash(bytes, 0, bytes.Length);
                    return BitConverter.ToUInt32(hashCode, 2);
                }
            }
            catch
            {
                return (0);
            }
        }

        public string GetRequestCode
        {
            get
            {
                // "x8" pads to eight hex digits, so the code is always nine characters. For
                // example, 'h' and 0x03123456 give "h03123456".
                return (code1.ToString() + code2.ToString("x8"));
            }
        }

        public bool ValidateAuthorizationCode(string authorizationCode)
        {
            string encodeThis = GetRequestCode;
            // Both sides format with lowercase hex and no padding, and the strings must match
            // exactly.
            string encoded = String.Format("{0:x}", EncodeStringWithSalt(encodeThis));

            return (String.Compare(encoded, authorizationCode) == 0);
        }
    }

    public class AuthorizationCodeReply : AuthorizationCode
    {
        public AuthorizationCodeReply(string SharedSecret) : base (SharedSecret)
        {
        }

        public string GenerateAuthorizationCode(string RequestCode, out uint OperationCode)
        {
            string strAuthCode = string.Empty;
            OperationCode = 0;

            // The minimum length depends on the version: 7 characters for version 1 and 9 for
            // version 2.
            if (RequestCode.Length >= GetMinimalExpectedLength(RequestCode))
            {
                if (IsCodeV2(RequestCode))
                {
                    // first character is extended for version 2 codes
                    string Obscured2 = RequestCode.Substring(1);

                    uint PlainValue2;

                    // The characters after the first are parsed as hex to get the operation code
                    // from the top byte. The hash covers the full request code, the leading letter
                    // included, as ValidateAuthorizationCode does.
                    if (uint.TryParse(Obscured2, NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture, out PlainValue2))
                    {
                        OperationCode = (PlainValue2 & 0xff000000) >> 24;
                        strAuthCode = String.Format("{0:x}", EncodeStringWithSalt(RequestCode));
                    }
                }
                else
                {
                    uint PlainValue1;
                    if (uint.TryParse(RequestCode, NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture, out PlainValue1))
                    {
                        OperationCode = (PlainValue1 & 0xff000000) >> 24;
                        strAuthCode = String.Format("{0:x}", (PlainValue1 ^ _oldObfuscationKey));
                    }
                }
            }

            // Returns an empty string when the code is too short or not hex, and OperationCode
            // then stays 0.
            return (strAuthCode);
        }

        protected readonly static uint _oldObfuscationKey = 0x00000000;
    }
}
