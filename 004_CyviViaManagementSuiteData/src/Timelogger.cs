/*
 * Times spans of work and writes each one to the rolling log when it reaches a threshold in
 * seconds.
 */
using System;
using CyviVia.ManagementSuite.Database;


namespace CyviVia.ManagementSuite.Data
{
    public class TimeLogger
    {
        DateTime startTime;
        DateTime stopTime;

        public TimeLogger()
        {
            Start();
        }

        public void Start()
        {
            startTime = DateTime.Now;
        }

        public void Stop()
        {
            stopTime = DateTime.Now;
        }

        /// <summary>
        /// Measures from the last Start, logs, then restarts the clock, so back-to-back calls time
        /// consecutive steps. The default of 0 logs every call.
        /// </summary>
        public void LogIt(string message, int seconds = 00)
        {
            Stop();
            LogIfLong(message, seconds);
            Start();
        }

        public void LogIfLong(string message, int seconds)
        {
            System.TimeSpan diff = stopTime - startTime;
            if (diff.TotalSeconds < seconds)
                return;
            
            RollingLog.Log("'{0}' took {1}", message, diff.TotalSeconds.ToString("N2"));
        }


    }
}
