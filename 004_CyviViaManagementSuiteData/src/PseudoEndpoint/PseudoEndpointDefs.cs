/*
 * Loads pseudo-endpoint definitions from every XML file in a pseudoendpoints folder under the
 * LDMain path. It merges them into one list and indexes them by lowercased endpoint string so they
 * can be looked up by URI. The first read of Instance triggers Load, which deserializes each file
 * as a PseudoEndpointDefs and appends its Items, logging and skipping any file that fails, then
 * builds the dictionary. Each PseudoEndpointDef resolves its handler lazily: the first GetMethod
 * read finds the named type through AssemblyCache, looks up the named public method, binds it to
 * PseudoEndpointGetMethodDelegate and caches the delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data.Utils;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data.PseudoEndpoint
{
    public class PseudoEndpointDefs
    {
        /// <summary>
        /// After Load this holds the Items of every file that parsed, concatenated into one list.
        /// </summary>
        public List<PseudoEndpointDef> Items = new List<PseudoEndpointDef>();

        /// <summary>
        /// Set on the first Instance read and never reset by this class, so XML files added to the
        /// folder later are not seen by this process.
        /// </summary>
        private static PseudoEndpointDefs _instance;
        public static PseudoEndpointDefs Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = PseudoEndpointDefs.Load();
                }
                return PseudoEndpointDefs._instance;
            }
        }
        private static PseudoEndpointDefs Load()
        {
            // For example, a non-UNC value D:\Root becomes D:\Root\ldmain\pseudoendpoints, while a
            // UNC value gets only pseudoendpoints appended.
            string basePath = DB.LDMainPath;

            // if we didn't get a UNC path, assume it's a full path to ldmain and just append \ldmain
            if (!basePath.StartsWith(@"\\"))
                basePath = Path.Combine(basePath, "ldmain");

            // add on the pseudoendpoints subfolder
            basePath = Path.Combine(basePath, "pseudoendpoints");

            PseudoEndpointDefs groupDefs = new PseudoEndpointDefs();
            string extension = "*.xml";

            // Directory.GetFiles throws if the folder does not exist, and this call sits outside
            // the try, so that exception propagates out of Instance.
            string[] files = Directory.GetFiles(basePath, extension);
            foreach (string file in files)
            {
                try
                {
                    using (StreamReader sr = File.OpenText(file))
                    {
                        // A file that deserializes to null is skipped without logging, while any
                        // exception from reading or parsing is logged and the loop continues with
                        // the next file.
                        PseudoEndpointDefs fileGroupDef = ObjectCopier.DeserializeObjectFromStream<PseudoEndpointDefs>(sr);
                        if (fileGroupDef != null)
                        {
                            groupDefs.Items.AddRange(fileGroupDef.Items);
                        }
                    }
                }
                catch (Exception e)
                {
                    RollingLog.Log(e.ToString());
                }
            }
            // Runs after all files are merged, so when two entries share an endpoint (ignoring
            // case) the one later in Items wins.
            groupDefs.InitializeGetterDictionary();
            return groupDefs;
        }

        private Dictionary<string, PseudoEndpointDef> _defDictionary = new Dictionary<string, PseudoEndpointDef>();
        private void InitializeGetterDictionary()
        {
            _defDictionary = new Dictionary<string, PseudoEndpointDef>();
            foreach (var item in this.Items)
            {
                // Keys are lowercased so lookups ignore case, and the indexer overwrites earlier
                // duplicates instead of throwing.
                _defDictionary[item.Endpoint.ToLower()] = item;
            }
        }

        /// <summary>
        /// Attempts to find a pseudo endpoint that matches the uri
        /// </summary>
        /// <param name="uri"></param>
        public PseudoEndpointDef FindPseudoEndpoint(string uri)
        {
            PseudoEndpointDef def;
            // Only an exact match of the whole string, ignoring case, is found, with no prefix or
            // pattern matching; a miss returns null.
            if (!_defDictionary.TryGetValue(uri.ToLower(), out def))
                return null;

            return def;
        }
    }

    /// <summary>
    /// Maps one XML entry: Endpoint is an attribute, and the other three are child elements naming
    /// the handler's assembly, class and method.
    /// </summary>
    public class PseudoEndpointDef
    {
        [XmlAttribute]
        public string Endpoint;
        public string AssemblyName;
        public string ClassName;
        public string GetMethodName;

        private PseudoEndpointGetMethodDelegate _getMethod;
        public PseudoEndpointGetMethodDelegate GetMethod
        {
            get
            {
                // Reflection runs only on the first read; later reads return the cached delegate.
                if (_getMethod == null)
                {
                    Type staticClass = AssemblyCache.Inst.GetType(this.AssemblyName, this.ClassName);
                    // Type.GetMethod with only a name finds a public method, and it throws
                    // AmbiguousMatchException if several overloads share that name.
                    MethodInfo methodInfo = staticClass.GetMethod(this.GetMethodName);

                    if (null == methodInfo)
                    {
                        throw new ApplicationException(string.Format("Unable to get method info for static method name: <{0}> in assembly <{1}>, class <{2}>",
                            this.GetMethodName,
                            this.AssemblyName,
                            this.ClassName));
                    }

                    // CreateDelegate without a target binds a static method, and it throws if the
                    // method's signature does not match PseudoEndpointGetMethodDelegate.
                    _getMethod = (PseudoEndpointGetMethodDelegate) Delegate.CreateDelegate(typeof(PseudoEndpointGetMethodDelegate), methodInfo);
                }
                return _getMethod;
            }
        }
    }
}
