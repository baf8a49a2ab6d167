using System;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz.StateMgmt
{
    /// <summary>
    /// Progress
    /// </summary>
    public class Progress
    {
        /// <summary>
        /// -1 means nothing has been sent yet, so the first Percent call is always reported.
        /// </summary>
        static int lastPercent = -1;

        /// <summary>
        /// Message
        /// </summary>
        /// <param name="type"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Msg(ProgressEventTypes type, string format, params object[] args)
        {
            // Any other message resets the last value, so the same percent is sent again after an
            // interruption.
            if (type != ProgressEventTypes.PERCENT)
                lastPercent = -1;
            
            string msg = String.Format(format, args);
            ProgressEvent.TriggerEvent(type, msg);
        }

        /// <summary>
        /// Normal
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Normal(string format, params object[] args)
        {
            Msg(ProgressEventTypes.NORMAL, format, args);
        }

        /// <summary>
        /// Group
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Group(string format, params object[] args)
        {
            Msg(ProgressEventTypes.GROUP, format, args);
        }

        /// <summary>
        /// Error
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Error(string format, params object[] args)
        {
            Msg(ProgressEventTypes.ERROR, format, args);
        }

        /// <summary>
        /// Done
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Done(string format, params object[] args)
        {
            Msg(ProgressEventTypes.DONE, format, args);
        }

        /// <summary>
        /// Percent
        /// </summary>
        /// <param name="percent"></param>
        internal static void Percent(int percent)
        {
            // Repeated values are dropped, so progress listeners see only changes.
            if (percent == lastPercent)
                return;
            lastPercent = percent;
            Msg(ProgressEventTypes.PERCENT, "{0}", percent);
        }
    }
}
