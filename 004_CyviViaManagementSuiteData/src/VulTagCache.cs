/*
 * Keeps an in-memory copy of vulnerability tags and their links to vulnerabilities, and keeps it
 * in step with the VulTag and VulToTag tables. VulTagCache builds two maps from two queries: tag
 * ID to tag object, and vulnerability ID to that vulnerability's tag list. One shared instance is
 * stored in DBCache under "VulTagCache", and GetNew rebuilds it when it is missing. VulTag does
 * the database work. Save, Link and Unlink write rows first and then patch the cache through
 * UpdateCache, Link and Unlink. The bulk unlink methods drop the whole cache instead, so the next
 * read reloads it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
/// <summary>
/// Tags maps tag ID to tag object, and VulsToTags maps a vulnerability ID to its tag list. The
/// shown code reads and writes these two fields, not the dictionary's own entries.
/// </summary>
public class VulTagCache : Dictionary<int, VulTag>
{   
    // Cached Tags
    public Dictionary<int, VulTag> Tags;

    // Tags for a given vulnerability
    public VulToTagListDictionary VulsToTags;

    /// <summary>
    /// Builds and loads a new instance without going through DBCache, so callers get their own
    /// snapshot rather than the shared one.
    /// </summary>
    public static VulTagCache CreateCache()
    {
      var cache = new VulTagCache();
      cache.Load();
      return cache;
    }
      
    /// <summary>
    /// Factory passed to DBCache.GetCoreDataItem, which calls it when no cache is stored under the
    /// key.
    /// </summary>
    static VulTagCache GetNew()
    {
      var cache = new VulTagCache();
      cache.Load();
      return cache;
    }

    /// <summary>
    /// Joins names in list order with commas and no spaces: tags "High" and "Web" give "High,Web".
    /// A vulnerability with no list gives "". Going through Cache may trigger a full load.
    /// </summary>
    public static string GetLinkedTagsAsString(int vulIdn)
    {
      var cache = Cache;

      List<VulTag> vulTags;
      if (cache.VulsToTags.TryGetValue(vulIdn, out vulTags))
      {
        var tagNames = new StringBuilder();
        foreach (var vulTag in vulTags)
        {
          if (tagNames.Length > 0)
          {
            tagNames.Append(",");
          }

          tagNames.Append(vulTag.Name);
        }
        return tagNames.ToString();
      }

      return "";
    }

    /// <summary>
    /// After this, the next access to Cache reloads both tables.
    /// </summary>
    public static void ClearCache()
    {
      DBCache.CoreData.Remove("VulTagCache");
    }

    // Vuls can link to zero to N tags
    public static VulTagCache Cache => DBCache.GetCoreDataItem<VulTagCache>("VulTagCache", () => GetNew(), 60);

    /// <summary>
    /// Stores an empty list on first request, so callers can add to the returned list and the map
    /// sees the change.
    /// </summary>
    List<VulTag> GetLinked(int vulIdn)
    {
      List<VulTag> linked;
      if (!VulsToTags.TryGetValue(vulIdn, out linked))
      {
        linked = new List<VulTag>();
        VulsToTags[vulIdn] = linked;
      }

      return linked;
    }

    /// <summary>
    /// Tags are read in name order, and link rows come sorted by vulnerability and then tag name.
    /// Each vulnerability's list therefore ends up name-sorted without a Sort call.
    /// </summary>
    void Load()
    {
      var tags = DB.Load<VulTag>("Select * from VulTag order by Name", DBLoadSaveLevel.DerivedClass);
      Tags = new Dictionary<int, VulTag>();
      foreach (var tag in tags)
      {
        Tags[tag.ID] = tag;
      }

      // The join drops link rows whose tag row no longer exists.
      var dataTable = DBCache.db.ExecuteDataTable("Select vt.* from VulToTag vt, VulTag t where vt.VulTag_Idn = t.VulTag_Idn order by vt.Vulnerability_Idn, t.Name");
      VulsToTags = new VulToTagListDictionary();
      foreach (DataRow row in dataTable.Rows)
      {
        int vulIdn = row.GetInt("Vulnerability_Idn");
        int vulTagldn = row.GetInt("VulTag_Idn");

        // GetLinked runs before the tag check, so a vulnerability still gets a list, possibly
        // empty, when its tag ID is missing from Tags.
        var linked = GetLinked(vulIdn);
        if (Tags.TryGetValue(vulTagldn, out var vulTag))
        {
          linked.Add(vulTag);
        }
      }
    }

    /// <summary>
    /// Runs after the VulToTag row is inserted. It returns early if a tag with the same name,
    /// ignoring case, is already listed.
    /// </summary>
    internal static void Link(int vulIdn, VulTag tag)
    {
      var cache = Cache;
      var linked = cache.GetLinked(vulIdn);
      foreach (var linkedTag in linked)
      {
        if (string.Compare(linkedTag.Name, tag.Name, true) == 0)
        {
          return;
        }
      }

      // Swapping in the cached instance for this ID means every list shares one object per tag.
      tag = UpdateCache(tag);
      linked.Add(tag);
      // Re-sorts with VulTag.CompareTo, a case-insensitive name order, to keep the order Load
      // produced.
      linked.Sort();
    }

    internal static void Unlink(int vulIdn, int tagIdn)
    {
      var cache = Cache;
      List<VulTag> linked;
      if (cache.VulsToTags.TryGetValue(vulIdn, out linked))
      {
        foreach (var tag in linked)
        {
          if (tag.ID == tagIdn)
          {
            // Removes only the first match and returns at once, so the foreach never continues
            // over the changed list.
            linked.Remove(tag);
            return;
          }
        }
      }
    }

    /// <summary>
    /// An existing entry keeps its identity and only takes the new name, so every list holding it
    /// sees a rename. Otherwise the given object is stored. Either way, the instance now in the
    /// cache is returned.
    /// </summary>
    internal static VulTag UpdateCache(VulTag vulTag)
    {
      var cache = Cache;
      if (cache.Tags.TryGetValue(vulTag.ID, out var existingTag))
      {
        existingTag.Name = vulTag.Name;
      }
      else
      {
        existingTag = cache.Tags[vulTag.ID] = vulTag;
      }

      return existingTag;
    }
}

    /// <summary>
    /// An ID of zero or less marks a tag that was never saved; Delete and Link(int, VulTag) refuse
    /// such tags.
    /// </summary>
    public class VulTag : DBSaveable, IComparable
    {
      [EColumn]
      public string Name;

      int id;
      public int ID
      {
        get { return id; }
        set { id = value; }
      }

      /// <summary>
      /// Filled only by GetAllTagsWithLinkedCount, and kept out of XML serialization.
      /// </summary>
      [XmlIgnore]
      public int LinkedCount { get; set; }

      public string TableName => "VulTag";

        public string IDColumnName => "VulTag_Idn";

        public VulTag()
            : base()
        {
        }

    public VulTag(string name, int id, int linkedcount)
        : base()
    {
      Name = name;
      ID = id;
      LinkedCount = linkedcount;
    }

    public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
    {
    }

    public bool IsLinked(int vulIdn)
    {
      return IsLinked(vulIdn, ID);
    }

    /// <summary>
    /// Asks the database directly and does not read the cache.
    /// </summary>
    public static bool IsLinked(int vulIdn, int tagIdn)
    {
        string sql = "Select count(*) from VulToTag where Vulnerability_Idn = ? And VulTag_Idn = ?";
        int cnt = DBCache.db.ExecuteScalarP(sql, vulIdn, tagIdn);
        return (cnt > 0);
    }

    public static List<VulTag> GetAllTags()
    {
      var list = DB.Load<VulTag>("Select * from VulTag order by Name", DBLoadSaveLevel.DerivedClass);
      return list;
    }

    /// <summary>
    /// This is only really for the report generator!!
    /// </summary>
    public static List<VulTag> GetAllTagsWithLinkedCount()
    {
      var list = new List<VulTag>();
      // The first half of the union gives tags without links a count of 0; the second counts link
      // rows per tag, so a tag in three VulToTag rows gets 3.
      string sql = "select vt.Name, vt.VulTag_idn, 0 as LinkedCount from VulTag vt where VulTag_idn not in" +
                  " (select distinct(vt.VulTag_idn) from VulTag vt, VulToTag vtt  where vt.VulTag_idn = vtt.VulTag_Idn)" +
                " union select vt.Name, vt.VulTag_idn, count(*) as LinkedCount from VulTag vt, VulToTag vtt  " + 
                  "where vt.VulTag_idn = vtt.VulTag_Idn group by vt.Name, vt.VulTag_idn order by vt.Name";
      var dt = DBCache.db.ExecuteDataTable(sql);   
      foreach(DataRow row in dt.Rows)
      {
        RowHelper rh = new RowHelper(row);
        list.Add(new VulTag(rh.GetString("Name"), rh.GetInt("VulTag_idn"), rh.GetInt("LinkedCount")));
      }
      return list;
    }

    /// <summary>
    /// Note: This will delete this tag and unlink all links
    /// </summary>
    public static void Delete(int tagIdn)
    {
      // Only the ID is set, which is all Delete uses.
      var tag = new VulTag() { ID = tagIdn };
      tag.Delete();
    }

    /// <summary>
    /// Note: This will delete this tag and unlink all links
    /// </summary>
    public static void Delete(string tagName)
    {
      var tag = Find(tagName);
      // An unknown name does nothing.
      tag?.Delete();
    }

    /// <summary>
    /// Returns the existing tag when Find matches, otherwise saves a new one. It returns null for
    /// an empty name, on an exception, or when the ID is not positive.
    /// </summary>
    public static VulTag Add(string tagName)
    {
      if (string.IsNullOrEmpty(tagName))
      {
        return null;
      }

      DBCache.db.BeginTransaction();
      try
      {
        // If tag exists already...
        var tag = Find(tagName);
        if (null == tag)
        {
          // Add a new tag
          var newTag = new VulTag()
          {
            Name = tagName,
          };

          newTag.Save();
          tag = newTag;
        }
        DBCache.db.CommitTransaction();      
        // The commit comes before this check, so a save that yields no positive ID is still
        // committed, yet null is returned.
        if (tag.ID > 0)
        {
          return tag;
        }
      }
      catch (Exception ex)
      {
        RollingLog.Log("Failed to add new tag: '{0}'.  {1}", tagName, ex.Message);
        DBCache.db.RollbackTransaction();
      }
      return null;
    }

    public static VulTag Find(string tagName)
    {
      if (string.IsNullOrEmpty(tagName))
      {
        return null;
      }

      return DB.LoadWithColumnValue<VulTag>(DBLoadSaveLevel.DerivedClass, "Name", tagName);
    }

    /// <summary>
    /// Reads the database, not the cache. A non-positive ID gives null rather than an empty list.
    /// </summary>
    public static List<VulTag> GetLinked(int vulIdn)
    {
      if (vulIdn <= 0)
      {
        return null;
      }

      var list = DB.Load<VulTag>("select t.* from vultag t, VulToTag vt where vt.VulTag_Idn = t.VulTag_Idn AND vt.Vulnerability_Idn = ? order by t.Name", DBLoadSaveLevel.DerivedClass, vulIdn);
      return list;
    }

    /// <summary>
    /// Links go first so no VulToTag rows are left pointing at the deleted tag.
    /// </summary>
    public void Delete()
    {
      if (ID <= 0)
      {
        return;
      }

      // Unlink from all linked vuls
      UnlinkAll();

      // Delete this tag
      DB.Delete(this);
    }

    public static bool Link(int vulIdn, string tagName)
    {
      // Add may return null; the overload below turns that into false.
      var tag = Add(tagName);
      return Link(vulIdn, tag);
    }

    /// <summary>
    /// Only names are passed on, so the given tags' IDs are ignored and each tag is found or
    /// created again by name.
    /// </summary>
    public static bool Link(int vulIdn, List<VulTag> tags, bool deleteOtherLinks)
    {
      var tagNames = new List<string>();
      foreach (var tag in tags)
      {
        tagNames.Add(tag.Name);
      }
      return Link(vulIdn, tagNames, deleteOtherLinks);
    }

    /// <summary>
    /// Existing links are keyed by lowercased name; a listed name sets its entry to 0 to keep it,
    /// and unknown names are added and linked. Example: links {web:5, old:7} and names
    /// ["Web","New"] keep web, link New, and unlink 7 when deleteOtherLinks is set. A null from Add
    /// does not count as failure.
    /// </summary>
    public static bool Link(int vulIdn, List<string> tagNames, bool deleteOtherLinks)
    {
      if ((null == tagNames) || (vulIdn <= 0))
      {
        return false;
      }

      bool success = true;
      var linked = GetLinked(vulIdn);
      var tagsToUnlink = new Dictionary<string, int>();
      foreach (var tag in linked)
      {
        // Save all the non-link tags and their idn
        tagsToUnlink[tag.Name.ToLower()] = tag.ID;
      }

      foreach (var tagName in tagNames)
      {
        if (tagsToUnlink.ContainsKey(tagName.ToLower()))
        {
          // Setting nonzero idn to zero so later I know not to delete them
          tagsToUnlink[tagName.ToLower()] = 0;
        }
        else
        {
          // Link
          var tag = Add(tagName);
          if ((null != tag) && (!tag.Link(vulIdn)))
          {
            success = false;
          }
        }
      }

      // Only values are read while iterating Keys, so the dictionary is never changed mid-loop.
      if (deleteOtherLinks)
      {
        // For all other links (that were not in the tagNames), unlink
        foreach (var otherTagName in tagsToUnlink.Keys)
        {
          if (tagsToUnlink[otherTagName] > 0)
          {
            if (!Unlink(vulIdn, tagsToUnlink[otherTagName]))
            {
              success = false;
            }
          }
        }
      }

      return success;
    }

    /// <summary>
    /// The insert and the cache update happen only when no link row exists yet, so repeat calls
    /// return true without changes.
    /// </summary>
    public static bool Link(int vulIdn, VulTag tag)
    {
      if ((vulIdn <= 0) || (null == tag) || (0 >= tag.ID))
      {
        return false;
      }

      DBCache.db.BeginTransaction();
      try
      {
        if (!IsLinked(vulIdn, tag.ID))
        {
          DBCache.db.ExecuteNonQueryP("Insert into VulToTag (Vulnerability_Idn, VulTag_Idn) values (?, ?)",vulIdn, tag.ID);
          VulTagCache.Link(vulIdn, tag);
        }
        DBCache.db.CommitTransaction();
      }
      catch (Exception ex)
      {
        RollingLog.Log("Failed to link vul idn: {0} to VulTag {1}.  {2}", vulIdn, tag.ID, ex.Message);
        DBCache.db.RollbackTransaction();
        return false;
      }
      return true;
    }

    public bool Link(int vulIdn)
    {
      return Link(vulIdn, this);
    }

    /// <summary>
    /// There is no transaction, and true is returned even when no row matched.
    /// </summary>
    public static bool Unlink(int vulIdn, int tagIdn)
    {
      try
      {
        DBCache.db.ExecuteNonQueryP("Delete from VulToTag where Vulnerability_Idn = ? And VulTag_Idn = ?",vulIdn, tagIdn);
        VulTagCache.Unlink(vulIdn, tagIdn);
      }
      catch (Exception ex)
      {
        RollingLog.Log("Failed to Unlink vul idn: {0} from tag idn: {1}.  {2}", vulIdn, tagIdn, ex.Message);
        return false;
      }

      return true;
    }

    public bool Unlink(int vulIdn)
    {
      return Unlink(vulIdn, ID);
    }

    public static bool UnlinkAllFromVul(int vulIdn)
    {
      try
      {
        // The cache is dropped before the delete, because these lists are not patched one by one.
        VulTagCache.ClearCache();
        DBCache.db.ExecuteNonQueryP("Delete from VulToTag where Vulnerability_Idn = ?", vulIdn);
      }
      catch (Exception ex)
      {
        RollingLog.Log("Failed to Unlink all tags from vul idn: {0}. {1}", vulIdn, ex.Message);
        return false;
      }

      return true;
    }

    public static bool UnlinkAllFromTag(int tagIdn)
    {
      try
      {
        VulTagCache.ClearCache();
        DBCache.db.ExecuteNonQueryP("Delete from VulToTag where VulTag_Idn = ?", tagIdn);
      }
      catch (Exception ex)
      {
        RollingLog.Log("Failed to Unlink all vuls from tag idn: {0}. {1}", tagIdn, ex.Message);
        return false;
      }

      return true;
    }

    public bool UnlinkAll()
    {
      return UnlinkAllFromTag(ID);
    }

    /// <summary>
    /// The cache is updated only for a positive ID, and the same instance is stored or renamed in
    /// place.
    /// </summary>
    public int Save()
    {
      var idn = DB.Save(this);
      if (idn > 0)
      {
        VulTagCache.UpdateCache(this);
      }

      return idn;
    }

    /// <summary>
    /// Case-insensitive name order, used when sorting cached lists.
    /// </summary>
    public int CompareTo(object obj)
    {
      return string.Compare(Name, ((VulTag)obj).Name, true);
    }
  }
}
