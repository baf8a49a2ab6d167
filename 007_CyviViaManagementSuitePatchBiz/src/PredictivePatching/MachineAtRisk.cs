/*
 * Groups the applications at risk on one machine and summarises them as counts of applications per
 * risk level and a flattened list of all their patches, all recomputed from AppsAtRisk on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviVia.ManagementSuite.PatchBiz.PredictivePatching
{
    public class MachineAtRisk
    {
        public int? MachineId { get; }

        public string MachineName { get; }

        public string Owner { get; }

        /// <summary>
        /// An application counts here if any of its patches is Critical, so one with both Critical
        /// and High patches is counted by this and by AppsWithHighRisk.
        /// </summary>
        public int AppsWithCriticalRisk
        {
            get { return AppsAtRisk.Count(a => a.Patches.Any(p => p.RiskFactor == ApplicationAtRisk.RiskProbabilityFactor.Critical)); }
        }

        public int AppsWithHighRisk
        {
            get { return AppsAtRisk.Count(a => a.Patches.Any(p => p.RiskFactor == ApplicationAtRisk.RiskProbabilityFactor.High)); }
        }

        public int AppsWithMediumRisk
        {
            get { return AppsAtRisk.Count(a => a.Patches.Any(p => p.RiskFactor == ApplicationAtRisk.RiskProbabilityFactor.Medium)); }
        }

        public List<ApplicationAtRisk> AppsAtRisk { get; private set; }

        /// <summary>
        /// Builds a new list on each call, so adding to it does not change any application's
        /// patches.
        /// </summary>
        public List<ApplicationPatch> Patches
        {
            get
            {
                return AppsAtRisk.Where(a => a.Patches.Any()).SelectMany(a => a.Patches).ToList();
            }
        }

        public MachineAtRisk(int machineId, string machineName, string owner)
        {
            AppsAtRisk = new List<ApplicationAtRisk>();
            MachineId = machineId;
            MachineName = machineName;
            Owner = owner;
        }
    }
}
