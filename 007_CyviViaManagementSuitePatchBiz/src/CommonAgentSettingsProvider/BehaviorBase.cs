using System;
using System.Globalization;
using System.Reflection;
using CyviVia.ManagementSuite.Data;

namespace CommonAgentSettingsProvider
{
    /// <summary>
    /// Moves an object's [BehaviorPair] properties to and from a behaviour's name/value pairs. A
    /// property is kept under "prefix_Name" (its PairName if it gives one; just Name when the prefix
    /// is empty); a [BehaviorPairInclude] property is an object whose own pairs go under
    /// "prefix_Name". An enum value marked [BehaviorStringEnum] is kept as its text, other enum values by number.
    /// </summary>
    public static class BehaviorBase
    {
        static string Key(string prefix, string name)
        {
            return string.IsNullOrEmpty(prefix) ? name : prefix + "_" + name;
        }

        static string PairName(PropertyInfo p)
        {
            BehaviorPair attr = (BehaviorPair)Attribute.GetCustomAttribute(p, typeof(BehaviorPair));
            return attr != null && !string.IsNullOrEmpty(attr.PairName) ? attr.PairName : p.Name;
        }

        public static void SaveBehaviorPairs(EAgentBehavior ab, object item, string prefix)
        {
            foreach (PropertyInfo p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (Attribute.IsDefined(p, typeof(BehaviorPairInclude)))
                {
                    object inner = p.GetValue(item, null);
                    if (inner != null)
                        SaveBehaviorPairs(ab, inner, Key(prefix, p.Name));
                }
                else if (Attribute.IsDefined(p, typeof(BehaviorPair)) && p.CanRead)
                {
                    ab.AddPair(Key(prefix, PairName(p)), ToPairValue(p.GetValue(item, null)));
                }
            }
        }

        public static void LoadBehaviorPairs(EAgentBehavior ab, object item, string prefix)
        {
            foreach (PropertyInfo p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (Attribute.IsDefined(p, typeof(BehaviorPairInclude)))
                {
                    object inner = p.GetValue(item, null);
                    if (inner != null)
                        LoadBehaviorPairs(ab, inner, Key(prefix, p.Name));
                }
                else if (Attribute.IsDefined(p, typeof(BehaviorPair)) && p.CanWrite)
                {
                    string value = ab.GetValue(Key(prefix, PairName(p)));
                    if (value != null)
                        p.SetValue(item, FromPairValue(value, p.PropertyType), null);
                }
            }
        }

        /// <summary>Fills the object from the pairs of the default behaviour of the given type, if there is one.</summary>
        public static void LoadObjectFromDefault(int behaviorType, string prefix, object item)
        {
            string guid = EAgentBehavior.GetDefaultBehaviorID(behaviorType);
            if (string.IsNullOrEmpty(guid))
                return;
            AgentBehavior ab = AgentBehavior.FindWithGuid(behaviorType, guid);
            if (ab != null)
                LoadBehaviorPairs(ab, item, prefix);
        }

        static string ToPairValue(object value)
        {
            if (value == null)
                return "";
            if (value is bool)
                return ((bool)value) ? "true" : "false";
            if (value is Enum)
            {
                FieldInfo field = value.GetType().GetField(value.ToString());
                BehaviorStringEnum text = field == null ? null : (BehaviorStringEnum)Attribute.GetCustomAttribute(field, typeof(BehaviorStringEnum));
                return text != null ? text.StringVal : Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
            }
            if (value is DateTime)
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static object FromPairValue(string value, Type type)
        {
            if (type == typeof(string))
                return value;
            if (type == typeof(bool))
                return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
            if (type.IsEnum)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    BehaviorStringEnum text = (BehaviorStringEnum)Attribute.GetCustomAttribute(field, typeof(BehaviorStringEnum));
                    if (text != null && string.Equals(text.StringVal, value, StringComparison.OrdinalIgnoreCase))
                        return field.GetValue(null);
                }
                return Enum.Parse(type, value, true);
            }
            if (type == typeof(DateTime))
                return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// An agent behaviour whose settings are its name/value pairs and its [BehaviorPair]
    /// properties; TGroup is the custom group its behaviours are kept in.
    /// </summary>
    public abstract class BehaviorBase<T, TGroup> : AgentBehavior
        where T : BehaviorBase<T, TGroup>
        where TGroup : EAgentBehaviorBaseGroup
    {
        /// <summary>The behaviour type number of this kind of behaviour.</summary>
        protected abstract int __BehaviorType { get; }

        protected BehaviorBase()
        {
            BehaviorType = __BehaviorType;
        }

        protected override void OnSerializeBehaviorXML()
        {
            BehaviorBase.SaveBehaviorPairs(this, this, "");
            base.OnSerializeBehaviorXML();
        }

        protected override void OnDeserializeBehaviorXML()
        {
            base.OnDeserializeBehaviorXML();
            BehaviorBase.LoadBehaviorPairs(this, this, "");
        }
    }
}
