/*
 * Keeps the TrustedItem table in line with a computer's reported list of trusted files, folders
 * and extensions. Each item is identified by its Item and Folder text, joined as Hash, and the
 * static Save matches incoming items against stored rows by that key: unchanged rows are left
 * alone, changed ones are updated in place so their row ids survive, new ones are inserted and
 * stored rows no longer reported are deleted. Fill and the table queries turn rows back into
 * objects, and the instance Save does the actual insert or update.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.PatchBiz;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class TrustedItem
    {

        public enum TrustedItemType { TIType_File = 0, TIType_Folder = 1, TIType_Extension = 2 };
        /// <summary>
        /// Looks up display text under a key built from the enum name, e.g. TIType_Folder reads
        /// TrustedItemType.TIType_Folder.
        /// </summary>
        private string GetObjectTypeAsString(TrustedItemType trustedItemType)
        {
            return PatchResources.GetString("TrustedItemType." + trustedItemType.ToString());
        }

        public string Item;
        public TrustedItemType ObjectType;
        /// <summary>
        /// Converted to AddedDate by Save through TimeTToDateTime; values of 0 or less store a NULL
        /// date. Only this field carries the date through XML, since AddedDate is ignored there.
        /// </summary>
        public long AddedDateTicks;
        [XmlIgnore]
        public DateTime AddedDate;
        public string Folder;
        public QuarantinedFile.QFileStatus Status = QuarantinedFile.QFileStatus.Unknown;
        [XmlIgnore]
        public int ID = -1;
        [XmlIgnore]
        public int Computer_Idn = -1;
        [XmlIgnore]
        public string StatusAsString { get { return QuarantinedFile.GetStatusAsString(Status); } }
        [XmlIgnore]
        public string Hash { get { return string.Format("{0}.{1}", Item, Folder); } }

        [XmlIgnore]
        public string ObjectTypeAsString { get { return GetObjectTypeAsString(ObjectType); } }

        public TrustedItem()
        {
            ID = -1;
        }

        /// <summary>
        /// AddedDate is not set here; Save derives it from addedDateTicks.
        /// </summary>
        public TrustedItem(int computer_idn, string item, QuarantinedFile.QFileStatus status,
            TrustedItemType objectType, long addedDateTicks, string folder)
            : this()
        {
            Computer_Idn = computer_idn;
            Item = item;
            Status = status;
            ObjectType = objectType;
            AddedDateTicks = addedDateTicks;
            Folder = folder;
        }

        public TrustedItem(DataRow row) : this()
        {
            if (!Fill(row))
                throw new Exception("TrustedItem constructor for DataRow cannot fill record for " + row);
        }

        public TrustedItem(int id)
            : this()
        {
            DataRow row = FindRow(id);
            if (!Fill(row))
                throw new Exception("TrustedItem constructor cannot fill record for id " + id);
        }

        public bool IsSameItem(TrustedItem otherItem)
        {
            // Comparison is done on both item name *and* folder name.
            if (Item != otherItem.Item) return false;
            if (Folder != otherItem.Folder) return false;
            return true;
        }

        // If HasChanged is called, we should already know that we are talking about the same item
        public bool HasChanged(TrustedItem otherItem)
        {
            // Status, ObjectType and AddedDate are the only fields compared, so differences in
            // Computer_Idn or ID do not count as changes.
            if (!IsSameItem(otherItem))
                throw new Exception(string.Format("Testing non-similar items for changes: {0},{1} to {2},{3}", Item, Folder, otherItem.Item, otherItem.Folder));
            int ret = 0;

            ret = Status.CompareTo(otherItem.Status);
            if (ret != 0) return true;

            ret = ObjectType.CompareTo(otherItem.ObjectType);
            if (ret != 0) return true;

            ret = AddedDate.CompareTo(otherItem.AddedDate);
            if (ret != 0) return true;

            return false;
        }

        public virtual bool Fill(DataRow row)
        {
            try
            {
                if (row == null)
                {
                    return false;
                }

                // TrustedItem_Idn, Computer_Idn and ObjectType must be present and non-NULL;
                // otherwise the conversion throws and Fill returns false.
                ID = Convert.ToInt32(row["TrustedItem_Idn"]);
                Computer_Idn = Convert.ToInt32(row["Computer_Idn"]);
                ObjectType = (TrustedItemType)Convert.ToInt32(row["ObjectType"]);
                if (row["Status"] == DBNull.Value)
                {
                    Status = QuarantinedFile.QFileStatus.Unknown;
                }
                else
                {
                    Status = (QuarantinedFile.QFileStatus)Convert.ToInt32(row["Status"]);
                }
                Item = GlobalBiz.GetOptionalRowStringValue(row, "Item");
                Folder = GlobalBiz.GetOptionalRowStringValue(row, "Folder");
                // A NULL AddedDate becomes DateTime.MinValue, which Save writes back as NULL.
                if (row["AddedDate"] == DBNull.Value)
                {
                    AddedDate = DateTime.MinValue;
                }
                else
                {
                    AddedDate = Convert.ToDateTime(row["AddedDate"]);
                }
                return true;
            }
            catch (System.Exception err)
            {
                RollingLog.Log("TrustedItem.Fill Exception: " + err.ToString());
                return false;
            }
        }

        public static bool Save(int computerIdn, TrustedItem[] items)
        {
            bool success = true;

            CyviViaDatabase db = DBCache.db;

            ArrayList p = new ArrayList();
            p.Add(computerIdn);

            // Stored rows keyed by Hash; each entry's ID doubles as a seen marker during the loop
            // below.
            Hashtable oldTIs = GetTrustedItemsHashTable(computerIdn);

            // Remember, we need to keep the old ID numbers, so we can't use delete and re-insert.
            foreach (TrustedItem item in items)
            {
                // Should never happen, but let's go ahead and delete these if they do so the DB stays sane
                if ((item.Item == null || item.Item.Length == 0) && (item.Folder == null || item.Folder.Length == 0))
                    continue;

                // Clearing ID makes a new or unmatched item insert; only a changed match gets its
                // old id back below.
                item.Computer_Idn = computerIdn;
                item.ID = -1;
                // Try and find an existing item in the DB that matches
                TrustedItem curItem = (TrustedItem)oldTIs[item.Hash];
                if (curItem != null)
                {
                    // We've seen this record in the DB previously
                    if (curItem.ID == -1)
                        continue;  // No change made to this record in the DB either
                    // Setting the stored entry's ID to -1 also marks it as matched, so a second
                    // incoming item with the same Hash is skipped and the cleanup loop leaves the
                    // row alone.
                    int oldRowId = curItem.ID;
                    curItem.ID = -1;    // Mask this for HasChanged, since ID isn't a factor when deciding if an item has changed.

                    if (!curItem.HasChanged(item))
                        continue;   // No change between what LUI sent up for this TI and what we have.  Move to the next.
                    item.ID = oldRowId; // This one changed, so we'll want to preserve the old ID number to make it an 'update'
                }

                // Reached for new items, which insert, and changed matches, which update by the
                // old id; a failure clears success but later items are still processed.
                if (!item.Save(db))
                {
                    success = false;
                }
            }

            // Go ahead and erase anything remaining in the TIArray before exiting (the inventory specified to erase this item)
            foreach (TrustedItem item in oldTIs.Values)
            {
                // Entries still holding a real ID were not matched by any incoming item, so their
                // rows are deleted; an empty items array removes every stored row with a positive
                // id for the computer.
                if (item.ID < 0) continue; // We already know we didn't see this one this pass, don't bother accessing the DB.
                item.Delete(db);
            }

            return success;
        }

        private void Delete(CyviViaDatabase db)
        {
            // IDs of 0 or less mean no stored row, so nothing is sent to the database.
            if (ID <= 0)
                return;
            db.ExecuteDelete("TrustedItem", ID);

        }

        public bool Save(CyviViaDatabase database)
        {
            // Folder is normalised before the check below, so a null Folder counts as empty; it is
            // cut to 512 characters and Item to 256.
            if (Folder == null) Folder = "";
            if (Folder.Length > 512) Folder = Folder.Substring(0, 512);
            // Only a null Item with an empty Folder is refused; an empty-string Item passes, and a
            // null Item is kept when Folder has text.
            if (Item == null && Folder.Length == 0)
            {
                RollingLog.Log("TrustedItem.Save error: Item field is empty");
                return false;
            }
            if (Item != null && Item.Length > 256) Item = Item.Substring(0, 256);

            // AddedDate is always rebuilt from AddedDateTicks here, so a date read by Fill is
            // saved as NULL unless AddedDateTicks is also set.
            if (AddedDateTicks > 0)
            {
                AddedDate = Database.Database.TimeTToDateTime(AddedDateTicks);
            }
            else
            {
                AddedDate = System.DateTime.MinValue;
            }
            try
            {
                if (Computer_Idn <= 0)
                {
                    RollingLog.Log("TrustedItem.Save: Computer_Idn not set.  Failing.");
                    return false;
                }

                // ID -1 inserts and stores the returned value in ID; any other value updates the
                // row with that TrustedItem_Idn, leaving Computer_Idn unchanged.
                if (ID == -1)
                {
                    ID = database.ExecuteInsertP("TrustedItem",
                            new string[] { "Computer_Idn", "Item", "Status", "ObjectType", "Folder", "AddedDate" },
                            new object[] { Computer_Idn, Item, Status, (int)ObjectType, Folder, (AddedDate == DateTime.MinValue) ? (object)DBNull.Value : AddedDate });
                }
                else
                    database.ExecuteNonQueryP(@"UPDATE TrustedItem set 
                    							Item = ?, Status = ?, ObjectType = ?, Folder = ?, AddedDate = ?
                    							WHERE TrustedItem_Idn = ?",
                       30, new object[] { Item, Status, (int)ObjectType, Folder, (AddedDate == DateTime.MinValue) ? (object)DBNull.Value : AddedDate, ID });

                return true;
            }
            catch (System.Exception err)
            {
                // Failures are logged with the item's values and returned as false.
                RollingLog.Log("TrustedItem.Save {0} {1} {2} {3} {4} {5} failed: {6}", Item, Status, ObjectType, Folder, AddedDate, err.Message);
                return false;
            }
        }

        private DataRow FindRow(int trustedItem_Idn)
        {
            CyviViaDatabase database = DBCache.db;
            DataRow row = database.ExecuteRow(string.Format("SELECT * from TrustedItem f WHERE f.TrustedItem_Idn = {0}", trustedItem_Idn));
            return row;
        }

        public static DataTable GetTrustedItemDataTable(int computer_idn)
        {
            CyviViaDatabase database = DBCache.db;
            string sql = string.Format("SELECT * from TrustedItem where Computer_Idn = {0}", computer_idn);

            return database.ExecuteDataTable(sql);
        }

        /// <summary>
        /// Each row goes through the DataRow constructor, so one row Fill rejects throws out of the
        /// whole call.
        /// </summary>
        public static ArrayList GetTrustedItems(int computer_idn)
        {
            ArrayList objects = new ArrayList();

            DataTable infoTable = GetTrustedItemDataTable(computer_idn);
            if (infoTable == null)
            {
                return objects;
            }

            foreach (DataRow row in infoTable.Rows)
            {
                TrustedItem item = new TrustedItem(row);
                objects.Add(item);
            }

            return objects;
        }

        // This should return the same results as GetTrustedItems(computer_idn).ToHashTable(hash_string)
        public static Hashtable GetTrustedItemsHashTable(int computer_idn)
        {
            Hashtable objects = new Hashtable();

            DataTable infoTable = GetTrustedItemDataTable(computer_idn);
            if (infoTable == null)
            {
                return objects;
            }

            // Rows are keyed by Hash and a later row with the same key replaces an earlier one, so
            // only one row per key takes part in Save's matching.
            foreach (DataRow row in infoTable.Rows)
            {
                TrustedItem item = new TrustedItem(row);
                objects[item.Hash] = item;
            }

            return objects;
        }
    }
}
