/*
 * Sends reboot, power off and power on commands to a device's agent. Each public method calls
 * Send, which looks up the device's name, address and agent port and posts the command. Send
 * records the outcome in LastDeviceName, LastErrorString and, when GenerateRedirectStrings is set,
 * RedirectStrings.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using CyviVia.WebConsole.ClientComm;

namespace CyviVia.ManagementSuite.Database
{
	/// <summary>
	/// Power commands for a device, sent to its agent as remote commands (reboot, poweroff,
	/// poweron) at the address and port of its record.
	/// </summary>
	public class Power
	{
		public Power(HybridDictionary dictionary)
		{
			LastDeviceName = string.Empty;
			LastErrorString = string.Empty;
			RedirectStrings = new ArrayList();
		}

		/// <summary>When set, RedirectStrings gets the script line that shows each command's result.</summary>
		public bool GenerateRedirectStrings { get; set; }
		public ArrayList RedirectStrings { get; private set; }
		public string LastDeviceName { get; private set; }
		public string LastErrorString { get; private set; }

		public bool RebootServer(int computerIdn, string args)
		{
			return Send(computerIdn, "reboot", args);
		}

		public bool PowerOffServer(int computerIdn)
		{
			return Send(computerIdn, "poweroff", string.Empty);
		}

		public bool PowerOnServer(int computerIdn, string args)
		{
			return Send(computerIdn, "poweron", args);
		}

		bool Send(int computerIdn, string command, string args)
		{
			// Cleared first, so a success after an earlier failure leaves no old error text.
			LastErrorString = string.Empty;
			DataRow[] rows = new CyviVia.ServerInfo.Data.Data().getTableRows(
				"SELECT c.DeviceName, t.Address, s.Port FROM Computer c LEFT JOIN TCP t ON t.Computer_Idn = c.Computer_Idn " +
				"LEFT JOIN LDSystemManager s ON s.Computer_Idn = c.Computer_Idn WHERE c.Computer_Idn = ?", new object[] { computerIdn });
			// An unknown id sends nothing and reports the id in LastErrorString.
			if (rows.Length == 0)
			{
				LastDeviceName = string.Empty;
				LastErrorString = "No device " + computerIdn;
				return false;
			}
			LastDeviceName = Convert.ToString(rows[0]["DeviceName"]);
			// A device with no LDSystemManager row has no port; with port 0 the Client cannot
			// reach it, so remoteExecute returns -1 without sending.
			int port = rows[0]["Port"] == DBNull.Value ? 0 : Convert.ToInt32(rows[0]["Port"]);
			Client agent = new Client(Convert.ToString(rows[0]["Address"]), port);
			string reply;
			// The command does not wait, and the agent is given a 10 second timeout. rc is 0 when
			// the command was accepted, -1 when there was no HTTP reply, otherwise an HTTP status
			// such as 401 or the agent's error number.
			int rc = agent.remoteExecute(command, args, false, 10, out reply);
			if (rc != 0)
				LastErrorString = CBA8Interface.CBA8InterfaceClient.getRAXferStatusString(rc);
			// Double quotes in the error become single quotes so the script's string literal stays
			// closed. One line is added per command, and this class does not clear the list.
			if (GenerateRedirectStrings)
				RedirectStrings.Add("window.status = \"" + command + ": " + (rc == 0 ? "sent" : LastErrorString.Replace("\"", "'")) + "\";");
			return rc == 0;
		}
	}
}
