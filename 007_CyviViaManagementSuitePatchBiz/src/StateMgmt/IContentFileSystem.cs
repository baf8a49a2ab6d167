/*
 * Keeps timestamped content in two scopes: global content is keyed by name, and per-machine
 * content is keyed by device ID. Callers pass their own UTC date to learn whether the stored copy
 * is older, or read its UTC modification time.
 */
using System;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.XML;
using Quamenia.ManagementSuite.Telemetry;
using CyviVia.ManagementSuite.PatchBiz.PatchTelemetry;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    public interface IContentFileSystem
    {

        // Only used for definitions.
        void SetGlobalContent(string name, string contents, DateTime dateTimeToSet);

        // Only used for STATUS.xml files.
        void SetPerMachineContent(string deviceId, string contents, DateTime dateTimeToSet);
        /// <summary>
        /// The caller's date is expected in UTC and is compared against the stored global content's
        /// time.
        /// </summary>
        bool IsGlobalContentOlder(string name, DateTime utcDateOfYourContent);
        bool IsPerMachineContentOlder(string deviceId, DateTime utcDateOfYourContent);
        DateTime GetGlobalContentModTimeUtc(string name);
        DateTime GetPerMachineContentModTimeUtc(string deviceId);
    }
}
