// Stand-in for Microsoft.Runtime.Hosting.StrongNameHelpers (the .NET Framework's wrapper over the
// native strong-name API of mscoree). Under Mono the signature is checked with Mono.Security's
// StrongName over the assembly file; an assembly without a public key is not strong-named.
using System;
using System.IO;
using System.Reflection;

namespace Microsoft.Runtime.Hosting
{
    public static class StrongNameHelpers
    {
        /// <summary>True when the file's strong-name signature matches its public key.</summary>
        public static bool StrongNameSignatureVerificationEx(string assemblyPath, bool forceVerification, out bool wasVerified)
        {
            wasVerified = false;
            byte[] publicKey;
            try
            {
                publicKey = AssemblyName.GetAssemblyName(assemblyPath).GetPublicKey();
            }
            catch (Exception)
            {
                return false;
            }
            if (publicKey == null || publicKey.Length == 0)
                return false;
            Type sn = Type.GetType("Mono.Security.StrongName, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (sn == null)
                return false;
            object strongName = Activator.CreateInstance(sn, new object[] { publicKey });
            MethodInfo verify = sn.GetMethod("Verify", new[] { typeof(Stream) });
            using (FileStream fs = File.OpenRead(assemblyPath))
                wasVerified = (bool)verify.Invoke(strongName, new object[] { fs });
            return wasVerified;
        }
    }
}
