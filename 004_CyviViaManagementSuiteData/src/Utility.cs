/*
 * Collects small extension helpers for the data layer: certificate store lookups, lazy chunking of
 * sequences, packing two 16-bit halves into 32-bit values, stopping, restarting and reconfiguring
 * Windows services, culture-aware date formatting, and writing bitmaps out as icon files. The only
 * state the helpers keep is the cached date format in DateTimeCultureExtension.
 */
using System.IO;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using CyviVia.ManagementSuite.Diagnostics;
using System.Threading;
using System.Globalization;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;

namespace CyviVia.ManagementSuite.Data
{
    public static class X509CertificateExtensions
    {
        /// <summary>
        /// Compares the issuer and subject names only; no signature is checked, so any certificate
        /// whose two names match counts as self-signed.
        /// </summary>
        public static bool IsSelfSigned( this X509Certificate cert )
        {
            return cert.Issuer == cert.Subject;
        }

        public static bool IsInStore(this X509Certificate cert, StoreName name, StoreLocation location)
        {

            X509Store store = new X509Store(name, location);
            X509Certificate2 cert2 = new X509Certificate2(cert);
            store.Open(OpenFlags.ReadOnly);

            // Matches by thumbprint with validOnly false, so expired or untrusted copies in the
            // store still count as present.
            X509Certificate2Collection col = store.Certificates.Find( X509FindType.FindByThumbprint, cert2.Thumbprint, false);

            store.Close();

            return col.Count > 0;
        }

        public static void AddToStore( this X509Certificate cert, StoreName name, StoreLocation location)
        {
            X509Store store = new X509Store(name, location);
            store.Open(OpenFlags.ReadWrite);

            X509Certificate2 cert2 = new X509Certificate2(cert);
            store.Add(cert2);

            store.Close();
        }

    }

    public static class IEnumerableExtensions
    {
        public static IEnumerable<IEnumerable<T>> Chunk<T>(this IEnumerable<T> source, int chunksize)
        {
            // Because the method is an iterator, this check runs on first enumeration, not at the
            // call.
            if (chunksize <= 0)
            {
                throw new ArgumentException("Chunk size must be greater than zero.", "chunksize");
            }
            // Each chunk is a deferred Skip/Take that re-enumerates the source from the start: 5
            // items with size 2 give [0,1], [2,3], [4].
            int pos = 0;
            while (source.Skip(pos).Any())
            {
                yield return source.Skip(pos).Take(chunksize);
                pos += chunksize;
            }
        }
    }

    public static class IntExtensions
    {
        //  These helper functions treat an integer as a pair of 16-bit WORDs.  
        //  LowWord returns the least significant 16 bits.
        public static int LowWord(this int number)
        {
            // Keeps the low 16 bits: 0x12345678 gives 0x5678, and -1 gives 0xFFFF.
            return number & 0x0000FFFF;
        }

        /// <summary>
        /// The receiver is ignored and overwritten; low is not masked, so bits above 16 in low
        /// overlap high: high 0x1234 and low 0x5678 give 0x12345678.
        /// </summary>
        public static int MakeInt(this int number, int high, int low)
        {
            number = (high << 16) | low;
            return number;
        }

        public static int HiWord(this int number)
        {
            // 0xffff0000 is a uint literal, so the int is widened to long before masking; the
            // result always lies between 0 and 65535, e.g. -1 gives 0xFFFF rather than -1.
            return (int)((number & 0xffff0000) >> 16);
        }

        public static int Clamp(this int value, int inclusiveMinimum, int inclusiveMaximum)
        {
            // If the minimum exceeds the maximum, the maximum wins: 5.Clamp(1, 3) gives 3 and
            // 0.Clamp(4, 2) gives 2.
            return Math.Min(inclusiveMaximum, Math.Max(value, inclusiveMinimum));
        }

    }

    public static class UintExtensions
    {
        //  These helper functions treat an integer as a pair of 16-bit WORDs.  
        //  LowWord returns the least significant 16 bits.
        public static uint LowWord( this uint number)
        {
            return number & 0x0000FFFF;
        }
                
        public static uint MakeUint( this uint number, uint high, uint low)
        {
            // Same packing as MakeInt on unsigned values; any bits of high above 16 shift out of
            // the 32-bit result.
            number = (high << 16) | low;
            return number;
        }

        public static uint HiWord( this uint number)
        {
            return (number&0xffff0000) >> 16;
        }
    }


    public static class ServiceControllerExtensions
    {
        /// <summary>
        /// The member names are used as text: ChangeServiceStartupType compares each name with the
        /// WMI StartMode value and passes it to ChangeStartMode.
        /// </summary>
        public enum ServiceControllerStartupTypes
        {
            Automatic = 0,
            Manual = 1,
            Disabled = 2
        }

        public static bool StopWait(this ServiceController sc)
        {
            try
            {
                RollingLog.Log("Stopping service");
                sc.Stop();
                RollingLog.Log("Waiting for service to enter 'stopped' state");
                // Waits at most one minute; a timeout, or a Stop the service cannot honor, lands
                // in the catch and returns false.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));
                RollingLog.Log("Service status is: '{0}'", sc.Status);
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to stop service. {0}", ex.Message);
            }
            return false;
        }

        public static bool RestartService(this ServiceController sc)
        {

            if (sc == null)
            {
                RollingLog.Log("Unable to start service, controller was null");
                return false;
            }

            RollingLog.Log("Restarting '{0}'", sc.ServiceName );

            // The stop result is ignored, so a start is attempted even after a failed stop; true
            // means Start was issued, not that the service reached Running.
            StopWait(sc);

            try
            {
                Thread.Sleep(100);
                RollingLog.Log("Starting service");
                sc.Start();
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to start service.  {0}", ex.Message);
            }

            return false;
        }


        public static bool ChangeServiceStartupType(this ServiceController sc, ServiceControllerStartupTypes startupType)
        {
            try
            {
                //Note: Other startup configs like BOOT (kernel drivers loaded by startup order) are not reported by .NET
                string serviceName = sc.ServiceName.Replace("\\", "\\\\").Replace("'", "\\'");
                // The name has had its backslashes and single quotes escaped for this WQL string
                // literal, e.g. a service named a'b is queried as a\'b.
                string query = String.Format("SELECT * FROM Win32_Service WHERE Name='{0}'", serviceName);
                System.Management.ManagementObjectSearcher wmiService = new System.Management.ManagementObjectSearcher(query);
                System.Management.ManagementObjectCollection services = wmiService.Get();

                if (services == null || 0 >= services.Count)
                { 
                    return false;
                }

                //This loop should really only run a max of 1 time
                foreach (System.Management.ManagementObject mo in services)
                { 
                    //The StartMode property from Win32 contains values from ServiceControllerStartupTypes
                    if (String.Compare((string)mo["StartMode"], startupType.ToString(), true) != 0)
                    { 
                        // Called only when the current mode differs, compared case-insensitively;
                        // the ChangeStartMode result is not inspected, so true means the calls ran
                        // without throwing, including when nothing needed changing.
                        mo.InvokeMethod("ChangeStartMode", new Object[] { startupType.ToString() });
                    }
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to start service.  {0}", ex.Message);
                return false;
            }

            return true;
        }
    }

    public static class DateTimeCultureExtension
    {
        private static DateTimeFormatInfo _culturedDateFormat;

        private static DateTimeFormatInfo GetCurrentCultureDateFormat()
        {
            // Clears this thread's cached culture data, then starts and joins an empty thread and
            // reads that thread's CurrentCulture date format instead of the calling thread's.
            Thread.CurrentThread.CurrentCulture.ClearCachedData();

            Thread thread = new Thread(() => 
                {
                });
            thread.Start();thread.Join();

            return thread.CurrentCulture.DateTimeFormat;
        }

        public static string ToCultureString(this DateTime unCulturedDate)
        {
            // Fetched once per process and then reused, so culture changes after the first call do
            // not affect the output; the pattern is the short date and short time patterns joined
            // by a space.
            if (_culturedDateFormat == null)
            {
                _culturedDateFormat = GetCurrentCultureDateFormat();
            }

            return unCulturedDate.ToString(_culturedDateFormat.ShortDatePattern + " " + _culturedDateFormat.ShortTimePattern);
        }
    }

    public class BitmapToIconConverter
    {
        #region Converter stuff

        public static bool Convert(string inputBitmapFile, string outputIconFile, int iSize, bool keepAspectRatio = false)
        {
            FileStream i = File.OpenRead(inputBitmapFile);
            FileStream o = new FileStream(outputIconFile, FileMode.OpenOrCreate);
            bool result = Convert(i, o, iSize, keepAspectRatio);
            i.Close();
            o.Close();
            return result;
        }

        public static bool Convert(Stream iStream, Stream oStream, int size, bool keepAspectRatio = false)
        {
            Bitmap bmp = (Bitmap)Image.FromStream(iStream);
            if (bmp != null)
            {
                int iWidth;
                int iHeight;
                // With keepAspectRatio the width is size and the height scales: a 200x100 bitmap
                // at size 32 becomes 32x16, and if integer division gives height 0 the height
                // falls back to size.
                if (keepAspectRatio)
                {
                    iWidth = size;
                    iHeight = bmp.Height * size / bmp.Width;
                    if (iHeight == 0)
                        iHeight = size;
                }
                else
                {
                    iHeight = iWidth = size;
                }

                // Now resize bitmap to standard size
                Bitmap resized = new Bitmap(bmp, new Size(iWidth, iHeight));
                if (resized != null)
                {
                    MemoryStream pngStream = new MemoryStream();
                    resized.Save(pngStream, ImageFormat.Png);

                    BinaryWriter bw = new BinaryWriter(oStream);
                    if (oStream != null && bw != null)
                    {
                        // ICONDIR struct
                        // http://en.wikipedia.org/wiki/ICO_%28file_format%29#Contents
                        bw.Write((Byte)0);
                        // These two bytes form the reserved ICONDIR word, which is zero.
                        bw.Write((Byte)0);
                        bw.Write((short)1);      // 0, 1 = icon resource type
                        bw.Write((short)1);      // count - count of icon resources
                        // ICONDIRENTRY struct
                        bw.Write((Byte)iWidth);  // width
                        // Width and height are stored as single bytes, so 256 is written as 0,
                        // which ICO readers take as 256, and larger sizes wrap.
                        bw.Write((Byte)iHeight); // height
                        bw.Write((Byte)0);      // color count - unused
                        bw.Write((Byte)0);      // reserved - 0?
                        bw.Write((short)0);      // color planes - set to 0 in .ico's
                        bw.Write((short)32);     // 32?, bits per pixel
                        bw.Write((int)pngStream.Length);   // bytes in resource - image length 
                        // 22 is the 6-byte ICONDIR plus one 16-byte ICONDIRENTRY, so the PNG bytes
                        // written next begin right after the header.
                        bw.Write(22);           // image offset - position of pixel data

                        bw.Write(pngStream.ToArray());
                        bw.Flush();
                        return true;

                    }
                }
                return false;
            }
            return false;
        }

        public static bool ConvertXPCompatible(string inputBitmapFile, string outputIconFile)
        {
            try
            {
                using (FileStream icoStream = File.OpenWrite(outputIconFile))
                {
                    FileStream bitmapStream = File.OpenRead(inputBitmapFile);
                    Bitmap bitmap = (Bitmap)Image.FromStream(bitmapStream);
                    // The icon is built from a GDI icon handle created from the bitmap, and any
                    // exception along the way makes the method return false.
                    Icon icon = Icon.FromHandle(bitmap.GetHicon());
                    icon.Save(icoStream);
                    icoStream.Close();

                    bitmap.Dispose();
                    bitmapStream.Close();
                }
                return true;
            }
            catch
            {
                // Failed
                return false;
            }
        }

        #endregion
    }

}
