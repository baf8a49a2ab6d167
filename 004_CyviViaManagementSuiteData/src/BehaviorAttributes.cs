using System;
using CyviVia.ManagementSuite.KeyValue;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    /// <summary>
    /// This attribute is intended to make an enumeration embedded into an agent behavior can be translated into an string. 
    /// This attribute is put into the enumeration itself, so-there are more than one enumeration in an agent behavior, 
    /// the corresponding enumeration should have this attribute in itself.
    /// </summary>
    public class BehaviorStringEnum : Attribute
    {
        public string StringVal = "";
    }

    /// <summary>
    /// Attribute carrying a pair name for a behavior member.
    /// </summary>
    public class BehaviorPair : Attribute
    {
        public string PairName = "";
    }

    /// <summary>
    /// Attribute carrying the value held in UpgradeIfPairIsMissing for a behavior member.
    /// </summary>
    public class BehaviorPairInclude : Attribute
    {
        public string UpgradeIfPairIsMissing = "";
    }
}
