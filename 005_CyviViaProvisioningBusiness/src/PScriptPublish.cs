/*
 * Produces the text of an OS install script for a provisioning history entry, and manages
 * per-computer config files. GetPOSInstallScript loads the entry's variables and reads the
 * action's XML parameters, resolving each value through ReplaceVariable. It then reads the script
 * and its OS definition and substitutes variables into the script body. Failures chain a new
 * PError onto err and return an empty string. The os field is reused across calls on the same
 * instance, and scriptPath is a static cache shared by all instances.
 */
using System;
using System.IO;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	public class PScriptPublish : PObject
	{

		public PScriptPublish() {}
		private static string scriptPath = string.Empty;
        public POSDef os;
		
		/// <summary>
		/// Fills the static cache from InstallInfo.InstallPath while it is null or empty, and
		/// returns the cached value afterwards.
		/// </summary>
		public static String GetRegistryPath()
		{


			if (scriptPath == null || scriptPath.Length <= 0)
			{
				scriptPath = InstallInfo.InstallPath;
			}
			return scriptPath;
		}

		public static int CleanScripts(int ComputerIdn)
		{
			int ret = 0;
			DirectoryInfo dirInfo = new DirectoryInfo(InstallInfo.ProvConfigPath);

			// D6 pads the id to six digits, so computer 42 gives the pattern 000042_*.cfg and
			// every indexed config file for that computer is deleted; the return value is the
			// number of files deleted.
			string fileSpec = ConfigFilePartHelper(ComputerIdn.ToString("D6"), "*", "cfg");
			foreach (FileInfo info in dirInfo.GetFiles(fileSpec))
			{
				File.Delete(info.FullName);
				ret++;
			}
			return ret;
		}

        static string ConfigFilePartHelper(string computerIdnStr, string index, string fileSuffix)
		{
			return String.Format(@"{0}_{1}.{2}", computerIdnStr, index, fileSuffix);
        }

        static string ConfigFilePartHelper(string computerIdnStr, int index, string fileSuffix)
		{
			return ConfigFilePartHelper(computerIdnStr, index.ToString(), fileSuffix);
        }

		static string ConfigFileHelper(string computerIdnStr, int index, string fileSuffix)
		{
			return Path.Combine(InstallInfo.ProvConfigPath, ConfigFilePartHelper(computerIdnStr, index, fileSuffix));
		}

		/// <summary>
		/// Replaces each %name% in value with the matching variable's value, decrypting
		/// Password-transformed ones, and throws when a name has no match. For vars with x=Q,
		/// "a%x%b" becomes "aQb": the token is removed, start steps back to where it began, the
		/// replacement is inserted, and start moves past it, so inserted text is never rescanned.
		/// An unpaired trailing % is left as is.
		/// </summary>
		void ReplaceVariable(HistoryVariable[] vars, ref string value) {
			int start = 0;
			while (true) {
				int pos = value.IndexOf ('%', start);
				if (pos == -1) {
					break;
				}
				start = pos + 1;
				int endPos = value.IndexOf ('%', start);
				if (endPos == -1) {
					break;
				}
				start = endPos + 1;		//At the earliest, we'll start at the character after %Variable%.
				int length = endPos - pos - 1;

				// For "a%%b" one % is removed, giving "a%b", and start moves back so scanning
				// resumes just after the kept %, which is then not read as an opening delimiter.
				if (length == 0)
				{
					//%% is an escape slot, so remove only one of them here and adjust the start position for the next loop
					value = value.Remove(pos, 1);
					start--;
					continue;
				}
				
				string key = value.Substring(pos + 1, length);

				HistoryVariable Var  = null;
				foreach (HistoryVariable v in vars) {
					if (v.Key == key) {
						Var = v;
						break;
					}
				}

				if (Var == null) {
					throw new Exception(string.Format(L10n.GetString("Provisioning.Error.UnableToFindVariable"), 1));
				}

				value = value.Remove (pos, length + 2);
				start -= length + 2;

                string replacement = Var.TransformType == HistoryVariableTransform.Password ? PPassword.Decrypt(Var.Value) : Var.Value;
                value = value.Insert(start, replacement);
                start += replacement.Length;
            }
		}

		public string GetPOSInstallScript(int historyEntryIdn)
		{
			// get the history entry
			// find the action
			// get the script, and evaluate the variables needed
			// evaluate variable nodes
			// return if ok

			POSInstallScript posScript;
			HistoryVariable[] allVariables;
			string scriptId = string.Empty;
			string scriptId2 = string.Empty;
			string kernel = string.Empty;
			string initrd = string.Empty;
			string coreName = string.Empty;
			string bootimg = Path.Combine(PXEServerStruct.LinuxProvisioningDir, PXEServerStruct.LinuxBootloaderFile);
			string coreIP = string.Empty;
			// get the history

			HistoryEntry historyEntry = HistoryEntry.Get(historyEntryIdn);
			if (historyEntry == null) {
				err = new PError("L10n.Provisioning.Error.InvalidHistoryEntry", null, string.Format("{0} Id={1}.", PBL.DEBUGLOC, historyEntryIdn), err);
				return string.Empty;
			}

			// open
			allVariables = HistoryVariable.GetAllIncludingEntry(historyEntry.HistoryTaskIdn, historyEntryIdn);

			// read
			HistoryTask historyTask = HistoryTask.Get(historyEntry.HistoryTaskIdn);
			coreName = "%corename%";
			// These lookups sit outside any try, so a missing corename or coreIP variable throws
			// out of this method.
			ReplaceVariable(allVariables, ref coreName);
			coreIP = "%coreIP%";
			ReplaceVariable(allVariables, ref coreIP);

			ActionFactory actionFactory = ActionFactory.getInstance();
			IAction action = actionFactory.fetch(historyEntry.ActionDefIdn);
            
			try
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.LoadXml(action.ParamString);
				System.Xml.XmlNode doc_node = doc.FirstChild;

				// Only element children whose first child has non-empty text are read, and a later
				// element with the same name overwrites an earlier one.
				foreach(System.Xml.XmlNode node in doc_node.ChildNodes)
				{
					if (node.NodeType == System.Xml.XmlNodeType.Element && node.FirstChild != null && node.FirstChild.Value.Length > 0) {
						if (node.Name == "scriptid") {
							scriptId = node.FirstChild.Value;
							this.ReplaceVariable(allVariables, ref scriptId);
						} else if (node.Name == "bootimg") {
							bootimg = node.FirstChild.Value;
							this.ReplaceVariable(allVariables, ref bootimg);
						} else if (node.Name == "additionalParameters") {
							scriptId2 = node.FirstChild.Value;
							this.ReplaceVariable(allVariables, ref scriptId2);
						} else if (node.Name == "kernel") {
							kernel = node.FirstChild.Value;
							this.ReplaceVariable(allVariables, ref kernel);
						} else if (node.Name == "initrd") {
							initrd = node.FirstChild.Value;
							this.ReplaceVariable(allVariables, ref initrd);
						}
					}
				}
			}
			catch (Exception e) {
					// problem with the xml parsing
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + e.Message, err);
				return string.Empty;
			}

			if (!POSInstallScript.Read(scriptId, out posScript, ref err)) {
				err = new PError("L10n.Provisioning.Error.InvalidScript", null, string.Format("{0} Id={1}.", PBL.DEBUGLOC, scriptId), err);
				return string.Empty;
			}

			// An os already set on this instance is used as is; otherwise it is looked up from the
			// script's OsId and kept in the field for later calls.
			if (os == null && !POSDef.GetOS(posScript.OsId, out os, ref err)) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
				return string.Empty;
			}

			//evaluate the variable
			string tmpscript;

			try {
				tmpscript = posScript.Script;
				// Only Linux, UNIX and Mac scripts get newline conversion and variable
				// substitution; scripts for other families are returned unchanged.
				if (os.Family == POSFamily.Linux || os.Family == POSFamily.UNIX || os.Family == POSFamily.Mac) {
					tmpscript = tmpscript.Replace("\r\n", "\n");	//Replace any Windows newlines for Linux, UNIX, and OSX scripts
					this.ReplaceVariable(allVariables, ref tmpscript);
				}
			}
			catch (Exception e) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + e.Message, err);
				return string.Empty;
			}
				
			return tmpscript;
		}
	}
}
