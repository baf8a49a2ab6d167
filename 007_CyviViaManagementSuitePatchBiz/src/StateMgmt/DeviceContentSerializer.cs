/*
 * Writes one deviceInfo XML per computer under Lists\Devices. Each file lists the device's
 * associated content, its scheduled queries with MD5 hashes of their content files, and its device
 * groups with MD5 hashes of their group files. The group part reads
 * DeviceGroupSerializer.DeviceToGroupMap and the group files that serializer wrote, so that
 * serializer has to run first. Files are rewritten only when their bytes change. The closing sweep
 * deletes files in the same folder that no current computer produced.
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
    public class DeviceContentSerializer : DefinitionSerializer
    {
        public void SerializeContent()
        {
            // Clears any protection left in the shared deleter, so only files written in this pass
            // survive the final sweep.
            fileDeleter.Reset();

            string sql = String.Format(@"Select distinct c.Computer_Idn as ID, c.DeviceID as Guid from Computer c order by c.Computer_Idn");

            List<SDEntry> computers = DB.Load<SDEntry>(sql, DBLoadSaveLevel.LoadImmutable);

            Progress.Group(PatchResources.GetString("Event.LookingForDevicePublishChanges"), computers.Count);

            int current = 0;
            foreach (SDEntry entry in computers)
            {
                SDDeviceInfo deviceInfo = new SDDeviceInfo();
                deviceInfo.ComputerIdn = entry.ID;
                
                deviceInfo.contentList = BuildDeviceContentList(entry);
                deviceInfo.queryContentList = BuildDeviceQueryList(entry.ID);
                deviceInfo.deviceGroupContentList = this.BuildDeviceGroupList(entry.ID);   

                // A computer with Guid "X" maps to <ListsDir>\Devices\X.deviceInfo.xml.
                string path = Path.Combine(ContentFileSystem.ListsDir, @"Devices\" + entry.Guid + ".deviceInfo.xml");
                SerializeList(path, deviceInfo,true);
                // Integer percent. After 3 of 7 computers this is 300 / 7 = 42. The body runs only
                // when Count > 0, so the division never sees zero.
                Progress.Percent(100 * (++current) / computers.Count);
            }

            fileDeleter.DeleteUnprotectedFiles();
        }

        private List<SDGroup> BuildDeviceGroupList(int computerIdn)
        {
            List<string> guids = null;
            List<SDGroup> sdList = new List<SDGroup>();
            // A computer in no group gets null rather than an empty list.
            if (!DeviceGroupSerializer.DeviceToGroupMap.TryGetValue(computerIdn, out guids))
            {
                //This isn't a device in a device group
                return null;
            }

            foreach (string g in guids)
            {
                sdList.Add(new SDGroup { guid = g, hash = HashCalculator.GetHashForSingleFile(DeviceGroupSerializer.GetDeviceGroupContentPath(g), HashType.MD5) });
            }            

            return sdList;
        }

        private List<SD> BuildDeviceContentList(SDEntry entry)
        {
            List<StateDefAssoc> assocs = StateDefAssoc.GetAssociationsForMachine(entry.ID);
            List<SD> subList = new List<SD>();

            foreach (StateDefAssoc assoc in assocs)
            {
                SD sd = new SD { guid = assoc.ContentGuid, type = assoc.ContentType, subtype = (int)assoc.SubType, actionType = assoc.ActionType};
                subList.Add(sd);
            }

            return subList;
        }

        private List<SDQuery> BuildDeviceQueryList(int computerIdn)
        {
            // Selects type-1 queries targeted at this computer through ScheduledQueriesTemp. The
            // order by Guid keeps the list order stable, so an unchanged set serializes to the
            // same bytes and the write is skipped.
            string queryList = "Select distinct q.Query_Idn, q.Guid from query q, ScheduledQueriesTemp t where Query_Type = 1 AND q.Query_Idn = t.Query_Idn And t.Target_Idn = ? order by q.Guid";
            List<SDQuery> qlist = DB.Load<SDQuery>(queryList, DBLoadSaveLevel.LoadImmutable, computerIdn);

            //Compute hashes
            foreach (SDQuery q in qlist)
            {
                string path = QuerySerializer.GetQueryContentPath(q.guid);
                q.hashAssociatedContent = HashCalculator.GetHashForSingleFile(path, HashType.MD5);

                // A query whose hash is empty is reported but still kept in the list.
                if (string.IsNullOrEmpty(q.hashAssociatedContent))
                {
                    Progress.Error(PBResources.Event_FailedToCalculateHashForQuery, path);
                }
            }

            return qlist;
        }
    }
}
