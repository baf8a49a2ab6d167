using System;
using System.Windows.Forms;
using CyviVia.ManagementSuite.Diagnostics;
using Microsoft.Win32;

namespace CyviVia.ManagementSuite.Data.Utils
{
    /// <summary>
    /// Blocks message boxes when running in a process named "console", and logs the suppressed
    /// message instead.
    /// </summary>
    public class UISuppression
    {
        // this is hear to solve a problem with this static class when the management suite configuration manager takes over as the ui host
        // in agent setup.  This method for now will call the logger here and not the EOM logger as the other static methods on message boxes would.
        private static int _CanShowUI = -1;
        /// <summary>
        /// Checks the current user interface state
        /// </summary>
        /// <returns>True if the UI can be shown based on the current thread, false otherwise</returns>
        public static bool CanShowUI()
        {
            if (-1 == _CanShowUI)
            {
                try
                {
                    // String.Compare returns 0 only on a match, so UI is shown only when the
                    // process name is "console". The result is cached for the life of the process.
                    _CanShowUI = String.Compare(System.Diagnostics.Process.GetCurrentProcess().ProcessName, "console", true);
                }
                catch (Exception exc)
                {
                    Log("Error when trying to get the current process name in UISuppression.CanShowUI, popup errors will be suppressed. Message: {0}", exc.Message);
                    // Setting a nonzero value means that a failed lookup suppresses the UI from
                    // then on.
                    _CanShowUI = 1;
                }
            }
            return _CanShowUI == 0;
        }

        public static void Log(string fmt, params object[] args)
        {
            try
            {
                RollingLog.Log(fmt, args);
            }
            catch { };
        }

        /// <summary>
        /// Displays a messagebox only if the UI can be shown based on the windows station we are running in
        /// </summary>
        /// <param name="text"></param>
        /// <param name="title"></param>
        /// <param name="buttons"></param>
        /// <param name="icon"></param>
        /// <returns>The DialogResult if the message box was shown, DialogResult.OK otherwise</returns>
        public static DialogResult ShowMessageBox(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (CanShowUI())
            {
                return MessageBox.Show(text, title, buttons, icon);
            }
            else
            {
                Log("Suppressed messagebox, title: {0}, text: {1}", title, text);
                // A suppressed box reports OK, so callers that ask Yes or No never receive Yes or
                // No in this case.
                return DialogResult.OK;
            }
        }

        /// <summary>
        /// Displays a messagebox only if the UI can be shown based on the windows station we are running in
        /// </summary>
        /// <param name="caption"></param>
        /// <returns>The DialogResult if the message box was shown, DialogResult.OK otherwise</returns>
        public static DialogResult ShowMessageBox(string caption)
        {
            if (CanShowUI())
            {
                return MessageBox.Show(caption);
            }
            else
            {
                Log("Suppressed messagebox, text: {0}", caption);
                return DialogResult.OK;
            }
        }

        /// <summary>
        /// Displays a messagebox only if the UI can be shown based on the windows station we are running in
        /// </summary>
        /// <param name="text"></param>
        /// <param name="title"></param>
        /// <returns>The DialogResult if the message box was shown, DialogResult.OK otherwise</returns>
        public static DialogResult ShowMessageBox(string text, string title)
        {
            if (CanShowUI())
            {
                return MessageBox.Show(text, title);
            }
            else
            {
                Log("Suppressed messagebox, title: {0}, text: {1}", title, text);
                return DialogResult.OK;
            }
        }

        public static bool ShowClientInstallVulDef()
        {
            // A missing value becomes "", which means false. Only "1" means true; the comparison
            // ignores case.
            string value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\CyviVia\\ManagementSuite\\Core\\", "ShowClientInstallVulDef", null)?.ToString() ?? "";
            if (String.Compare(value,"1",true) == 0)
                return true;
            return false;
        }

        public static bool IsClientInstallVulDef()
        {
            string value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\CyviVia\\ManagementSuite\\Core\\", "IsClientInstallVulDef", null)?.ToString() ?? "";
            if (String.Compare(value, "1", true) == 0)
                return true;
            return false;
        }
    }
}
