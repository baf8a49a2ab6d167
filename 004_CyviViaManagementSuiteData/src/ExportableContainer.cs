/*
 * Groups exportable items under one parent and holds the process-wide type registry used to
 * serialize them. LoadPossibleExportableTypes fills DBCache.UserData with an array of sample types
 * and a map from short class name to CoreSyncType. PossibleExportableTypes,
 * CoreSyncTypeByClassName and GetType(classname) read those entries and trigger the load on first
 * use. ActivateAssemblyFinder may hook MyResolveEventHandler into AppDomain assembly resolution so
 * that assemblies can be found in the DB.LDMainPath folder. Instances save their own row and then
 * each child, check children against the registry, and push a new owner down through nested
 * containers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public class ExportableContainer : Exportable
    {
        /// <summary>
        /// Set on the first ActivateAssemblyFinder call, before its checks run, so a process that
        /// is not core or runs from the setup folder never re-evaluates them.
        /// </summary>
        private static bool _activatedAssemblyFinder = false;

        private string _name;
        private List<Exportable> _items;
        public List<string> AutoSyncClassNames;

        //this is overridden to climb the list and find something with the column set
        public override string Name
        {
            // Computed once and kept: it defaults to "exported" and is replaced by the Name of the
            // first item whose Name is non-null; items added later do not change it unless Name is
            // set back to null.
            get
            {
                if (_name == null)
                {
                    _name = "exported";
                    if (Items != null && Items.Count > 0)
                    {
                        foreach (Exportable item in Items)
                        {
                            if (item.Name != null)
                            {
                                _name = item.Name;
                                break;
                            }
                        }
                    }
                }
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public static Dictionary<string, CoreSyncType> CoreSyncTypeByClassName
        {
            get
            {
                LoadPossibleExportableTypes(false);
                return DBCache.UserData["CoreSyncTypeByClassName"] as Dictionary<string, CoreSyncType>;
            }
        }

        // This is mostly for the UI's benefit.
        public static Type[] PossibleExportableTypes
        {
            get
            {
                LoadPossibleExportableTypes(false);
                return DBCache.UserData["possibleExportableTypes"] as Type[];
            }
        }

        private static System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            // We get the assembly name here, but we have no easy way
            // to find the one the requested type is in.
            // We can, however, look for our name in the requesting assembly.

            string s = args.Name;
            string file = "";
            // Cuts the name at its version part, e.g. "Foo.Bar, Version=..., Culture=neutral"
            // becomes "Foo.Bar", which then names Foo.Bar.dll under DB.LDMainPath.
            int indexVersion = s.IndexOf(", Version=");
            if (indexVersion > 0)
            {
                s = s.Substring(0, indexVersion);
            }
            if (s.EndsWith("XmlSerializers") || s.Contains("DataDynamics") || s.EndsWith("resources"))
            {
                // Don't let these autoload if they don't show up.
                // There will be thousands of these and it'll be way
                // way slow and annoying
                return null;
            }
            file = Path.Combine(DB.LDMainPath, s) + ".dll";
            RollingLog.Log("Loading assembly-->{0}<--", file);
            try
            {
                System.Reflection.Assembly assembly = AssemblyHelper.LoadFrom(file);
                RollingLog.Log("Load result: {0}", assembly);
                return assembly;
            }
            catch (Exception ex)
            {
                if (!file.Contains(".XmlSerializers."))
                {
                    RollingLog.Log("Failed to load assembly. {0}", ex.ToString());
                }
                // Returning null tells the runtime this handler could not supply the assembly, so
                // the original load fails as it would without the hook.
                return null;
            }
        }


        /// <summary>
        /// Get metadata for exportable objects.
        /// </summary>
        public static void LoadPossibleExportableTypes(bool force)
        {
            // Both entries are written only after all types are gathered, and the presence of
            // "possibleExportableTypes" alone marks the load as done; force rebuilds both
            // regardless.
            if ( !force && DBCache.UserData.ContainsKey( "possibleExportableTypes" ) )
            {
                return;
            }

            deserializers.Clear();

            ActivateAssemblyFinder();
            //this should be fast could be its own dictionary in the future
            List<CoreSyncType> types = CoreSyncType.GetAll();
            List<Type> types2 = new List<Type>();
            Dictionary<string, CoreSyncType> cstByClassName = new Dictionary<string, CoreSyncType>();
            // Types whose SampleType is null are still indexed by ClassNameShort but left out of
            // the array; a repeated ClassNameShort keeps the last CoreSyncType seen.
            foreach (CoreSyncType t in types)
            {
                if (null != t.SampleType)
                {
                    types2.Add( t.SampleType );
                }
                cstByClassName[t.ClassNameShort] = t;
            }
            DBCache.UserData["possibleExportableTypes"] = types2.ToArray();
            DBCache.UserData["CoreSyncTypeByClassName"] = cstByClassName;
        }

        public static void ActivateAssemblyFinder()
        {
            if (_activatedAssemblyFinder)
            {
                return;
            }

            _activatedAssemblyFinder = true;

            if (!DBCache.db.IsCore)
                return;


            // But only do it on the servers
            // Catalog Manager is hard coded since it's handled by capsule compiler
            // For Core itself, it has its own directory, and we don't need it in the
            // context of other stuff loading
            System.Reflection.Assembly ea = System.Reflection.Assembly.GetEntryAssembly();
            if (ea != null)
            {
                string setuppath = DB.SetupPath.TrimEnd('\\');
                string entryassemblydir = Path.GetDirectoryName(ea.Location).TrimEnd('\\');
                // Paths are compared case-insensitively after trailing backslashes are trimmed, so
                // "C:\Setup\" and "c:\setup" match; a null entry assembly skips this test and the
                // hook is installed.
                if (string.Compare(setuppath, entryassemblydir, true) == 0)
                {
                    return;
                }
            }
            AppDomain.CurrentDomain.AssemblyResolve += MyResolveEventHandler;
            RollingLog.Log("************Enabled extended assembly finding*****************");
        }

        public static Type GetType(string classname)
        {
            // Only the last dotted segment is looked up, so "A.B.Widget" and "Widget" resolve to
            // the same CoreSyncType; an unknown name is logged and gives null.
            string[] parts = classname.Split('.');
            classname = parts[parts.Length - 1];
            CoreSyncType type;
            CoreSyncTypeByClassName.TryGetValue(classname, out type);
            if (type == null)
            {
                RollingLog.Log("Failed to get type for classname: {0}.  It may not be a syncable type", classname);
                return null;
            }
            return type.SampleType;
        }

        public static Type GetType(string assemblyname, string classname)
        {
            Type t;
            // Results are cached by class name only, so the same class name under two different
            // assembly names shares one entry.
            if (_exportableTypes.TryGetValue(classname, out t))
            {
                return t;
            }

            // A null placeholder is stored before trying, so a failed creation is remembered:
            // later calls find the key, return null at once and log nothing.
            _exportableTypes[classname] = null;

            ActivateAssemblyFinder();

            ObjectHandle o = null;

            string failureMessage = "";
            try
            {
                o = AssemblyHelper.CreateInstance(assemblyname, classname);
            }
            catch (Exception e)
            {
                failureMessage = e.Message;
            }
            if (o == null)
            {
                RollingLog.Log("Unable to create exportable sample from:'{0}' class:'{1}'.  {2}",
                    assemblyname, classname, failureMessage);
                return null;
            }
            // The type is read from a created instance, so a type is returned only for a class
            // that could actually be instantiated.
            object unwrap = o.Unwrap();
            t = unwrap.GetType();
            _exportableTypes[classname] = t;
            return t;
        }

        private static Dictionary<string, Type> _exportableTypes = new Dictionary<string, Type>();

        // Possible this should check the core sync ids - but since this is used by Push/Pull there can't be an exception
        internal static bool IsIncludedAsPossibleExportableType(Type type)
        {
            // Matches on Type.Name with a case-sensitive comparison and ignores namespaces, so
            // types with the same short name in different namespaces count as the same.
            foreach (Type t in PossibleExportableTypes)
            {
                if (string.Compare(t.Name, type.Name) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public ExportableContainer()
        {
            Guid = "fake";
        }

        public ExportableContainer(string name, int? ownerid, params string[] autoSyncClassNames)
            : this()
        {
            Name = name;
            OwnerID = ownerid;
            if (autoSyncClassNames != null)
            {
                AutoSyncClassNames = new List<string>(autoSyncClassNames);
            }
        }

        public List<Exportable> Items
        {
            get
            {
                // Created on demand, so the getter never returns null, even after the setter
                // stores null.
                if (_items == null)
                {
                    _items = new List<Exportable>();
                }
                return _items;
            }
            set { _items = value; }
        }

        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

            // Each child is saved after the container itself; a child's exception propagates
            // unless I_Am_CoreSyncService is set, in which case that child is skipped and the rest
            // are still saved.
            foreach (Exportable e in Items)
            {
                try
                {
                    e.SaveToDB(failIfCoresDontMatch, whatToSave);
                }
                catch
                {
                    if (!I_Am_CoreSyncService)
                    {
                        // Core sync eats exceptions, but in our app?
                        throw;
                    }
                }
            }
        }

        internal void ValidateExportableItemsCanBeSerialized()
        {
            // Checks only direct children, not items inside nested containers, and throws on the
            // first child whose short type name is absent from PossibleExportableTypes.
            foreach (Exportable e in Items)
            {
                if (!IsIncludedAsPossibleExportableType(e.GetType()))
                {
                    throw new Exception(string.Format("Type {0} is not listed in the PossibleExportableType array", e.GetType()));
                }
            }
        }

        public void ChangeChildrenOwner(int newOwnerID)
        {
            foreach (Exportable child in Items)
            {
                // Nested containers pass the new owner on to their own children but keep their own
                // OwnerID; only non-container items are changed.
                if (child is ExportableContainer)
                {
                    (child as ExportableContainer).ChangeChildrenOwner(newOwnerID);
                }
                else
                {
                    child.OwnerID = newOwnerID;
                }
            }
        }

        public bool IsAnAutoSyncClassName(string className)
        {
            if (AutoSyncClassNames == null || AutoSyncClassNames.Count == 0)
            {
                return false;
            }

            foreach (string cn in AutoSyncClassNames)
            {
                // The given className is compared whole and case-insensitively against the last
                // dotted part of each entry: "A.B.Widget" matches "widget" but not "B.Widget".
                string[] parts = cn.Split('.');
                if (string.Compare(className, parts[parts.Length - 1], true) == 0)
                {
                    return true;
                }
            }
            return false;        
        }
    }
}
