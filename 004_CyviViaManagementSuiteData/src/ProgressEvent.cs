using System;
using System.Collections.Generic;
using System.Threading;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// ProgressEvent are broadcast from various point in the system
	/// so that callers have a chance to wire up to them and display
	/// their own events lists.
	/// </summary>
	public class ProgressEvent
	{
        public static bool SuppressErrorEvent = false;
        /// <summary>
        /// Callbacks are keyed by thread, so events raised on a thread reach only the listener
        /// registered for that thread. This map is guarded by a lock on itself.
        /// </summary>
        static Dictionary<Thread, EventDelegate> callbacks = new Dictionary<Thread, EventDelegate>();
        static Dictionary<Thread, bool> shouldDieList = new Dictionary<Thread, bool>();
        public delegate void EventDelegate(ProgressEventTypes eventType, string text);
        /// <summary>
        /// Kept per thread, so percent updates from different threads do not suppress each other.
        /// </summary>
        [ThreadStatic]
        static int? lastPercentComplete = null;
        public ProgressEvent()
        {
        }
        public static EventDelegate GetCallbackForThread(Thread thread)
        {
            EventDelegate del = null;
            lock (callbacks) callbacks.TryGetValue(thread, out del);
            return del;
        }
        /// <summary>
        /// Registering again clears any pending death mark, so a thread marked before
        /// re-registration is not aborted.
        /// </summary>
        public static void RegisterForProgressEvents( Thread fromWhichThread, EventDelegate callback)
        {
            lock (callbacks) callbacks[fromWhichThread] = callback;
            lock (shouldDieList)
            {
                // cause the thread started earlier
                // may have been marked for death.
                if (shouldDieList.ContainsKey(fromWhichThread))
                    shouldDieList.Remove(fromWhichThread);
            }
        }
        public static void UnregisterForProgressEvents( Thread fromWhichThread)
        {
            try
            {
                lock (callbacks) callbacks.Remove(fromWhichThread);
            }
            catch
            {
            }
        }

        public static void AskThreadToDie( Thread whichThread)
        {
            lock (shouldDieList)
            {
                shouldDieList[whichThread] = true;
            }
        }

        public static void Normal( string formatString, params object[] args)
        {
            string message = string.Format(formatString, args);
            TriggerEvent(ProgressEventTypes.NormalMessage, message);
        }
        public static void Group( string formatString, params object[] args)
        {
            string message = string.Format(formatString, args);
            TriggerEvent(ProgressEventTypes.GroupMessage, message);
        }
        public static void Error( string formatString, params object[] args)
        {
            string message = string.Format(formatString, args);
            TriggerEvent(ProgressEventTypes.ErrorMessage, message);
        }

        /// <summary>
        /// The percent check runs before the abort check. A repeated percent value therefore
        /// returns early and does not abort a thread that has been marked.
        /// </summary>
        public static void TriggerEvent( ProgressEventTypes type, string status)
        { 
            if (type == ProgressEventTypes.PercentCompleteMessage)
            {
                // dedup % consecutive updates
                int percent = 0;
                // Unparseable text counts as 0, so several bad values in a row are also
                // deduplicated.
                int.TryParse(status, out percent);
                if (lastPercentComplete == percent)
                    return;
                lastPercentComplete = percent;
            }

            // may be used by callers to kill a thread
            lock (shouldDieList)
            {
                bool shouldDie = false;
                shouldDieList.TryGetValue(Thread.CurrentThread, out shouldDie);
                if (shouldDie)
                {
                    shouldDieList.Remove(Thread.CurrentThread);
                    // The mark is removed before Abort so that it fires once. The abort is raised
                    // on the reporting thread inside the lock, and the lock is released as the
                    // exception unwinds.
                    Thread.CurrentThread.Abort();
                }
            }

            if (SuppressErrorEvent && type == ProgressEventTypes.ErrorMessage)
                return;


            LanguageHelper.SetCurrentLanguage();
            EventDelegate del = null;
            // A thread registered with a null delegate drops all events silently. An unregistered
            // thread only logs errors and DoneFailed events.
            bool found;
            lock (callbacks) found = callbacks.TryGetValue(Thread.CurrentThread, out del);
            if (found)
            {
                if (del != null)
                    del(type, status);
            }
            else
            {
                // if anyone wanted the events, the might have retained the 
                // thread or cared enough to try and wire up the events,
                // otherwise we'll just print to the default output
                if (type == ProgressEventTypes.ErrorMessage || type == ProgressEventTypes.DoneFailed)
                {
                    RollingLog.Log(status);
                }
            }
        }
	}

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class LocalizeIgnore : System.Attribute
    {
    }
}
