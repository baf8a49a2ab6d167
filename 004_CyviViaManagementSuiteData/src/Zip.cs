/*
 * Wraps a native compression library through P/Invoke and adds a helper that reads a whole file
 * into memory. The byte methods hand the native side a managed buffer and its length. The native
 * side returns a pointer to its own output and writes the output length back through the ref size.
 * That output is copied into a managed array, and the native buffer is then released with
 * FreeResult.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data {
	public class Zip {
		#region Public Methods
		[DllImport("ldzip.dll", CharSet=CharSet.Ansi)]
		private static extern IntPtr DecompressData(byte[] data, ref int size);
		[DllImport("ldzip.dll", CharSet = CharSet.Ansi)]
		private static extern IntPtr CompressData(byte[] data, ref int size);
		[DllImport("ldzip.dll", CharSet = CharSet.Ansi)]
		private static extern uint LDCompressFile(string data, string filename);
		[DllImport("ldzip.dll", CharSet = CharSet.Ansi)]
		private static extern void FreeResult(IntPtr result);

		//Method to compress from file
		public static bool CompressFile(string input, string output) {
			// A non-zero native status is treated as success.
			return (LDCompressFile(input,output) != 0) ? true : false;
		}

		//Method to compress the data
		public static byte[] CompressBytes(byte[] input) {
            GC.Collect();
			// size goes in as the input length and comes back as the compressed length, which sets
			// the size of the managed copy.
			int size = input.Length;
			IntPtr ptr = CompressData(input, ref size);
			byte[] retData = new byte[size];
			System.Runtime.InteropServices.Marshal.Copy(ptr, retData, 0, size);
			// The native buffer is released only after the copy; ptr must not be used after this
			// call.
			FreeResult(ptr);
			return retData;
		}

        public static byte[] GetFileContents(string fullPath) {
            byte[] data;
            int numbytes = 0;
            using (System.IO.FileStream fs = System.IO.File.OpenRead(fullPath)) {
                using (System.IO.BinaryReader br = new System.IO.BinaryReader(fs)) {
                    // The length is cast to int and the whole file is read into a single array.
                    numbytes = (int)fs.Length;
                    data = br.ReadBytes(numbytes);
                }
            }

            // An empty file is logged and returns null rather than an empty array, so callers must
            // check for null.
            if (numbytes <= 0) {
                RollingLog.Log("GetFileContents error: File size was 0 for {0}", fullPath);
                return null;
            }
            RollingLog.Log("Got the file contents. length: {0}", data.Length);
            return data;
        }

        //Method to decompress the data
		public static byte[] DecompressBytes(byte[] input) {
			RollingLog.Log("Decompressing the bytes array.");
			int size = input.Length;
			RollingLog.Log("Before decompressing the data: length = {0}", size);
			// Same in/out size contract as CompressBytes, here returning the decompressed length.
			IntPtr ptr = DecompressData(input, ref size);
			RollingLog.Log("After decompressing the data: length = {0}", size);

			RollingLog.Log("Copying the data to a managed array...");
			byte[] retData = new byte[size];
			System.Runtime.InteropServices.Marshal.Copy(ptr, retData, 0, size);
			FreeResult(ptr);
			RollingLog.Log("New data length: {0}", retData.Length);
			return retData;
		}

		#endregion
	}
}
