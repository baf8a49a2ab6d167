namespace CyviVia.ManagementSuite.PatchBiz.PatchTelemetry
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quamenia.ManagementSuite.Telemetry;

    public class PatchFilteringTelemetry : IPatchTelemetry
    {
        private FilterDefinition _filterDefinition;
        private Telemetry.Functionality _functionality;
        private Telemetry.FunctionalityAction _functionalityAction;

        /// <summary>
        /// Sends telemetry data about filter usage and creation time
        /// </summary>
        /// <param name="component"></param>
        /// <param name="functionality"></param>
        /// <param name="functionalityAction"></param>
        /// <param name="filter"></param>
        public void SendTelemetryData(
             Telemetry.Component component, 
             Telemetry.Functionality functionality,
             Telemetry.FunctionalityAction functionalityAction, 
             object filter)
        {
            // The filter object and the action are kept in fields because the send helpers read
            // them rather than taking parameters. Every path below reads the filter's members.
            this._filterDefinition = filter as FilterDefinition;
            _functionality = functionality;
            _functionalityAction = functionalityAction;

            // Actions other than saved, updated or deleted send nothing. The component argument is
            // not used, and every event is tracked under PatchEvaluation.
            switch (functionalityAction)
            {
                case Telemetry.FunctionalityAction.AddFilter:
                case Telemetry.FunctionalityAction.UpdateFilter:
                    this.SendFilterTelemetry();
                    break;
                case Telemetry.FunctionalityAction.DeleteFilter:
                    this.SendDeleteFilterTelemetry();
                    break;
            }          
        }

        /// <summary>
        /// Gathers data and send telemetry about a filter when creationg or updated
        /// </summary>
        private void SendFilterTelemetry()
        {
            Dictionary<string, string> dataDictionary = this.GatherFilterData();
            Telemetry.TrackEvent(Telemetry.Component.PatchEvaluation, this._functionality, this._functionalityAction, dataDictionary);
        }

        /// <summary>
        /// Sends our telemetry events for when a filter is deleted
        /// </summary>
        private void SendDeleteFilterTelemetry()
        {
            // A delete reports only the identity, so the filter's selections are not read.
            Dictionary<string, string> dataDictionary = new Dictionary<string, string>
            {
                { "UID", this._filterDefinition.GUID },
                { "Name", this._filterDefinition.FilterName }
            };

            Telemetry.TrackEvent(Telemetry.Component.PatchEvaluation, this._functionality, this._functionalityAction, dataDictionary);
        }

        /// <summary>
        /// Grabs the a filters data and stores it in a Dictioanry<string,string> with its respective key
        /// </summary>
        /// <returns> Returns a Dictionary with our parsed filter data</returns>
        private Dictionary<string, string> GatherFilterData()
        {
            // Every value is a string, so booleans are written as lower-case "true"/"false". The
            // key names are what the receiving side sees, so renaming a key changes the reported
            // data.
            var filterData = new Dictionary<string, string>
            {
                { "UID", this._filterDefinition.GUID },
                { "Name", this._filterDefinition.FilterName },
                { "OSCount", this._filterDefinition.PlatformsIDs.Count().ToString() },
                { "GroupsCount", this._filterDefinition.GroupsIDs.Count.ToString() },
                { "RolloutProjectsCount", this._filterDefinition.WorkFlowsIDs.Count.ToString() },
                { "WindowsProductsCount", this._filterDefinition.CalvavexProductsIDs.Count.ToString() },
                { "NonWindowsProductsCount", this._filterDefinition.NonCalvavexProductsIDs.Count.ToString() },
                { "IsPatchTuesday", this._filterDefinition.AddToPatchTuesday ? "true" : "false" },
                { "DelayedPatchTuesday", this._filterDefinition.DelayedPatchTuesday ? "true" : "false" },
                { "DelayPatchTuesday", this._filterDefinition.DelayPatchTuesday.ToString() },
                { "WindowsPlatformSelected", this.IsOperatingSystemSelected(FiltrableOS.Windows) },
                { "LinuxPLatformSelected", this.IsOperatingSystemSelected(FiltrableOS.Linux) },
                { "MacPlatformSelected", this.IsOperatingSystemSelected(FiltrableOS.Mac) },
                { "WindowsSecurityPatchesSeverities", this.GetWindowsSeverityLevels(Vulnerability.VulnerabilitySeverityType.Security) },
                { "WindowsNonSecurityPatchesSeverities,", this.GetWindowsSeverityLevels(Vulnerability.VulnerabilitySeverityType.NonSecurity) },
                { "WindowsServicePackPatches", this.IsWindowsServicePackSelected() },
                { "LinuxSeverityLevels", this.GetNonWindowsSeverityLevels(FiltrableOS.Linux) },
                { "MacSeveritylevels", this.GetNonWindowsSeverityLevels(FiltrableOS.Mac) },
            };

            return filterData;
        }

        /// <summary>
        /// This method is for windows Service packs, since the UI only allows them to be selected if "security" is selected
        /// I added this method to detect if service packs is checked or not, so once a user selects windows, we know what our service pack 
        /// status is long away. We could send the security status but we dont show the test as true or false, so sending that data would be confusing.
        /// </summary>
        /// <returns>This method returns a string, since Enums on the backend arent being used :(</returns>
        private string IsWindowsServicePackSelected()
        {
            // Service packs are stored as a Windows severity entry whose type is NA. Finding any
            // such entry reports service packs as selected, whatever levels it holds.
            if (this._filterDefinition.Severities.Exists(s => s.SeverityTypeAndLevels.type == Vulnerability.VulnerabilitySeverityType.NA))
            {
                return "true";
            }
            return "false";
        }

        /// <summary>
        /// iterates a file definition to see if a platform is selected
        /// </summary>
        /// <param name="os">the OS you want to check if its selected</param>
        /// <returns></returns>
        private string IsOperatingSystemSelected(FiltrableOS os)
        {
            var platformsIDs = new List<string>();
            // Linux has no single entry in the platform table. It is taken as every platform group
            // whose key is neither the Mac nor the Windows friendly name, so any new non-Mac,
            // non-Windows group counts as Linux.
            if (os == FiltrableOS.Linux)
            {
                foreach (var p in PatchDataImporter.Platforms.Keys)
                {
                    if (p == FiltrableOS.Mac.ToFriendlyString() || p == FiltrableOS.Windows.ToFriendlyString())
                    {
                        continue;
                    }

                    foreach (var pltfm in PatchDataImporter.Platforms[p].Platforms)
                    {
                        platformsIDs.Add(pltfm.Prefix.ToUpper());
                    }
                }
            }
            else
            {
                // For Windows and Mac the friendly name must be a key in the platform table, or
                // the indexer throws.
                foreach (var p in PatchDataImporter.Platforms[os.ToFriendlyString()].Platforms)
                {
                    platformsIDs.Add(p.Prefix.ToUpper());
                }
            }

            // The filter stores platform IDs as upper-case prefixes, so the candidate prefixes are
            // upper-cased before comparing. Any single shared prefix marks the whole OS family as
            // selected.
            return platformsIDs.Intersect(this._filterDefinition.PlatformsIDs).Any() ? "true" : "false";
        }

        /// <summary>
        /// Iterates a file definition to see if a windows severity type is selected
        /// </summary>
        /// <param name="type">The Type to check if selected</param>
        /// <returns></returns>
        private bool IsWindowsSecurityTypeSelected(Vulnerability.VulnerabilitySeverityType type)
        {
            foreach (var s in this._filterDefinition.Severities)
            {
                if (s.SeverityTypeAndLevels.type == type)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This method returns all the selected security levels for windows, we cant use an Enums cause out backend doesnt support it so we return a string
        /// </summary>
        /// <param name="severityType">the type of patch, either security or non secuirty</param>
        /// <returns>A string with all the security levels selected for a particular type of security patch type</returns>
        private string GetWindowsSeverityLevels(Vulnerability.VulnerabilitySeverityType severityType)
        {
            if (!this.IsWindowsSecurityTypeSelected(severityType))
            {
                // "NA" separates "type not selected" from a selected type with no levels, which
                // joins to an empty string.
                return "NA";
            }

            // Only the first entry of the requested type is reported. The guard above ensures Find
            // returns an entry here.
            var result = this._filterDefinition.Severities.Find(s => s.SeverityTypeAndLevels.type == severityType);
            // The levels are joined in stored order with no spaces. For example, levels 1 and 3
            // give "1,3", and an entry with no levels gives an empty string rather than "NA".
            string levels = string.Join(",", result.SeverityTypeAndLevels.levels);
            return levels;
        }

        /// <summary>
        /// This method checks what severity level is selected for mac and linux
        /// </summary>
        /// <param name="os">This should either be mac, or linux</param>
        /// <returns>Returns a string with all the severity levesl for non windows patches</returns>
        private string GetNonWindowsSeverityLevels(FiltrableOS os)
        {
            // Windows severities are reported per type by GetWindowsSeverityLevels, so this method
            // gives no value for Windows.
            if (os == FiltrableOS.Windows)
            {
                return string.Empty;
            }

            foreach (var s in this._filterDefinition.Severities)
            {
                // Only the first severity entry matching the OS is reported. "NA" means the OS has
                // no severity entry.
                if (s.OS == os)
                {
                    return string.Join(",", s.SeverityTypeAndLevels.levels);
                }
            }

            return "NA";
        }
    }
}
