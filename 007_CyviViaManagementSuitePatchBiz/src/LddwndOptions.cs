using System;

namespace CyviVia.ManagementSuite.PatchBiz
{
	/// <summary>
	/// This class reports whether PEER and SOURCE downloading should be disallowed
	/// using options supported in the LDDWND module.  The options control whether
	/// the Shaper should respond to UDP broadcast messages to provide content.
	/// </summary>
	public class LddwndOptions
	{
		private bool _nopeer;
		public bool PeerDownload { get { return _peerDownload; } set { _peerDownload = value;}}

		private bool _peerDownload;
		private bool _noredir;
		private bool _nosource;

		/// <summary>
		/// Constrct an object expressing desires for source and peer download configuration.
		/// </summary>
		/// <param name="attemptPeer">if set to <c>true</c> attempt to get content from PEER servers.</param>
		/// <param name="attemptPreferredServer">if set to <c>true</c> attempt to get content from the preferred server.</param>
		/// <param name="allowSource">if set to <c>true</c> allow getting content from the source.</param>
		public LddwndOptions(bool attemptPeer, bool attemptPreferredServer, bool allowSource)
		{

			// The flags are negations, so passing true for a setting writes false for its "no"
			// option.
			_nopeer = ! attemptPeer;
			
			// Peer-only download is set only when peers are wanted and both the preferred server
			// and the source are refused, e.g. (true, false, false) gives peerdownload=true.
			_peerDownload = attemptPeer && !attemptPreferredServer && !allowSource;

			_noredir = !attemptPreferredServer;
			_nosource = !allowSource;
		}

		/// <summary>
		/// Gets the windows format of the conditional commandline options.
		/// </summary>
		public string GetWindowsCommandline()
		{
			return GetCommandline("/");
		}

		/// <summary>
		/// Gets the mac format of the conditional commandline options.
		/// </summary>
		public string GetMACCommandline()
		{
			// Mac and Linux get no options; only Windows builds a command line.
			return "";
		}

		/// <summary>
		/// Gets the linux version of the conditional commandline options.
		/// </summary>
		public string GetLinuxCommandline()
		{
			return "";
		}

		/// <summary>
		/// Construct the specified format of the options.
		/// The commandline always appends 'true' or 'false' to each option,
		/// eg: nopeer=false peerdownload=false noredir=false nosource=false
		/// 
		/// Creates the string
		/// '/nopeer=X /peerdownload=X /noredir=X /nosource=X' where X is false or true.
		/// </summary>
		/// <param name="delimiter">Flag prefix String</param>
		private string GetCommandline(string delimiter)
		{
			// Every option is always written with an explicit true or false, never left out, e.g.
			// "/nopeer=false /peerdownload=false /noredir=true /nosource=false".
			return string.Format("{0}nopeer={1} {0}peerdownload={2} {0}noredir={3} {0}nosource={4}", delimiter, 
				_nopeer?"true":"false", _peerDownload?"true":"false", _noredir?"true":"false", _nosource?"true":"false");
		}

	}
}
