/*
 * Passes each message to the shared diagnostics RollingLog and, while the static ConsoleOutput
 * flag is true (its default), also prints the formatted text to standard output.
 */
using System;
using System.Security.Permissions;


namespace CyviVia.Provisioning.Business 
{
	public class PRollingLogConsole
	{
		private static bool _consoleOutput = true;

		public static void Log( string fmt, params object [] args )
		{
            // Log to CyviVia.ManagementSuite.Diagnostics.RollingLog and _not_ PRollingLogConsole
			CyviVia.ManagementSuite.Diagnostics.RollingLog.Log( fmt, args );

			// The flag is static, so turning it off stops console output for every caller.
			if( _consoleOutput )
			{
				Console.WriteLine( string.Format( fmt, args ) );
			}
		}

		public static bool ConsoleOutput
		{
			get
			{
				return _consoleOutput;
			}
			set
			{
				_consoleOutput = value;
			}
		}
	}
}
