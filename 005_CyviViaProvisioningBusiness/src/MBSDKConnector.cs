/*
 * Launches an external alert handler executable to report a task, passing the task id and an
 * optional device id as command-line arguments. getInstance lazily creates one shared connector,
 * and its constructor looks for the handler in the install folder only once. Update starts the
 * process without waiting for it and reports only whether the launch succeeded.
 */
using System;
using System.Diagnostics;
using CyviVia.Provisioning.Data;
namespace CyviVia.Provisioning.Business
{
    /// <summary>
    /// This class provides communication with existing Monitoring and Alerting
    /// system, which monitors the exit code of PXE boot install and perform
    /// appropriate actions.
    /// 
    /// Usage:  call Update with taskID to notify MA.
    /// </summary>
    public class MBSDKConnector
    {
        /// <summary>
        /// Shared instance returned by getInstance, created on the first call and reused
        /// afterwards.
        /// </summary>
        private static MBSDKConnector conn = null;
        private string strHandlerLocation;
        private PRollingLog _log;

        private MBSDKConnector()
        {
            string path = System.IO.Path.Combine(InstallInfo.InstallPath, "MBSDKAlertHandler.exe");
            // The path is kept only if the file exists at construction; otherwise it stays null
            // and every Update returns false without launching anything.
            if (System.IO.File.Exists(path))
            {
                strHandlerLocation = path;
            }
            _log = new PRollingLog("MBSDKConnector");
        }

        public static MBSDKConnector getInstance()
        {
            if (conn == null)
            {
                conn = new MBSDKConnector();
            }
            return conn;
        }

        public bool Update(string taskID, string machineID)
        {
            bool returnVal = false;

            if (strHandlerLocation != null && strHandlerLocation.Length > 0)
            {
                string szMessage;

                // Example: taskID "42" with no machine id gives "taskid=42"; with machine id "PC1"
                // it gives "taskid=42 deviceid=PC1".
                if (machineID == null || machineID == "")
                {
                    szMessage = string.Format("taskid={0}", taskID);
                }
                else
                {
                    szMessage = string.Format("taskid={0} deviceid={1}", taskID, machineID);
                }

                try
                {
                    Process process = Process.Start(strHandlerLocation, szMessage);
                    // True only means the process started; its exit code is never read here.
                    returnVal = true;
                }
                catch ( Exception e )
                {                    
                    _log.Log(PRollingLog.logLevel.WARNING,
                        "Failed to launch MBSDK handler {0}: {1}",
                        strHandlerLocation,
                        e.Message );
                }
            }
            return returnVal;
        }
    }
}
