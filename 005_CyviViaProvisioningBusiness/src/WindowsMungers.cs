using System;
using System.Text.RegularExpressions;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Munges a Windows unattend.txt answer file: the provisioning setup runs once at the first
	/// logon of the new OS ([GuiRunOnce]), reporting the action and the next action of the task.
	/// </summary>
	public class WindowsMunger : GenericMunger
	{
		public const string GUI_RUN_ONCE = "[GuiRunOnce]";
		public const string SETUP_COMMAND =
			"    Command{3}=\"cmd /c \\\\%corename%\\ldlogon\\provisioning\\windows\\ldprovisioning.exe -report {0} {1} {2}\"";

		public override bool AppendProvisioning(int actionIdn, int nextActionIdn, int taskIdn, ref string output)
		{
			output = string.Empty;
			if (!m_valid)
				return false;
			string source = m_source ?? string.Empty;
			int pos = source.IndexOf(GUI_RUN_ONCE, StringComparison.OrdinalIgnoreCase);
			if (pos < 0)
			{
				source = source.TrimEnd() + "\r\n\r\n" + GUI_RUN_ONCE + "\r\n" + string.Format(SETUP_COMMAND, actionIdn, nextActionIdn, taskIdn, 0) + "\r\n";
			}
			else
			{
				// The command goes after the section's existing commands, numbered next.
				int end = source.IndexOf("\n[", pos + GUI_RUN_ONCE.Length, StringComparison.Ordinal);
				string section = end < 0 ? source.Substring(pos) : source.Substring(pos, end - pos);
				int count = Regex.Matches(section, @"^\s*Command\d+\s*=", RegexOptions.Multiline | RegexOptions.IgnoreCase).Count;
				string line = string.Format(SETUP_COMMAND, actionIdn, nextActionIdn, taskIdn, count) + "\r\n";
				int insertAt = end < 0 ? source.Length : end + 1;
				if (end < 0 && !source.EndsWith("\n"))
					line = "\r\n" + line;
				source = source.Insert(insertAt, line);
			}
			output = source;
			return true;
		}
	}

	/// <summary>
	/// Munges a Windows Vista and later unattend.xml answer file: the provisioning setup is added
	/// as a synchronous first-logon command of the oobeSystem pass.
	/// </summary>
	public class VistaMunger : GenericMunger
	{
		public const string FIRST_LOGON_COMMAND =
			"<SynchronousCommand wcm:action=\"add\"><Order>{3}</Order><CommandLine>cmd /c \\\\%corename%\\ldlogon\\provisioning\\windows\\ldprovisioning.exe -report {0} {1} {2}</CommandLine><Description>CyviVia provisioning</Description></SynchronousCommand>";

		public override bool AppendProvisioning(int actionIdn, int nextActionIdn, int taskIdn, ref string output)
		{
			output = string.Empty;
			if (!m_valid)
				return false;
			string source = m_source ?? string.Empty;
			int close = source.LastIndexOf("</FirstLogonCommands>", StringComparison.OrdinalIgnoreCase);
			if (close < 0)
				return false;
			int start = source.LastIndexOf("<FirstLogonCommands>", close, StringComparison.OrdinalIgnoreCase);
			int order = start < 0 ? 1 : Regex.Matches(source.Substring(start, close - start), "<SynchronousCommand", RegexOptions.IgnoreCase).Count + 1;
			output = source.Insert(close, string.Format(FIRST_LOGON_COMMAND, actionIdn, nextActionIdn, taskIdn, order));
			return true;
		}
	}
}
