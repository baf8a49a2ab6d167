using System;
using System.Collections.Generic;
using System.Reflection;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data.Utils
{
    /// <summary>
    /// Loads each assembly once and caches it by name, including failed loads. The virtual internal
    /// members are points where tests can override behavior.
    /// </summary>
    public class AssemblyCache
    {
        private static AssemblyCache ac = null;

        /// <summary>
        /// The lazy creation is not locked, so two threads can each create an instance at the same
        /// time.
        /// </summary>
        public static AssemblyCache Inst
        {
            get
            {
                if (null == ac)
                    ac = new AssemblyCache();
                return ac;
            }
        }

        internal Dictionary<string, Assembly> LoadedAssemblies = new Dictionary<string, Assembly>();

        /// <summary>
        /// Gets a Type object from the named assembly
        /// </summary>
        /// <param name="assembly">The assembly to get the object from</param>
        /// <param name="FullyQualifiedTypeName">The FQN of the type to return</param>
        /// <returns>A Type object if the type was found, otherwise null</returns>
        public Type GetType(string assembly, string FullyQualifiedTypeName)
        {
            Assembly assy = this.GetAssembly(assembly);
            if ((Assembly)null == assy)
            {
                RollingLog.Log("Error unable to load {0}", assembly);
                return null;
            }
            return GetTypeWrapper(assy, FullyQualifiedTypeName);
        }


        virtual internal Type GetTypeWrapper(Assembly assembly, string FullyQualifiedTypeName)
        {
            try
            {
                // Passing false makes a missing type return null instead of throwing.
                return assembly.GetType(FullyQualifiedTypeName, false);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to load type: {0} from assembly: {1}, message: {2}", FullyQualifiedTypeName, assembly, e.Message);
                return null;
            }

        }

        virtual internal Assembly GetAssembly(string assembly)
        {
            if (LoadedAssemblies.ContainsKey(assembly))
            {
                return LoadedAssemblies[assembly];
            }
            // A failed load is cached as null, so later calls for the same name return null
            // without trying again. Dictionary writes are not thread safe.
            LoadedAssemblies.Add(assembly, LoadAssembly(assembly));

            return LoadedAssemblies[assembly];
        }

        internal Assembly LoadAssembly(string assembly)
        {
            try
            {
                return this.Assembly_Load_Wrapper(assembly);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to load assembly: {0}, message: {1}", assembly, e.Message);
                return null;
            }
        }

        virtual internal Assembly Assembly_Load_Wrapper(string assembly)
        {
            return AssemblyHelper.Load(assembly);
        }

        /// <summary>
        /// Creates an object type T.  Get the type with AssemblyCache.Inst.GetAssembly("whatever");
        /// </summary>
        /// <typeparam name="T">The object to create - default parameterless constructor will be used</typeparam>
        /// <returns>An object of the type specified or default of type T if the object could not be created</returns>
        public static T GetObjectInstance<T>()
        {
            try
            {
                // Needs a public parameterless constructor. Any failure is logged and default(T)
                // is returned.
                return (T)Activator.CreateInstance(typeof(T));
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to create object instance returning default value, message: {0}", e.Message);
            }
            return default(T);
        }

        public static T GetObjectInstance<T>(object[] constructorParams)
        {
            try
            {
                return (T)Activator.CreateInstance(typeof(T), constructorParams);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to create object instance returning default value, message: {0}", e.Message);
            }
            return default(T);
        }

    }
}
