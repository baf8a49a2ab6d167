/*
 * Finds the plugin assembly for an action type and lets that plugin create the action objects and
 * their WinForms views. An action type, given by its number or its internal name, is resolved
 * through ActionType to a plugin path. Only the file name of that path is kept, under the
 * ProvisioningPlugins folder of the install path. The assembly is loaded with Assembly.LoadFile
 * and an instance of the type CyviVia.Provisioning.Business.Plugin.PLuggableIndex is created
 * through Activator; every request builds a new index object. Install registration goes through
 * the same index type.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

using L10n = CyviVia.ManagementSuite.Localization.Localization;

using CyviVia.Provisioning.Data;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.Provisioning.Business
{
	public class PLuggableActionFactory
	{
        private PRollingLog _log;

        /// <summary>
        /// Private so the class cannot be instantiated; all of its public members are static.
        /// </summary>
        private PLuggableActionFactory()
        {
            _log = new PRollingLog("PluggableActionFactory");
        }
		public static IPLuggableActionView_WinUI CreateActionView_WinUI(int actionType, IParameters action)
		{
			IPLuggableIndex plugIndex = GetIndexObjectByActionType(actionType);
			// An unknown action type, or an empty install path, ends here with null instead of a
			// view.
			if (plugIndex == null)
			{
				return null;
			}

			return plugIndex.CreateActionView_WinUI(action);
		}

		public static IPLuggableAction CreatePluggableAction(int actionType, IParameters action)
		{
			IPLuggableIndex plugIndex = GetIndexObjectByActionType(actionType);
			if (plugIndex == null)
			{
				return null;
			}

			return plugIndex.CreatePluggableAction(action);
		}

		public static string GetInstallDir()
		{
			return InstallInfo.InstallPath;
        }

        public static bool InstallPlugin(string langID, string assemblyName)
        {
            PRollingLog log = new PRollingLog("PluggableActionFactory");
            // The plugin is always resolved inside the plugin folder, never at the path the caller
            // passes.
            Assembly assembly = Assembly.LoadFile(GetFullPluginPath(assemblyName));
		    IPLuggableIndex index = (IPLuggableIndex) Activator.CreateInstance(assembly.GetType("CyviVia.Provisioning.Business.Plugin.PLuggableIndex"));
            if( index != null )
            {
                // The index object decides what installation means for the given language id; a
                // false result is logged and reported as failure.
                if( !index.Install(langID) )
                {
                    log.Log(PRollingLog.logLevel.ERROR, "register plug-in {0} failed", assemblyName);
                    return false;
                }
                return true;
            }

            log.Log(PRollingLog.logLevel.ERROR, "load plug-in {0} failed", assemblyName);
            return false;
        }

        public static string GetFullPluginPath(string pluginAssemblyName)
        {
			string fullPath = InstallInfo.InstallPath;
            // Without an install path no plugin can be found, so callers treat null as "no
            // plugin".
            if( fullPath == null || fullPath.Length == 0 )
                return null;

            if( fullPath[fullPath.Length-1] != '\\' )
            	fullPath += "\\";

			fullPath += "ProvisioningPlugins\\";
			// GetFileName strips any directories: with install path "D:\App", a PluginPath of
			// "x\y\Plug.dll" becomes "D:\App\ProvisioningPlugins\Plug.dll".
			fullPath += System.IO.Path.GetFileName(pluginAssemblyName);
            return fullPath;
        }

		public static IPLuggableIndex GetIndexObjectByInternalName(string internalName)
		{
			IPLuggableIndex index = null;
			PError err = new PError();
            // An internal name not known to ActionType leaves index null, so the method returns
            // null without loading anything.
            ActionType atype = ActionType.GetByInternalName(internalName);
			if (atype != null)
			{
                string path = GetFullPluginPath(atype.PluginPath);
                if (path == null)
                    return null;
				Assembly assembly = Assembly.LoadFile(path);
				index = (IPLuggableIndex) Activator.CreateInstance(assembly.GetType("CyviVia.Provisioning.Business.Plugin.PLuggableIndex"));
			}

			return index;
		}

		public static IPLuggableIndex GetIndexObjectByActionType(int actionType)
		{
			IPLuggableIndex index = null;
			PError err = new PError();
            ActionType atype = ActionType.GetByEnum(actionType);
			if (atype != null)
			{
                string path = GetFullPluginPath(atype.PluginPath);
                if( path == null )
                    return null;
				Assembly assembly = Assembly.LoadFile(path);
				index = (IPLuggableIndex) Activator.CreateInstance(assembly.GetType("CyviVia.Provisioning.Business.Plugin.PLuggableIndex"));
			}

			return index;
		}

        public static bool UninstallPlugin(string name)
        {
            return false;
        }
	}
}
