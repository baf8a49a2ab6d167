using System;

namespace CyviVia.ManagementSuite.Data.Variables
{
    /// <summary>
    /// A variable of the Variables table: its default value and, where an agent behavior overrides
    /// it, the override.
    /// </summary>
    [Serializable]
    public class Variable
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public VariableType Type { get; set; }
        public string DefaultValue { get; set; }
        public string OverrideValue { get; set; }
        public bool IsReadOnly { get; set; }
    }
}
