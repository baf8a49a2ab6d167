/*
 * Provides GZip compression in three forms: byte arrays, streams, and base64 strings. The image
 * helpers turn an image into bytes with ImageTools, then compress and base64-encode them, and
 * reverse this on the way back. The string Compress and Decompress pair uses its own layout, a
 * 4-byte length prefix ahead of the GZip data. Its output therefore cannot be read by
 * DecodeAndDecompress, and the reverse is also true.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;

namespace CyviVia.ManagementSuite.Data
{
    public class DataCompression
    {
        /// <summary>
        /// A null image becomes an empty string, and ImageFromCompressedBase64String maps an empty
        /// string back to null, so null survives a round trip.
        /// </summary>
        public static string ImageToCompressedBase64String(Image img)
        {
            if (img == null)
                return string.Empty;
            else
                return CompressAndEncode(ImageTools.ImageBytes(img));
        }

        public static Image ImageFromCompressedBase64String(string source)
        {
            if (string.IsNullOrEmpty(source))
                return null;
            else
                return ImageTools.ImageFromBytes(DecodeAndDecompress(source));
        }

        /// <summary>
        /// Plain GZip bytes with no length prefix; DecodeAndDecompress is its inverse.
        /// </summary>
        public static string CompressAndEncode(byte[] source)
        {
            byte[] zipped = Compress(source);

            return Convert.ToBase64String(zipped);
        }

        public static byte[] DecodeAndDecompress(string source)
        {
            byte[] zipped = System.Convert.FromBase64String(source);

            return Decompress(zipped);
        }

        // Better, but dest must be a dynamic stream, cannot be simple local variable to a function
        public static void Compress(Stream source, Stream dest)
        {
            // Disposing the GZipStream writes the GZip footer and also closes dest, because
            // leaveOpen is not set.
            using (GZipStream gz = new GZipStream(dest, CompressionMode.Compress))
            {
                Worker(source, gz);
            }
        }

        // Better, but dest must be a dynamic stream, cannot be simple local variable to a function
        public static void Decompress(Stream source, Stream dest)
        {
            // Disposing gz also closes source once all data has been copied to dest.
            using (GZipStream gz = new GZipStream(source, CompressionMode.Decompress))
            {
                Worker(gz, dest);
            }
        }


        // Byte version of this would be more effecient (New versions of dotnet)
        // Does not have perfect fidelity (null vs String.Empty)

        public static byte[] Compress(byte[] source)
        {
            using( MemoryStream dest = new MemoryStream() ) 
            {
                // leaveOpen is true so dest stays open; the inner using must end before ToArray so
                // the final block and footer are flushed.
                using (GZipStream gz = new GZipStream(dest, CompressionMode.Compress, true))
                {
                    gz.Write(source, 0, source.Length);
                }

                return dest.ToArray();
            }
        }

        public static byte[] Decompress(byte[] source)
        {
            using (MemoryStream decompressedStream = new MemoryStream())
            {
                using (MemoryStream originalStream = new MemoryStream(source))
                {
                    using (GZipStream gz = new GZipStream(originalStream, CompressionMode.Decompress))
                    {
                        // CopyTo keeps reading until the compressed data ends, so the output
                        // length need not be known in advance.
                        gz.CopyTo(decompressedStream);
                    }
                }
                return decompressedStream.ToArray();
            }
        }

        // String version 
        // Does not have perfect fidelity (null vs String.Empty)
       
        public static string Compress(string source)
        {
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(source);
            byte[] bytes;
            MemoryStream ms1 = new MemoryStream();


            using (GZipStream gz = new GZipStream(ms1, CompressionMode.Compress, true))
            {
                gz.Write(inputBytes, 0, inputBytes.Length);
            }

            // The stream is rewound so the compressed bytes just written can be read back.
            ms1.Position = 0;
            
            bytes = new byte[ms1.Length];

            ms1.Read(bytes, 0, bytes.Length);

            // Layout example: a 100-byte UTF-8 input that compresses to 60 bytes gives a 64-byte
            // buffer. Bytes 0 to 3 hold 100 in BitConverter's machine byte order, and bytes 4 to
            // 63 hold the GZip data.
            byte[] gZipBuffer = new byte[bytes.Length + 4];
            System.Buffer.BlockCopy(bytes, 0, gZipBuffer, 4, bytes.Length);

            int len = inputBytes.Length;
            System.Buffer.BlockCopy( BitConverter.GetBytes(len), 0, gZipBuffer, 0, 4);
            return Convert.ToBase64String(gZipBuffer);
        }

        public static string Decompress(string source)
        {
            byte[] gZipBuffer = Convert.FromBase64String(source);

            using (MemoryStream ms = new MemoryStream())
            {
                // The prefix gives the exact size of the decompressed output; only the bytes after
                // it go into the stream.
                int dataLength = BitConverter.ToInt32(gZipBuffer, 0);
                ms.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

                byte[] buffer = new byte[dataLength];

                ms.Position = 0;

                using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int offset = 0;
                    int read;
                    // Read may return fewer bytes than asked for, so the loop runs until the
                    // buffer is full or the stream ends.
                    while (offset < buffer.Length && (read = gz.Read(buffer, offset, buffer.Length - offset)) > 0)
                        offset += read;
                }

                return System.Text.Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0.
        /// </summary>
        private static void Worker(Stream input, Stream output)
        {
            byte[] data = new byte[4096];
            int count;

            while ((count = input.Read(data, 0, data.Length)) != 0)
            {
                output.Write(data, 0, count);
            }
        }
    }
}
