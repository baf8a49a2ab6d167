/*
 * Models one application found on a machine at risk, holding the patches that would close its
 * vulnerabilities and deriving its overall risk and its semicolon-joined patch and vulnerability
 * lists from them. Machine details are read through the owning MachineAtRisk. Equality compares
 * only the application name, so the same application on different machines counts as equal in sets
 * and Distinct.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CyviVia.ManagementSuite.PatchBiz.PredictivePatching
{
    public class ApplicationAtRisk : IEquatable<ApplicationAtRisk>
    {
        public int? MachineId
        {
            get { return MachineAtRisk.MachineId; }
        }

        public string MachineName
        {
            get { return MachineAtRisk.MachineName; }
        }

        public string FileName { get; private set; }

        public string ApplicationName { get; private set; }

        /// <summary>
        /// Highest risk among the patches by enum order, so a Medium and a Critical patch give
        /// Critical; Unknown when there are no patches.
        /// </summary>
        public RiskProbabilityFactor RiskFactor
        {
            get
            {
                if (!Patches.Any())
                {
                    return RiskProbabilityFactor.Unknown;
                }

                return Patches.Max(p => p.RiskFactor);
            }
        }

        public int NoOfUnpatchedMachines { get; set; }

        /// <summary>
        /// Distinct patch names joined with ";", so names A, B, A give "A;B". The empty check is
        /// needed because Aggregate without a seed throws on an empty sequence.
        /// </summary>
        public string PatchNames
        {
            get
            {
                if (!Patches.Any())
                {
                    return string.Empty;
                }

                return Patches.Select(p => p.PatchName).Distinct().Aggregate((c, n) => c + ";" + n);
            }
        }

        public string VulIDs
        {
            get
            {
                if (!Patches.Any())
                {
                    return string.Empty;
                }

                return Patches.Select(p => p.Vul_ID).Distinct().Aggregate((c, n) => c + ";" + n);
            }
        }
 
        public List<ApplicationPatch> Patches { get; private set; }

        public MachineAtRisk MachineAtRisk { get; private set; }

        /// <summary>
        /// Expects the reader positioned on a row; column 2 supplies the file name, which stays
        /// null when that column is DBNull. Patches starts empty for callers to fill.
        /// </summary>
        public ApplicationAtRisk(IDataReader dataReader, MachineAtRisk machineAtRisk, string applicationName)
        {
            Patches = new List<ApplicationPatch>();
            MachineAtRisk = machineAtRisk;
            ApplicationName = applicationName;

            if (!dataReader.IsDBNull(2))
            {
                FileName = dataReader.GetString(2);
            }
        }

        public override int GetHashCode()
        {
            return ApplicationName.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (this == obj)
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals(obj as ApplicationAtRisk);
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison of ApplicationName; MachineAtRisk and the patches are
        /// ignored.
        /// </summary>
        public bool Equals(ApplicationAtRisk other)
        {
            if (other == null)
            {
                return false;
            }

            return string.Equals(ApplicationName, other.ApplicationName);
        }

        public enum RiskProbabilityFactor
        {
            Unknown = 0,
            Medium = 1,
            High = 2,
            Critical = 3
        }
    }
}
