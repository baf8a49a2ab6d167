/*
 * Collects the patch download settings into a dictionary of string keys and values and reports it
 * as one telemetry event. SendTelemetryData starts from the settings built by GatherData, which
 * reads PatchSources.Sources and FilterDefinition.Definitions through the smaller helpers. It then
 * adds a ScheduledTask flag and, for a scheduled run, the task's schedule via GetScheduledTaskInfo
 * before calling Telemetry.TrackEvent. Every key is added with Dictionary.Add, so keys from
 * GatherData and from the schedule must stay distinct or the call throws before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.ManagementSuite.SoftwareDistribution.Apm;
using Quamenia.ManagementSuite.Telemetry;

namespace CyviVia.ManagementSuite.PatchBiz.PatchTelemetry
{
    /// <summary>
    /// Class for sending Patch Manager Download telemetry
    /// </summary>
    public class PatchDownloadTelemetry : IPatchTelemetry
    {
        #region TrackEvent
        /// <summary>
        /// Sends telemetry
        /// </summary>
        /// <param name="component">Telemetry component</param>
        /// <param name="functionality">Telemetry functionality</param>
        /// <param name="functionalityAction">Enum representing the action taken</param>
        /// <param name="data">Patch download scheduled task ID. Can be null.</param>
        public void SendTelemetryData(Quamenia.ManagementSuite.Telemetry.Telemetry.Component component, Quamenia.ManagementSuite.Telemetry.Telemetry.Functionality functionality,
                                        Quamenia.ManagementSuite.Telemetry.Telemetry.FunctionalityAction functionalityAction, object data)
        {
            // The settings are gathered on each call rather than cached, so the event reflects the
            // configuration at the moment it is sent.
            Dictionary<string, string> dataDictionary = GatherData();

            if (data != null)
            {
                // A non-null data value must be a boxed int; any other type makes this unboxing
                // throw InvalidCastException and no event is sent.
                int taskId = (int)data;
                dataDictionary.Add("ScheduledTask", "true");
                GetScheduledTaskInfo(taskId, ref dataDictionary);
            }
            else
            {
                // Unscheduled downloads carry only this flag, without the RepeatInterval, Daily,
                // Hourly, Weekly and Monthly keys.
                dataDictionary.Add("ScheduledTask", "false");
            }

            Quamenia.ManagementSuite.Telemetry.Telemetry.TrackEvent(component, functionality, functionalityAction, dataDictionary);
        }

        /// <summary>
        /// Adds the schedule of the patch download task
        /// </summary>
        /// <param name="taskID">Patch download scheduled task ID</param>
        /// <param name="data">Telemetry data to add to</param>
        private void GetScheduledTaskInfo(int taskID, ref Dictionary<string, string> data)
        {
            // The task record is loaded by ID and wrapped in the business Task type, whose
            // properties supply the schedule values below.
            ETask eTask = ETask.Find(taskID);
            CyviVia.ManagementSuite.SoftwareDistribution.Business.Task task = new CyviVia.ManagementSuite.SoftwareDistribution.Business.Task(eTask);

            // A one-off task reports "0" rather than its stored interval, so RepeatInterval is
            // present in every scheduled event and nonzero only for recurring ones.
            if (task.Recurring)
            {
                data.Add("RepeatInterval", task.RepeatInterval.ToString());
            }
            else
            {
                data.Add("RepeatInterval", "0");
            }

            // The four frequency values are written whether or not the task recurs, each in its
            // property's own ToString form.
            data.Add("Daily", task.Daily.ToString());
            data.Add("Hourly", task.Hourly.ToString());
            data.Add("Weekly", task.Weekly.ToString());
            data.Add("Monthly", task.Monthly.ToString());
        }
        #endregion

        #region GatherData
        /// <summary>
        /// Gathers data specific to Download telemetry
        /// </summary>
        private Dictionary<string, string> GatherData()
        {
            // Flags are written as lowercase "true" or "false" to match the ScheduledTask values;
            // the GroupPatchesByLanguage key takes its value from GroupPatchesByLangVendor.
            Dictionary<string, string> dataDictionary = new Dictionary<string, string>
            {
                {"AutoDownload", PatchSources.Sources.AutoDownload ? "true" : "false"},
                {"AutoDownloadDetectedOnly", PatchSources.Sources.AutoDownloadDetectedOnly ? "true" : "false"},
                {"GroupPatchesByLanguage", PatchSources.Sources.GroupPatchesByLangVendor ? "true" : "false"},
                {"DeleteOrphanPatches", PatchSources.Sources.DeleteOrphanPatches ? "true" : "false"},
                {"MaxPatchAgeToKeep", PatchSources.Sources.MaxPatchAgeToKeep.ToString()},
                {"UseProxyServer", PatchSources.Sources.UseProxyServer ? "true" : "false"},
                {"Sources", GetPatchSources()},
                {"Languages", GetPatchLanguages()},
                {"SourceSite", GetSelectedSourceSite()},
                {"PatchFilters", GetPatchFilters()},
                {"AutoStatus", PatchSources.Sources.AutoStatus.ToString()}
            };

            return dataDictionary;
        }

        /// <summary>
        /// Gets a string of available enabled patch sources
        /// </summary>
        private string GetPatchSources()
        {
            List<string> patchSources = new List<string>();

            // Only enabled sources count, and their descriptions are comma-joined in list order:
            // enabled sources A and B give "A,B", and none enabled gives an empty string.
            foreach (var patchSource in PatchSources.Sources.GetPatchSourcesAsList())
            {
                if (patchSource.Enabled)
                {
                    patchSources.Add(patchSource.Description);
                }
            }

            return string.Join(",", patchSources);
        }

        /// <summary>
        /// Gets a string of enabled patch languages
        /// </summary>
        private string GetPatchLanguages()
        {
            List<string> patchLanguages = new List<string>();

            // Same scheme as the sources: enabled language names are joined by commas, giving an
            // empty string when none is enabled.
            foreach (PatchLanguage patchLanguage in PatchSources.Sources.PatchLanguages)
            {
                if (patchLanguage.Enabled)
                {
                    patchLanguages.Add(patchLanguage.LanguageName);
                }
            }

            return string.Join(",", patchLanguages);
        }

        /// <summary>
        /// Gets the enabled source site, which is used for metabase updates
        /// </summary>
        private string GetSelectedSourceSite()
        {
            // Returns the description of the first enabled site only; later enabled sites are not
            // reported, and an empty string means none is enabled.
            foreach (var sourceSite in PatchSources.Sources.VulnerabilitySites)
            {
                if (sourceSite.Enabled)
                {
                    return sourceSite.Description;
                }
            }

            return "";
        }

        /// <summary>
        /// Gets a string of patch filters (GUIDs)
        /// </summary>
        private string GetPatchFilters()
        {
            List<string> filters = new List<string>();

            // Unlike sources and languages, every defined filter's GUID is reported, with no
            // enabled check.
            foreach (var filter in FilterDefinition.Definitions)
            {
                filters.Add(filter.GUID);
            }

            return string.Join(",", filters);
        }
        #endregion

    }
}
