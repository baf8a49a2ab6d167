/*
 * Signs byte arrays with every *.key file in a keys folder under Program Files by calling a native
 * signing library in the install directory named by the registry. CoreSigner loads that library
 * per instance, binds its SignData and SignDataSha256 exports to delegates, and frees the library
 * on Dispose or finalization. Failures are logged rather than thrown. SignatureSingleton creates
 * one CoreSigner on first access and reuses it. For each key file it reads a password and a hash
 * from the file's LDMS section and collects one base64 signature per successful native call.
 */
using System;
using CyviVia.ManagementSuite.Database;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;

namespace CyviVia.ManagementSuite.Data.Security
{
    public sealed class CoreSigner : IDisposable
    {
        /// <summary>
        /// Cached install path. An empty value means it has not been read yet or the read gave
        /// nothing, so the registry is queried again on the next access.
        /// </summary>
        static string _ldmainPath = string.Empty;
        static string LDMainPath
        {
            get
            {
                if (string.IsNullOrEmpty(_ldmainPath))
                {
                    try
                    {
                        RegistryKey setupKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\Setup");
                        if (null != setupKey)
                        {
                            _ldmainPath = setupKey.GetValue("LdmainPath") as string;
                        }
                    }
                    catch (Exception e)
                    {
                        RollingLog.Log(@"An exception occured getting LDMain path (" + e.ToString() + ")");
                    }
                }
                return _ldmainPath;
            }
        }

        /// <summary>
        /// Cdecl matches the native exports. The signature comes back as a SAFEARRAY that the
        /// marshaller turns into a byte[].
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SignDataSha256_Internal([MarshalAs(UnmanagedType.LPArray)] byte[] data,      // data to sign
                                    int length,                                                     // length of the data
                                    [MarshalAs(UnmanagedType.LPStr)]string keyfilePath,             // full path to key file to use to sign
                                    [MarshalAs(UnmanagedType.LPStr)]string password,                // password to authenticate with key file
                                    [MarshalAs(UnmanagedType.SafeArray)] out byte[] arSignature);   // returned signature

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SignData_Internal([MarshalAs(UnmanagedType.LPArray)] byte[] data,      // data to sign
                                    int length,                                             // length of the data
                                    [MarshalAs(UnmanagedType.LPStr)]string keyfilePath,     // full path to key file to use to sign
                                    [MarshalAs(UnmanagedType.LPStr)]string password,        // password to authenticate with key file
                                    [MarshalAs(UnmanagedType.SafeArray)] out byte[] arSignature);   // returned signature

        private SignData_Internal _signData;
        private SignDataSha256_Internal _signDataSha256;

        IntPtr pDll = IntPtr.Zero;
        /// <summary>
        /// SetDllDirectory comes first so that DLLs the signer depends on resolve from the same
        /// folder. A failed load leaves pDll zero, and both LoadMethod calls then return null.
        /// </summary>
        public CoreSigner()
        {
            NativeMethods.SetDllDirectory(LDMainPath);
            pDll = NativeMethods.LoadLibrary(System.IO.Path.Combine(LDMainPath, "coresigner_x64.dll"));
            if (IntPtr.Zero == pDll)
            {
                RollingLog.Log(string.Format("CoreSigner: Failed to load the core signer library, error was: [{0}]", System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
            }

            _signData = LoadMethod<SignData_Internal>("SignData");
            if (_signData == null)
            {
                RollingLog.Log("CoreSigner: Failed to load core signer method: SignData");
            }

            _signDataSha256 = LoadMethod<SignDataSha256_Internal>("SignDataSha256");
            if (_signDataSha256 == null)
            {
                RollingLog.Log("CoreSigner: Failed to load core signer method: SignDataSha256");
            }
        }

        /// <summary>
        /// Returns null for an empty name, an unloaded library or a missing export. Otherwise it
        /// wraps the export address in a delegate of type T, so T must be a delegate matching the
        /// export's signature.
        /// </summary>
        private T LoadMethod<T>(String methodName) where T : class
        {
            if (String.IsNullOrEmpty(methodName))
            {
                RollingLog.Log("CoreSigner.LoadMethod: Invalid method name");
                return (null);
            }
            if (IntPtr.Zero == pDll)
            {
                RollingLog.Log("CoreSigner.LoadMethod: Failed to load method: [" + methodName + "], invalid handle to the core signer library");
                return (null);
            }
            IntPtr pAddressOfMethodToCall = NativeMethods.GetProcAddress(pDll, methodName);
            if (IntPtr.Zero == pAddressOfMethodToCall)
            {
                RollingLog.Log("CoreSigner.LoadMethod: Failed to load method: [" + methodName + "], GetProcAddress failed, check that the method exists in the core signer library");
                return (null);
            }
            Delegate d = Marshal.GetDelegateForFunctionPointer(pAddressOfMethodToCall, typeof(T));
            return (d as T);
        }

        /// <summary>
        /// When the export was not bound, logs and sets arSignature to null without entering native
        /// code; otherwise it returns the native result code.
        /// </summary>
        public int SignData(byte[] data, int length, string keyfilePath, string password, out byte[] arSignature)
        {
            if (null == _signData)
            {
                RollingLog.Log("CoreSigner.SignData: Unable to sign data, the signature delegate has not been initialized");
                arSignature = null;
                return 0;
            }
            return _signData(data, length, keyfilePath, password, out arSignature);
        }

        public int SignDataSha256(byte[] data, int length, string keyfilePath, string password, out byte[] arSignature)
        {
            if(null == _signDataSha256)
            {
                RollingLog.Log("CoreSigner.SignDataSha256: Unable to sign data, the signature delegate has not been initialized");
                arSignature = null;
                return 0;
            }
            return _signDataSha256(data, length, keyfilePath, password, out arSignature);
        }

        #region IDisposable Support

        /// <summary>
        /// Finalizer path; Dispose(bool) frees only the native library, so the disposing flag
        /// changes nothing.
        /// </summary>
        ~CoreSigner()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Guards against calling FreeLibrary twice when both Dispose and the finalizer run.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (IntPtr.Zero != pDll)
                {
                    NativeMethods.FreeLibrary(pDll);
                    pDll = IntPtr.Zero;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }

    [Serializable]
    public class SignatureDataObject
    {
        public string KeyHash { get; set; }
        public string SignatureData { get; set; }
    }

    public sealed class SignatureSingleton
    {
        /// <summary>
        /// The true argument makes Lazy thread-safe, so only one SignatureSingleton, and only one
        /// CoreSigner, is created even when first accessed from several threads at once.
        /// </summary>
        static readonly Lazy<SignatureSingleton> _instance = new Lazy<SignatureSingleton>(() => new SignatureSingleton(), true);

        public static SignatureSingleton Instance
        {
            get { return _instance.Value; }
        }

        CoreSigner _signer;
        SignatureSingleton()
        {
            _signer = new CoreSigner();
        }

        /// <summary>
        /// sigData is never null on return, and the count returned equals its length. Work runs
        /// only when DBCache.db.IsCore is true. Any exception, such as a missing keys folder, gives
        /// 0 and an empty list. Example: three key files where one native call returns a nonzero
        /// code yields 2.
        /// </summary>
        int DoSignData(byte[] data, bool bSha256, out List<SignatureDataObject> sigData)
        {
            try
            {
                RollingLog.Log("Signature.DoSignData: Received a request to sign data");

                sigData = new List<SignatureDataObject>();

                if (!DBCache.db.IsCore)
                {
                    RollingLog.Log("\tSignature.DoSignData: Failed IsCore check, data signing is only available for processes running on the LDMS core server");
                    return 0;
                }

                string keysPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); 
                keysPath += @"\CyviVia\Shared Files\keys\";

                // GetFiles returns full paths, and those are what the profile reads and the signer
                // receive.
                string[] keyFiles = Directory.GetFiles(keysPath, "*.key");
                foreach (string keyFile in keyFiles)
                {
                    RollingLog.Log(string.Format("\tSignature.DoSignData: Generating signature for key {0} ({1} total keys)", keyFile, keyFiles.Length));
                    string keyFilePath = keysPath + keyFile;

                    // key, password
                    var nSize = 256;
                    StringBuilder key = new StringBuilder(nSize);
                    NativeMethods.GetPrivateProfileString("LDMS", "Key", "", key, nSize, keyFile);
                    String password = key.ToString();
                    // hash                    
                    key = new StringBuilder(nSize);
                    NativeMethods.GetPrivateProfileString("LDMS", "Hash", "", key, nSize, keyFile);
                    var hash = key.ToString();

                    int errCode;
                    byte[] arSig = null;
                    if(bSha256)
                    {
                        errCode = _signer.SignDataSha256(data, data.Length, keyFile, password, out arSig);
                    }
                    else
                    {
                        errCode = _signer.SignData(data, data.Length, keyFile, password, out arSig);
                    }

                    // A zero code counts as success; nonzero codes are skipped without logging, so
                    // a failing key simply gives no signature.
                    if (0 == errCode)
                    {
                        sigData.Add(new SignatureDataObject() { KeyHash = hash, SignatureData = Convert.ToBase64String(arSig) });
                    }
                }

                RollingLog.Log(string.Format("\tSignature.DoSignData: Generated {0} signature(s).", sigData.Count));

                return sigData.Count;
            }
            catch (Exception e)
            {
                RollingLog.Log("Signature.DoSignData: Got an exception trying to generate signatures, exception was: [" + e.Message + "]");
                sigData = new List<SignatureDataObject>();
                return 0;
            }

        }

        public int SignData(byte[] data, out List<SignatureDataObject> sigData)
        {
            return DoSignData(data, false, out sigData);
        }

        public int SignDataSha256(byte[] data, out List<SignatureDataObject> sigData)
        {
            return DoSignData(data, true, out sigData);
        }
    }
}
