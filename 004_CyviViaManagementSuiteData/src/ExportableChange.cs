/*
 * Records an audit entry for a change to an Exportable, holding the object before the change
 * (OldExportable) and after it (NewExportable). The static and instance Audit helpers all end in
 * the instance AuditSave. AuditSave serializes this object to XML, picks an item name and detects
 * a rename, then passes everything to Audit.Add together with the user from LastSavedBy. A delete
 * is audited with only an old object and a new item with only a new one; when both are null,
 * ObjectName can name the item. Auditing failures are logged and never reach the caller.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
    public class ExportableChange
    {
        /// <summary>
        /// Read once, when the type is initialized.
        /// </summary>
        static readonly string coreSyncUser = DataStrings.Username_CoreSyncService;
        /// <summary>
        /// The core sync service is reported under its fixed name; any other process reports the
        /// current console user.
        /// </summary>
        internal static string AuditUsername
        {
            get
            {
                if (Exportable.I_Am_CoreSyncService)
                {
                    return coreSyncUser;
                }
                return DBConsoleUser.CurrentUser.UserName;
            }
        }

        public Exportable OldExportable;
        public Exportable NewExportable;

		/// <summary>
		/// used only when we are deleting ALL of a particular section & we don't present UI to access individual items
        /// DELETE_ALL_SELECTED 
		/// </summary>
		public string ObjectName { get; set; }
		/// <summary>
		/// An object's own LastSavedBy is used only when RemoteConsole differs from this machine's
		/// name, meaning it was saved elsewhere. NewExportable takes precedence, and OldExportable
		/// is consulted only when NewExportable is null. A local save, or no objects at all, falls
		/// back to AuditUsername.
		/// </summary>
		internal string LastSavedBy
		{
			get
			{
                // 44500: don't use "tele" because distant core and local got same value from Environment
                if( NewExportable !=null)
                {
                    if( NewExportable.RemoteConsole != Environment.MachineName )
                        return NewExportable.LastSavedBy;
                }
                else if(OldExportable != null )
                {
                    if( OldExportable.RemoteConsole != Environment.MachineName )
                        return OldExportable.LastSavedBy;
                }

                return AuditUsername;
			}
		}

        public static void AuditDelete(string feature, string eventName, Exportable old, string coreOrRemoteName)
        {
            AuditSave(feature, eventName, old, null, coreOrRemoteName);
        }

        public void AuditDelete(string feature, string eventName, string coreOrRemoteName)
        {
            AuditSave(feature, eventName, this.OldExportable, null, coreOrRemoteName);
        }

        public static void AuditNew(string feature, string eventName, Exportable newGuy, string coreOrRemoteName)
        {
            AuditSave(feature, eventName, null, newGuy, coreOrRemoteName);
        }

        public void AuditNew(string feature, string eventName, string coreOrRemoteName)
        {
            AuditSave(feature, eventName, null, this.NewExportable, coreOrRemoteName);
        }

        /// <summary>
        /// Builds a temporary ExportableChange so that static callers go through the same instance
        /// path.
        /// </summary>
        public static void AuditSave(string feature, string eventName, Exportable old, Exportable newGuy, string coreOrRemoteName)
        {
            ExportableChange xc = new ExportableChange();
            xc.NewExportable = newGuy;
            xc.OldExportable = old;
            xc.AuditSave(feature, eventName, coreOrRemoteName);
        }
        
        public void AuditSave(string feature, string eventName, string coreOrRemoteName)
        {
            try
            {
                string xml = this.ToXml();
                // The item name is taken from the new object's name, then the old object's, then
                // ObjectName; if all three are missing, it stays null.
                string itemName = null;
                if (NewExportable != null)
                {
                    itemName = this.NewExportable.Name; 
                }
                else if (OldExportable != null)
                {
                    itemName = this.OldExportable.Name;
                }
                else if (!string.IsNullOrEmpty(this.ObjectName))
                {
                    itemName = this.ObjectName;
                }

                // give the caller a chance to tell us what the names were before (old) and after (new)
                // a name change occured, via the item's name not being the same in old vs new
                string oldName = "";
                // Both stay empty unless old and new objects both exist with different names. For
                // example, renaming "A" to "B" passes "A" and "B", while an unchanged name passes
                // two empty strings.
                string newName = "";
                if (OldExportable != null && NewExportable != null && 
                    OldExportable.Name != NewExportable.Name)
                {
                    oldName = OldExportable.Name;
                    newName = NewExportable.Name;
                }


                // The entry records both the caller's coreOrRemoteName and the database's own core
                // name.
                Audit.Add(LastSavedBy, coreOrRemoteName, feature, eventName, itemName, oldName, newName, xml, DBCache.db.CoreName);
            }
            catch (Exception e)
            {
                CyviVia.ManagementSuite.Database.RollingLog.Log(string.Format("Error: failed to audit save of exportable: {0}", e.Message));
            }
        }

        /// <summary>
        /// Serializes this change, including both objects, as indented XML. The lock on the
        /// serializer returned by GetSerializer stops concurrent callers from using that instance
        /// at the same time.
        /// </summary>
        private string ToXml()
        {
            using (StringWriter sw = new Exportable.UTF8StringWriter())
            {
                XmlTextWriter wr = new XmlTextWriter(sw);
                wr.Formatting = Formatting.Indented;
                XmlSerializer sx = Exportable.GetSerializer(this.GetType());
                lock (sx)
                {
                    sx.Serialize(wr, this);
                }
                // Closing the writer flushes its output before the StringWriter is read.
                wr.Close();

                string xml = sw.ToString();
                // get rid of first line
                int i = xml.IndexOf("<ExportableChange");
                // Anything before the root element, such as the XML declaration, is cut off. When
                // the root element already starts the text, or is not found, the text is returned
                // unchanged.
                if (i > 0)
                {
                    xml = xml.Substring(i);
                }
                return xml;
            }
        }
    }
}
