/*
 * Holds a tree of named chart categories, each with its chart definitions. LoadPossibleCharts
 * builds it by reading every matching per-language XML file from the Charts folder and merging
 * each one into a single root. Merge folds subcategories with the same name together recursively
 * and appends charts. GetDefaultCharts then walks the merged tree and collects the charts flagged
 * Default. BeforeExport and AfterImport pass the serialization callbacks down to every subcategory
 * and chart.
 */
using CyviVia.ManagementSuite.Database;
using System;
using System.Collections.Generic;
using System.IO;

namespace CyviVia.ManagementSuite.Data.ChartData
{
    [Serializable]
    public class ChartCategory : ISerializeCallbacks
    {
        public ChartCategory()
        {
        }

        public ChartCategory(string name)
            : this()
        {
            this.Name = name;
        }

        public string Name;

		/// <summary>
		/// Merge matches subcategories by Name. A subcategory with a new name is added by
		/// reference, not copied.
		/// </summary>
		public List<ChartCategory> SubCategories = new List<ChartCategory>();
        public List<DBChart> Charts = new List<DBChart>();

        public void BeforeExport()
        {
            if (SubCategories != null)
                foreach (ChartCategory category in SubCategories)
                    category.BeforeExport();

            if (Charts != null)
                foreach (DBChart chart in Charts)
                    chart.BeforeExport();
        }

        public void AfterImport()
        {
            if (SubCategories != null)
                foreach (ChartCategory category in SubCategories)
                    category.AfterImport();

            if (Charts != null)
                foreach (DBChart chart in Charts)
                    chart.AfterImport();
        }

        /// <summary>
        /// Returns an empty root, never null, when the folder is missing or no file matches. With
        /// language "en" and category All, the filter is "en_*.xml"; with a specific category it is
        /// that enum name in place of the asterisk.
        /// </summary>
        public static ChartCategory LoadPossibleCharts(ChartCategoryEnum category = ChartCategoryEnum.All)
        {
            string lang = LanguageHelper.GetCurrentLanguageSetting();
            string path = DB.LDMainPath;
            // A path starting with the UNC prefix is used as it is; any other path gets the LDMain
            // folder appended before Charts.
            if (!path.StartsWith(@"\\"))
            {
                path = System.IO.Path.Combine(path, "LDMain");
            }

            path = System.IO.Path.Combine(path, "Charts");
            string cat;
            if (category == ChartCategoryEnum.All)
            {
                cat = "*";
            }
            else
            {
                cat = category.ToString();
            }
            string filter = string.Format("{0}_{1}.xml", lang, cat);
            ChartCategory results = new ChartCategory();

            try
            {
                // GetFiles treats the filter as a wildcard pattern. It throws if the folder does
                // not exist, and the catch below handles that.
                string[] xmlFiles = System.IO.Directory.GetFiles(path, filter);
                foreach (string xmlFileName in xmlFiles)
                {
                    using (System.IO.StreamReader sr = System.IO.File.OpenText(xmlFileName))
                    {
                        var cat2 = ObjectCopier.DeserializeObjectFromStream<ChartCategory>(sr);
                        results.Merge(cat2);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception on one file ends the loop, but categories already merged from
                // earlier files stay in results.
                RollingLog.Log(ex.ToString());
            }

            return results;
        }

        public List<DBChart> GetDefaultCharts()
        {
            List<DBChart> charts = new List<DBChart>();
            GetDefaultChartsInternal(charts);
            return charts;
        }

        /// <summary>
        /// Walks depth-first: this category's default charts come first in list order, then those
        /// of each subcategory.
        /// </summary>
        private void GetDefaultChartsInternal(List<DBChart> results)
        {
            foreach (DBChart chart in this.Charts)
            {
                if (chart.Default)
                    results.Add(chart);
            }

            foreach (ChartCategory cat in SubCategories)
            {
                cat.GetDefaultChartsInternal(results);
            }
        }

        /// <summary>
        /// Names are compared with ==, which is ordinal and case-sensitive. For example, merging a
        /// category with subcategory "A" holding chart X into one whose "A" holds Y leaves one "A"
        /// with Y then X. The top-level charts of cat2 are appended after this category's own.
        /// </summary>
        public void Merge(ChartCategory cat2)
        {
            foreach (ChartCategory cat2sub in cat2.SubCategories)
            {
                bool hit = false;
                foreach (ChartCategory cat1sub in this.SubCategories)
                {
                    if (cat1sub.Name == cat2sub.Name)
                    {
                        cat1sub.Merge(cat2sub);
                        hit = true;
                        break;
                    }
                }
                if (!hit)
                    this.SubCategories.Add(cat2sub);
            }
            this.Charts.AddRange(cat2.Charts);
        }
    }
}
