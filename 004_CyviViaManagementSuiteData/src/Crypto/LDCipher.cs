using System;
using CYVIVIA.LDCrypto.Facade;

namespace CyviVia.Crypto
{
    /// <summary>A cipher set up for one direction; CryptAllInOne runs it over a whole buffer.</summary>
    public interface ILDCipher : IDisposable
    {
        byte[] CryptAllInOne(byte[] data);
    }

    /// <summary>
    /// The cipher of the core's metadata key, which guards data the core keeps for clients. The
    /// same data always encrypts to the same bytes, as the callers compare stored blobs.
    /// </summary>
    public class LDCipher : ILDCipher
    {
        const int MetaKeyType = 100;
        readonly bool _encrypt;

        LDCipher(bool encrypt)
        {
            _encrypt = encrypt;
        }

        public static ILDCipher GetInitializedLDMetaEncrypt()
        {
            return new LDCipher(true);
        }

        public static ILDCipher GetInitializedLDMetaDecrypt()
        {
            return new LDCipher(false);
        }

        public byte[] CryptAllInOne(byte[] data)
        {
            if (data == null)
                return null;
            byte[] key = KeyXMLBase.GetKey(MetaKeyType);
            return _encrypt ? CryptUtils.Encrypt(data, key, true) : CryptUtils.Decrypt(data, key);
        }

        public void Dispose()
        {
        }
    }
}
