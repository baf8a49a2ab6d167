using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.StateDefinition;
using System.IO;


namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public class QuerySerializer : DefinitionSerializer
    {
        /// <summary>
        /// SerializeContent
        /// </summary>
        public void SerializeContent()
        {
            // Reset is done before Protect is called for each file, so that DeleteUnprotectedFiles
            // at the end removes only query files no longer referenced.
            fileDeleter.Reset();

            // remember if at least one query was inserted
            bool theresbeenachange = false;

            // queries only have a main query with no further filters
            string sql = String.Format("Select distinct Query_Idn, Guid, LastSavedDate from Query " +
                                       "where QueryType = 0 AND " +
                                       "Query_Idn in (Select Target_Idn from StateDefAssoc " +
                                       "where TargetType = {0})",
                                       (int)SDTargetType.Query);

            // Only queries of type 0 that are linked to package targets are loaded; each becomes
            // one entry in the list.
            List<SDQuery> entries = DB.Load<SDQuery>(sql, DBLoadSaveLevel.MinimumSet); // using query above, they're really just SDEntries
            
            // iterate over the entries, serializing each
            Progress.Group(PatchResources.GetString("Event.LookingForQueryPublishChanges"), entries.Count);
            foreach (SDQuery entry in entries)
            {
                // The query is run before serializing, even when its file is already current.
                RunQueryIfNecessary(entry);
                // A false result must not clear a change flagged by an earlier query, hence the
                // guarded assignment.
                bool didit = SerializeQueryIfNecessary(entry);
                if (didit)
                    theresbeenachange = didit;
            }
            // serialize the list of queries as well
            string paf = Path.Combine(ContentFileSystem.ListsDir, "Queries\\All.xml");
            // The entries carry the hashAssociatedContent set during the loop, so this list must
            // be written after the loop.
            SerializeList(paf, entries, true); // note we ignore the return value here on purpose.
            
            fileDeleter.DeleteUnprotectedFiles();
        }
        
        /// <summary>
        /// RunQueryIfNecessary
        /// </summary>
        /// <param name="entry"></param>
        private void RunQueryIfNecessary(SDQuery entry)
        {
            GlobalBiz.IsComputerInQueryResult(entry.guid, -1);
        }

        /// <summary>
        /// SerializeQueryIfNecessary
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        private bool SerializeQueryIfNecessary(SDQuery entry)
        {
            EQuery query = null;
            bool result = false;
            string fileName = String.Format("{0}.xml", entry.guid);
            string pathAndFile = Path.Combine(ContentFileSystem.QueriesDir, fileName);
            // The file is protected before the date check, so a query that is still current is not
            // deleted.
            fileDeleter.Protect(pathAndFile);
            // we don't serialize if we've already serialized it since the last write
            if (ContentFileSystem.FileIsOlderOrMissing(pathAndFile, entry.LastSavedDate))
            {
                // do it!
                Progress.Normal("{0}", entry.guid);

                query = (EQuery)Exportable.LoadFromDB(typeof(EQuery), entry.ID);
                query.ExportToFile(pathAndFile);
                File.SetLastWriteTime(pathAndFile, entry.LastSavedDate);
                result = true;
            }

            // even if we didn't have to update the query, we still need to check for the dependent content.
            // this is because depending on the type of the dependent content it's not necessarily based on
            // a single entity, which is the restriction currently on the rest of this class.
            // so: we need to construct a list of all the content that was checked above
            // first, the current state of the file system
            List<StateDefAssoc> assocs = StateDefAssoc.GetAssociationsForQuery(entry.ID);
            List<SD> allDependentContent = new List<SD>();
            foreach (StateDefAssoc assoc in assocs)
            {
                SD aSD = new SD()
                {
                    guid = assoc.ContentGuid,
                    type = assoc.ContentType,
                    subtype = (int)assoc.SubType,
                    actionType = assoc.ActionType
                };

                allDependentContent.Add(aSD);
            }
            // then ask serializer 2 to kick one out.
            pathAndFile = GetQueryContentPath(entry.guid);
            // The associated-content list is forced on every run, and its result is OR'd in so
            // that a change here also counts as a change.
            result |= SerializeList(pathAndFile, allDependentContent, true); // manual insert (forceMe = true)
            // hash is calculated regardless, since we can't track down changes to all the queries
            // that reference given packages
            entry.hashAssociatedContent = HashCalculator.GetHashForSingleFile(pathAndFile, HashType.MD5);
            if (string.IsNullOrEmpty(entry.hashAssociatedContent))
            {
                Progress.Error("@@Failed to calculate hash for query content file: '{0}'", pathAndFile);
            }

            return result;
        }

        /// <summary>
        /// Query Content Path
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        internal static string GetQueryContentPath(string guid)
        {
            return Path.Combine(ContentFileSystem.ListsDir, "Queries\\" + guid + ".associatedContent.xml");
        }

        /// <summary>
        /// Content File Name
        /// </summary>
        /// <param name="queryIdn"></param>
        /// <returns></returns>
        private string GetContentFileName(int queryIdn)
        {
            return String.Format("Query_{0}", queryIdn);
        }
    }
}
