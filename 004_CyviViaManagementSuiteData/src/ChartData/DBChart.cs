/*
 * Describes one chart on a dashboard by the assembly and class of its data provider plus a
 * settings list, and creates that provider on demand. The chart and its provider share one
 * NameValueList, so settings written through the extension methods below are what the chart
 * serializes. BeforeExport copies the settings into a plain list for XML, and AfterImport copies
 * them back. CalculateUniqueID picks an ID that no other chart of the dashboard uses. The
 * extension methods read and write choices such as scope and title from the provider's settings.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data.ChartData
{
    public static class IChartDataProviderExtension
    {
        public static bool Get_UseDashboardSettings(this IChartDataProvider provider)
        {
            // Defaults to true when the setting is absent, so a new chart follows the dashboard's
            // scope.
            return provider.Settings.GetSettingBool("UseDefaultTypeAndFilter", true);
        }

        public static void Set_UseDashboardSettings(this IChartDataProvider provider, bool value)
        {
            provider.Settings.AddSetting("UseDefaultTypeAndFilter", value);
        }

        public static int Get_ScopeIdn(this IChartDataProvider provider)
        {
            // The chart's own scopeIdn is used only when dashboard settings are off and that
            // setting exists. Otherwise the dashboard's current scope is used, or 0 when there is
            // no dashboard helper.
            if(provider.Get_UseDashboardSettings() || !provider.Settings.ContainsSetting("scopeIdn"))
            {
                if (provider.DashboardHelper != null)
                    return provider.DashboardHelper.CurrentScopeIdn;
                else
                    return 0;
            }

            return provider.Settings.GetSettingInt("scopeIdn", 0);
        }

        public static void Set_ScopeIdn(this IChartDataProvider provider, int value)
        {
            provider.Settings.AddSetting("scopeIdn", value);
        }

		public static string Get_CustomTitle(this IChartDataProvider provider)
        {
            return provider.Settings.GetSetting("title", "");
        }
        public static void Set_CustomTitle(this IChartDataProvider provider, string value)
        {
            // A null or empty title removes the setting, so Get_CustomTitle then returns an empty
            // string.
            if (string.IsNullOrEmpty(value))
                provider.Settings.RemoveSetting("title");
            else
                provider.Settings.AddSetting("title", value);
        }

        public static string Get_ScopeName(this IChartDataProvider provider)
        {
            int scopeIdn = provider.Get_ScopeIdn();
            // Scope 0 means all scopes. A scope missing from the user's cached allowed list falls
            // back to its number as text, for example "42".
            if (scopeIdn == 0)
                return CyviVia.ManagementSuite.Data.DataStrings.TextAllScopes;

            Scope2 scope;
            if(CyviVia.ManagementSuite.Data.Scope2.GetUserAllowedScopesCached().TryGetValue(scopeIdn, out scope))
                return scope.Name;

            return scopeIdn.ToString();
        }
    }

    [Serializable]
	public class DBChart :ISerializeCallbacks
    {
        public string Assembly; //"CyviVia.ManagementSuite.ChartData"
        public string Classname; //"CyviVia.ManagementSuite.Data.ChartData.DeviceCountByComputerType"

        public string ID;
        /// <summary>
        /// if Default is true, it should be loaded by default
        /// </summary>
        public bool Default;

        /// <summary>
        /// Left out of binary serialization; the Provider getter rebuilds it lazily.
        /// </summary>
        [NonSerialized]
        IChartDataProvider _provider;
        /// <summary>
        /// Written as the XML element Settings in place of the XmlIgnore'd NameValueList.
        /// BeforeExport fills it and AfterImport reads it back.
        /// </summary>
        [NonSerialized, XmlElement("Settings")]
        public List<NameValuePair> __SettingsAsList;

        [XmlIgnore]
        public NameValueList Settings = new NameValueList();

        public DBChart()
        {
        }

        public DBChart(IChartDataProvider provider)
            : this()
        {
            this.Provider = provider;
        }

        public DBChart(string assembly, string classname, bool isDefault)
            : this()
        {
            this.Assembly = assembly;
            this.Classname = classname;
            this.Default = isDefault;
        }

        [XmlIgnore]
        public IChartDataProvider Provider
        {
            get
            {
                // Creates the provider from Assembly and Classname on first access. If the created
                // object is not an IChartDataProvider, null is returned and creation is tried
                // again on the next access. The provider receives this chart's ID and the same
                // Settings instance, so a change made by either side is seen by both.
                if(_provider == null)
                {
                    ObjectHandle handle = AssemblyHelper.CreateInstance(Assembly, Classname);
                    _provider = handle.Unwrap() as IChartDataProvider;
                    if(_provider != null)
                    {
                        _provider.ChartID = this.ID;
                        _provider.Settings = this.Settings;
                    }
                }
                return _provider;
            }
            set
            {
                // Records the assembly file name without extension and the full type name so the
                // getter can recreate the provider after deserialization. A null value throws
                // NullReferenceException at GetType.
                _provider = value;
                Assembly = Path.GetFileNameWithoutExtension(_provider.GetType().Assembly.Location);
                Classname = _provider.GetType().ToString();
                this.Settings = _provider.Settings;
            }
        }

        public void BeforeExport()
        {
            if (Settings == null)
                this.__SettingsAsList = null;
            else
                this.__SettingsAsList = Settings.SettingsAsList;
        }

        public void AfterImport()
        {
            // Pairs are added onto any existing Settings. Nothing happens when the list was not
            // deserialized.
            if (__SettingsAsList != null)
            {
                if (Settings == null)
                    Settings = new NameValueList();
                foreach (var kvp in __SettingsAsList)
                {
                    Settings.Add(kvp);
                }
            }
        }

        /// <summary>
        /// Calculate unique ID, must be unique with a dashboard.
        /// Also needs to pass RegexPatterns.AlphaNumOrUnderscorePattern
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public string CalculateUniqueID(EDashboard parent)
        {
            // Candidate IDs have the form count.hash. An existing ID is tried first and then
            // cleared, with count set so the next try is "0.hash". Clearing the ID also keeps the
            // chart from matching its own entry in parent.Charts. Example with hash 123: ID "abc"
            // is taken, so "0.123" is tried, then "1.123", and so on until an unused one is found.
            int startHash = this.GetHashCode();
            int count = 0;
            while (true)
            {
                string tryID = string.Format("{0}.{1}", count, startHash);
                if (!string.IsNullOrEmpty(this.ID))
                {
                    tryID = this.ID;
                    --count;
                    this.ID = null;
                }
                bool found = false;
                if(parent != null && parent.Charts != null)
                {
                    foreach (var chart in parent.Charts)
                    {
                        if (String.Compare(chart.ID, tryID) == 0)
                        {
                            found = true;
                        }
                    }
                }
                if(!found)
                {
                    // Also sets the provider's ChartID, which creates the provider if it does not
                    // exist yet.
                    Provider.ChartID = this.ID = tryID;
                    return tryID;
                }
                ++count;
            }
        }
    }
}
