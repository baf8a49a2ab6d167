/*
 * Registers pluggable action types in the database and writes their handlers into the platform
 * configuration XML files. InstallHelper holds a machine-wide named mutex while it either updates
 * an existing type found by internal or display name, or inserts a new one with the first free
 * enum value from 1000 upward. New and existing types then have their section permissions matched
 * to the requested sections. UninstallHelper only reports whether actions still reference a type,
 * and GetActionType maps an internal name to Action_Types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.Provisioning.Business
{
	public class PluginHelper
	{
		public const int BadActionTypeEnumValue = -1;
		public const int START_SDK_ACTION_TYPE_ENUM_VALUE = 1000;

		/// <summary>
		/// Named mutex, so installs are serialized across processes on the machine; it is created
		/// without initial ownership.
		/// </summary>
		private static Mutex install_mutex = new Mutex(false, "CyviVia.Provisioning.plugin.install");

		public PluginHelper()
		{
		}

		public static string[] GetPluginNames()
		{
			List<string> names = new List<string>();
			CyviVia.Provisioning.Data.ActionType[] actions = CyviVia.Provisioning.Data.ActionType.Get();
			foreach(CyviVia.Provisioning.Data.ActionType action in actions)
			{
				// Types with a null or empty plugin path are skipped.
				if(action.PluginPath != null && action.PluginPath != String.Empty)
					names.Add(action.PluginPath);
			}
			return names.ToArray();
		}

		/// <summary>
		/// Tries values from 1000 upward and returns the first one no type uses; for example, with
		/// 1000 and 1001 taken it returns 1002. If the counter wraps past int.MaxValue, the loop
		/// ends and -1 is returned.
		/// </summary>
		public static int GetAvailableActionTypeEnumValue(CyviVia.Provisioning.Data.ActionType[] actions)
		{
			for(int candidate = START_SDK_ACTION_TYPE_ENUM_VALUE; candidate > 0; candidate++)
			{
				bool free = true;
				foreach(CyviVia.Provisioning.Data.ActionType action in actions)
				{
					if(candidate == action.EnumValue)
					{
						free = false;
						break;
					}
				}
				if(free)
					return candidate;
			}
			return BadActionTypeEnumValue;
		}

		private static bool UpdateActionType(int idn, string actionName, string path, string internalName, string actionDescription, bool bMightReboot, int[] validSections)
		{
			PRollingLog log = new PRollingLog("PluginHelper");
			log.Log(PRollingLog.logLevel.INFO, "Updating action type {0} with path {1}", idn, path);

			PActionType actionType = null;
			try
			{
				actionType = new PActionType(idn);
			}
			catch(Exception exc)
			{
				log.Log(PRollingLog.logLevel.ERROR, "Exception creating new action type: {0}", exc.Message);
			}

			actionType.Name = actionName;
			// Only the file name part of the path is stored.
			actionType.PluginPath = Path.GetFileName(path);
			actionType.InternalName = internalName;
			actionType.Description = actionDescription;
			actionType.MightReboot = bMightReboot;
			if(!actionType.Update())
			{
				log.Log(PRollingLog.logLevel.ERROR, "can not update action type in database");
				return false;
			}

			ArrayList currentSections = actionType.GetValidSections();
			if(currentSections == null)
			{
				log.Log(PRollingLog.logLevel.ERROR, "can not look up valid sections for action IDN {0}", idn);
				return false;
			}

			// Allow the action in every requested section, marking the ones already allowed
			for(int m = 0; m < validSections.Length; m++)
			{
				PSectionType sectionType = PSectionType.GetIdn(validSections[m]);
				if(sectionType == null)
				{
					log.Log(PRollingLog.logLevel.ERROR, "specified section does not exist, sectionOrder = {0}.", validSections[m]);
					return false;
				}

				bool found = false;
				for(int o = 0; o < currentSections.Count; o++)
				{
					if(sectionType.IDN == (int)currentSections[o])
					{
						// A matched section is overwritten with -1 so the next loop skips it.
						// Example: current [2,5] and requested sections 5 and 7 leave [2,-1]; 7 is
						// allowed, and then 2 is disallowed.
						currentSections[o] = -1;
						found = true;
						break;
					}
				}

				// Sections that already allowed the action are not allowed again.
				if(!found && !sectionType.AllowActionType(idn))
				{
					log.Log(PRollingLog.logLevel.ERROR, "can not allow action {0} in section {1}", idn, sectionType.IDN);
					return false;
				}
			}

			// Disallow the action in sections that are no longer requested
			for(int p = 0; p < currentSections.Count; p++)
			{
				if((int)currentSections[p] != -1)
				{
					PSectionType sectionType = new PSectionType((int)currentSections[p]);
					if(!sectionType.DisallowActionType(idn))
					{
						log.Log(PRollingLog.logLevel.ERROR, "can not disallow action {0} in section {1}", idn, sectionType.IDN);
						return false;
					}
				}
			}

			return true;
		}

		public static bool InstallHelper(string actionName, string path, string internalName, string actionDescription, bool bMightReboot, int[] validSections)
		{
			PRollingLog log = new PRollingLog("PluginHelper");
			// Acquired before the try, so the ReleaseMutex in finally only runs once the mutex is
			// held.
			install_mutex.WaitOne();
			try
			{
				CyviVia.Provisioning.Data.ActionType[] actions = CyviVia.Provisioning.Data.ActionType.Get();
				if(actions == null)
				{
					log.Log(PRollingLog.logLevel.ERROR, "can not get installed action list from DB.");
					return false;
				}

				foreach(CyviVia.Provisioning.Data.ActionType action in actions)
				{
					// The first type matching either name is updated and the method returns, so
					// the insert path runs only when neither name exists.
					if(action.InternalName == internalName || action.Name == actionName)
						return UpdateActionType(action.ActionTypeIdn, actionName, path, internalName, actionDescription, bMightReboot, validSections);
				}

				string pluginFile = Path.GetFileName(path);
				int enumValue = GetAvailableActionTypeEnumValue(actions);
				if(enumValue == BadActionTypeEnumValue)
				{
					log.Log(PRollingLog.logLevel.ERROR, "can not allocate enum value for new action type.");
					return false;
				}

				PActionType actionType = new PActionType(actionName, internalName, enumValue, actionDescription, bMightReboot, pluginFile);
				int newIdn = 0;
				if(!actionType.Insert(out newIdn))
				{
					log.Log(PRollingLog.logLevel.ERROR, "can not add action type in DB.");
					return false;
				}

				for(int q = 0; q < validSections.Length; q++)
				{
					PSectionType sectionType = PSectionType.GetIdn(validSections[q]);
					if(sectionType == null)
					{
						log.Log(PRollingLog.logLevel.ERROR, "specified section does not exist, sectionId = {0}.", validSections[q]);
						return false;
					}
					// AllowActionType is called only when the section does not already allow the
					// new type.
					if(!PSectionType.IsActionTypeAllowed(newIdn, sectionType.IDN) && !sectionType.AllowActionType(newIdn))
					{
						log.Log(PRollingLog.logLevel.ERROR, "can not allow action {0} in section {1}", newIdn, sectionType.IDN);
						return false;
					}
				}
			}
			finally
			{
				install_mutex.ReleaseMutex();
			}
			return true;
		}

		/// <summary>
		/// Returns false for an empty action name or for any exception from either file. An empty
		/// handler skips that platform, and a Windows file already saved stays changed if the Linux
		/// update then fails.
		/// </summary>
		public static bool UpdateAllActionXml(string actionName, string windowsHandler, string linuxHandler)
		{
			if(actionName == null || String.Empty == actionName)
				return false;

			try
			{
				if(windowsHandler != null && String.Empty != windowsHandler)
					UpdateActionXml("ldlogon\\Provisioning\\windows\\ldprovision_config.windows.xml", actionName, windowsHandler);
				if(linuxHandler != null && String.Empty != linuxHandler)
					UpdateActionXml("ldlogon\\Provisioning\\linux\\ldprovision_config.linux.xml", actionName, linuxHandler);
			}
			catch(Exception)
			{
				PRollingLog log = new PRollingLog("PluginHelper");
				log.Log(PRollingLog.logLevel.ERROR, "can not update xml for action {0}", actionName);
				return false;
			}
			return true;
		}

		public static void UpdateActionXml(string path, string actionName, string handlerName)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while loading.
			doc.XmlResolver = null;
			doc.Load(path);

			XmlNode handlers = doc.SelectSingleNode("ldprovision/actionhandlers");
			if(handlers == null || handlers.NodeType != XmlNodeType.Element)
				throw new Exception("the content of action xml is invalid.");

			foreach(XmlNode handler in handlers.ChildNodes)
			{
				// Handlers are matched by element name. If the match has no program child, the
				// null result throws, and UpdateAllActionXml catches that.
				if(handler.Name == actionName)
				{
					XmlNode program = handler.SelectSingleNode("program");
					program.RemoveAll();
					program.AppendChild(doc.CreateTextNode(handlerName));
					doc.Save(path);
					return;
				}
			}

			// CreateElement throws an XmlException when actionName is not a valid XML name.
			XmlElement actionElement = doc.CreateElement(actionName);
			XmlElement programElement = doc.CreateElement("program");
			programElement.AppendChild(doc.CreateTextNode(handlerName));
			actionElement.AppendChild(programElement);
			handlers.AppendChild(actionElement);
			doc.Save(path);
		}

		/// <summary>
		/// Returns false only when the type exists and at least one action still uses it; nothing
		/// is deleted here.
		/// </summary>
		public static bool UninstallHelper(string actionTypeInternalName)
		{
			CyviVia.Provisioning.Data.ActionType actionType = CyviVia.Provisioning.Data.ActionType.GetByInternalName(actionTypeInternalName);
			if(actionType != null)
			{
				CyviVia.Provisioning.Data.ActionFactory factory = CyviVia.Provisioning.Data.ActionFactory.getInstance();
				if(factory.count(actionType.ActionTypeIdn) > 0)
					return false;
			}
			return true;
		}

		public static Action_Types GetActionType(string actionTypeInternalName)
		{
			// Falls back to Pluggable_action when no type has this internal name; otherwise the
			// stored enum value is cast.
			Action_Types retVal = Action_Types.Pluggable_action;
			CyviVia.Provisioning.Data.ActionType actionType = CyviVia.Provisioning.Data.ActionType.GetByInternalName(actionTypeInternalName);
			if(actionType != null)
				retVal = (Action_Types)actionType.EnumValue;
			return retVal;
		}
	}
}
