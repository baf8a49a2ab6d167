/*
 * Abstract base for agent behaviors that write a configuration as XML to a file. Subclasses supply
 * IsInUse and WriteConfigurationXML. SaveToFile creates the target directory, lets the subclass
 * write into memory, and only then writes the bytes to disk. Static helpers convert between byte
 * arrays and hex text.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;


namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
   public abstract class SecurityConfiguration : AgentBehavior
   {
      /// <summary>
      /// Automatic is an alias of Auto and has the same value.
      /// </summary>
      public enum ProtectionMode { Off, Learn, Log, Block, Auto, Automatic = Auto }

      public override void LoadBehaviorDefaults()
      {
         this.values.Clear();
      }

      public abstract bool IsInUse(ref List<string> configNames);
      public abstract bool WriteConfigurationXML(MemoryStream memStream, bool enableConfiguration);

      protected bool SaveToFile(string path, string memory, bool enableConfiguration)
      {
         try
         {
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
               Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            using (MemoryStream ms = new MemoryStream())
            {
               // The file is created only after the XML has been written, so a failed write leaves
               // any existing file at path untouched.
               if (!WriteConfigurationXML(ms, enableConfiguration))
               {
                  RollingLog.Log("SecurityConfiguration.SaveToFile: configuration could not be written for " + path);
                  return false;
               }
               using (Stream stream = File.Create(path))
               {
                  // GetBuffer returns the whole internal buffer, which can be longer than the
                  // data, so only ms.Length bytes are written.
                  byte[] buffer = ms.GetBuffer();
                  stream.Write(buffer, 0, (int)ms.Length);
               }
            }      
         }
         catch (Exception e)
         {
            RollingLog.Log("SecurityConfiguration.SaveToFile: " + e.ToString());
            return false;
         }
         return true;
      }

      /// <summary>
      /// Writes two lowercase hex digits per byte. For example, {0x0A, 0xFF} gives "0aff". Null
      /// returns null, and an empty array returns an empty string.
      /// </summary>
      public static string BinToHex(byte[] arrBytes)
      {
         if (arrBytes == null)
         {
            return null;
         }

         System.Text.StringBuilder str = new System.Text.StringBuilder();
         foreach (byte b in arrBytes)
         {
            str.Append(b.ToString("x2").ToLower());
         }
         return str.ToString();
      }

      public static byte[] HexToBin(string strHex)
      {
         if (strHex == null)
         {
            return null;
         }

         byte[] arrBytes = new byte[strHex.Length / 2];

         // Reads digits eight at a time as a big-endian 32-bit value and splits each into four
         // bytes, most significant first. For example, "0a0b0c0d" gives 0x0A, 0x0B, 0x0C, 0x0D.
         // Non-hex digits throw a FormatException.
         if (strHex.Length % 8 == 0)
         {
            for (int i = 0; i < strHex.Length; i += 8)
            {
               string str = strHex.Substring(i, 8);
               uint dw = Convert.ToUInt32(str, 16);

               for (int j = 0; j < 4; ++j)
               {
                  arrBytes[i / 2 + j] = (byte)(dw >> 24 & 0xFF);
                  dw <<= 8;
               }
            }
         }
         return arrBytes;
      }
   }
}
