/*
 * Handles each custom group of Type 0 that is a target of state-definition associations. For each
 * one it writes the group's associated content list to
 * Lists\DeviceGroups\<guid>.associatedContent.xml and records every computer in the group,
 * including members of nested subgroups. The membership goes into the static DeviceToGroupMap,
 * which DeviceContentSerializer reads afterward. The map is cleared at the start of each run so it
 * reflects only this run. Subgroups are found by loading the parent/child links in the group's
 * family and walking them recursively into an SQL IN list.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Data.StateDefinition;
using CyviVia.ManagementSuite.Database;
using System.IO;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public class DeviceGroupSerializer : DefinitionSerializer
    {
        //This is internal so the device serializer can get to it easily. If you make this public, make it read-only.
        internal static Dictionary<int, List<string>> DeviceToGroupMap = new Dictionary<int, List<string>>();

        public void SerializeContent()
        {
            fileDeleter.Reset();
            // The map is cleared here, before any group is read, so devices removed from a group
            // drop out of it.
            DeviceToGroupMap.Clear();

            bool shouldUpdateMachines = false;

            // {0} becomes the numeric value of SDTargetType.DeviceGroup, which limits the query to
            // groups that have associations.
            string cmd = string.Format(@"Select distinct CustomGroup_Idn as ID, Guid, Revision, LastSavedDate as Date from CustomGroup where Type = 0 AND CustomGroup_Idn in (Select Target_Idn from StateDefAssoc where TargetType = {0})", (int)SDTargetType.DeviceGroup);
            
            List<SDEntry> deviceGroups = DB.Load<SDEntry>(cmd, DBLoadSaveLevel.LoadImmutable);

            Progress.Group(PatchResources.GetString("Event.LookingForDeviceGroupPublishChanges"), deviceGroups.Count);

            foreach (SDEntry entry in deviceGroups)
            {
                shouldUpdateMachines |= SerializeDeviceGroupIfNecessary(entry);               
            }

            fileDeleter.DeleteUnprotectedFiles();
        }

        private bool SerializeDeviceGroupIfNecessary(SDEntry entry)
        {        
            // If group 5 has child 7 and 7 has child 9, the clause is "5,7,9", so members of 7 and
            // 9 also count as members of 5.
            string inClause = BuildGroupInClause(entry.ID);
            string sql = string.Format(@"Select distinct Computer_Idn from Computer where Computer_Idn in (select Member_Idn from CustomGroupComputer g where CustomGroup_Idn in ({0}))", inClause);
         
            DataTable dt = DBCache.db.ExecuteDataTable(sql);
            foreach (DataRow dr in dt.Rows)
            {
                UpdateDeviceToGroupMap(dr.GetInt("Computer_Idn"), entry.Guid);
            }

            List<StateDefAssoc> assocs = StateDefAssoc.GetAssociationsForDeviceGroup(entry.ID);
            List<SD> subList = new List<SD>();

            foreach (StateDefAssoc assoc in assocs)
            {
                SD sd = new SD { guid = assoc.ContentGuid, type = assoc.ContentType, subtype = (int)assoc.SubType, actionType = assoc.ActionType};
                subList.Add(sd);
            }

            string path = GetDeviceGroupContentPath(entry.Guid);
            // Returns whether the file was written. An empty association list deletes the file and
            // returns false.
            bool shouldUpdateMachines = SerializeList(path, subList, true);
            return shouldUpdateMachines;
        }

        private void UpdateDeviceToGroupMap(int computerIdn, string groupGuid)
        {
            List<string> groupIdnList = null;
            if (!DeviceToGroupMap.TryGetValue(computerIdn, out groupIdnList))
            {
                groupIdnList = new List<string>();
                DeviceToGroupMap[computerIdn] = groupIdnList;
            }

            groupIdnList.Add(groupGuid);
        }

        /// <summary>
        /// Builds a parent-to-children map for every group that shares Type, ReadOnly and
        /// ConsoleUser_Idn with the given group. Rows without a parent are excluded. For example,
        /// rows (5,7), (5,8) and (7,9) give 5→[7,8] and 7→[9].
        /// </summary>
        private static Dictionary<int, List<int>> GetSubGroupsDictionary(int parentGroupIdn)
        {
            Dictionary<int, List<int>> customGroups = new Dictionary<int, List<int>>();

            string cmd = @"Select ParentCustomGroup_Idn, CustomGroup_Idn from CustomGroup WHERE ParentCustomGroup_Idn is not NULL and CustomGroup_Idn in
(select g.customgroup_idn from customgroup g, CustomGroup rootGroup where RootGroup.Type = g.Type
AND RootGroup.ReadOnly = g.ReadOnly AND RootGroup.ConsoleUser_Idn = g.ConsoleUser_Idn AND RootGroup.CustomGroup_Idn = ?)";

            DataTable dt = DBCache.db.ExecuteDataTableP(cmd, false, parentGroupIdn);

            foreach (DataRow dr in dt.Rows)
            {
                int parentGroupID = dr.GetInt("ParentCustomGroup_Idn");
                int childGroupID = dr.GetInt("CustomGroup_Idn");

                List<int> subgroupList = null;
                if (customGroups.ContainsKey(parentGroupID))
                {
                    subgroupList = customGroups[parentGroupID];
                }
                else
                {
                    subgroupList = new List<int>();
                    customGroups[parentGroupID] = subgroupList;
                }
                subgroupList.Add(childGroupID);
            }

            return customGroups;
        }

        /// <summary>
        /// The list always holds at least the group itself, so the clause is never empty. The
        /// trailing comma is trimmed, so "5,7," becomes "5,7".
        /// </summary>
        private static string BuildGroupInClause(int groupIdn)
        {
            Dictionary<int, List<int>> customGroups = GetSubGroupsDictionary(groupIdn);
            List<int> subgroups = GetSubGroupIdns(groupIdn, customGroups);

            string inClause = "";
            foreach (int idn in subgroups)
            {
                inClause += string.Format("{0},", idn);
            }

            return inClause.TrimEnd(new char[] { ',' });
        }

        /// <summary>
        /// Depth-first, with the parent placed before its descendants. The recursion ends only when
        /// the links contain no cycle.
        /// </summary>
        private static List<int> GetSubGroupIdns(int parentID, Dictionary<int, List<int>> customGroups)
        {
            List<int> childGroups = new List<int>();
            childGroups.Add(parentID);

            if (customGroups.ContainsKey(parentID))
            {
                List<int> children = customGroups[parentID];
                foreach (int idn in children)
                {
                    childGroups.AddRange(GetSubGroupIdns(idn, customGroups));
                }
            }

            return childGroups;
        }

        /// <summary>
        /// DeviceContentSerializer hashes the file at this same path, so both classes must build it
        /// the same way.
        /// </summary>
        internal static string GetDeviceGroupContentPath(string groupGuid)
        {
            return Path.Combine(ContentFileSystem.ListsDir, @"DeviceGroups\" + groupGuid + ".associatedContent.xml");
        }

    }


}
