using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
/// <summary>
/// Simple class to encapsulate a method call
/// </summary>
public class MethodCall : IComparable
{
    // Use a lock object when adding to countDictionary;
    static volatile object locker = new object();

    // Dictionary of currently running methods (by thread id);
    internal static Dictionary<int, MethodCall> methodDictionary = new Dictionary<int, MethodCall>();

    public string MethodName;
    public int ThreadID;
    public DateTime CallStartTime;

    public MethodCall(string methodName)
    {
        MethodName = methodName;
        ThreadID = Thread.CurrentThread.ManagedThreadId;
        CallStartTime = DateTime.Now;
    }

    /// <summary>
    /// Holds one entry per managed thread, so a second Add on the same thread replaces the first.
    /// </summary>
    internal static void Add(string name)
    {
        var methodCall = new MethodCall(name);
        lock (locker)
        {
            methodDictionary[Thread.CurrentThread.ManagedThreadId] = methodCall;
        }
    }

    /// <summary>
    /// Returns null and logs a warning when the thread has no entry, for example after an unmatched
    /// end call.
    /// </summary>
    internal static MethodCall Remove()
    {
        // Find current call and remove it
        bool foundMethod = false;
        MethodCall methodCall;
        lock (locker)
        {
            foundMethod = methodDictionary.TryGetValue(Thread.CurrentThread.ManagedThreadId, out methodCall);
            if (foundMethod)
            {
                methodDictionary.Remove(Thread.CurrentThread.ManagedThreadId);
            }
        }

        if (!foundMethod)
        {
            RollingLog.Log("WARNING: Can't find 'MethodInfo' record for current thread id: {0}", Thread.CurrentThread.ManagedThreadId);
            return null;
        }

        return methodCall;
    }

    internal static void Log()
    {
        // Log this info like this
        // MethodName                           process:thread    runtime
        // GetAllDeviceRecordsForQueryById5     42123:123         0:46.61
        // GetAllDeviceRecordsForQueryById1     42123:456         0:42.19
        var output = new StringBuilder();
        string outputFormat = "{0,35} | {1,-15}|{2,8}\r\n";
        output.Append("\r\n");
        output.Append("==============================================================\r\n");
        // Reads the count before taking the lock, so it can differ from the rows listed below.
        output.AppendFormat("    {0} Currently running methods...\r\n", methodDictionary.Values.Count);
        output.Append("==============================================================\r\n");
        output.AppendFormat(outputFormat, "Method", "Process:thread", "runtime");
        output.Append("------------------------------------+----------------+--------\r\n");

        // Copy our methodDictionary dictionary to avoid problems with locking it
        var methodList = new List<MethodCall>();

        lock (locker)
        {
            foreach (var methodCall in methodDictionary.Values)
            {
                methodList.Add(methodCall);
            }

            // Sorts by start time, oldest first, so the longest-running calls come first.
            methodList.Sort();

            int processId = System.Diagnostics.Process.GetCurrentProcess().Id;
            foreach (var methodCall in methodList)
            {
                // Runtime is measured up to now, because these calls have not finished yet.
                string duration = MethodCallLogger.FormatDuration(DateTime.Now - methodCall.CallStartTime);
                output.AppendFormat(outputFormat, methodCall.MethodName, $"{processId}:{methodCall.ThreadID}", duration);
            }
        }

        output.Append("==============================================================");
        RollingLog.Log(output.ToString());
    }

    public int CompareTo(object obj)
    {
        return CallStartTime.CompareTo(((MethodCall)obj).CallStartTime);
    }
}

/// <summary>
/// Logs a method usage including call count, running duration
/// </summary>
public class MethodCallLogger
{
    // Use a lock object when adding to countDictionary;
    static volatile object countsLocker = new object();

    /// <summary>
    /// ThreadStatic gives each thread its own depth counter, so nesting on one thread does not
    /// affect another.
    /// </summary>
    [ThreadStatic]
    internal static int InACall;
    internal static Dictionary<string, MethodCallSummary> counts = new Dictionary<string, MethodCallSummary>();
    internal static DateTime lastClearTime = DateTime.Now;

    /// <summary>
    /// Frame 1 is the caller, so the caller's method name is what gets recorded.
    /// </summary>
    public static void LogStart()
    {
        // Only record the outermost call to this method
        if (++InACall > 1)
        {
            return;
        }

        var currentMethodInfo = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();
        string methodName = currentMethodInfo.Name;

        MethodCall.Add(methodName);
    }

    public static void LogEnd()
    {
        var currentMethodInfo = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();
        string methodName = currentMethodInfo.Name;

        // An unmatched LogEnd is logged and ignored, so the depth never drops below 0.
        if (InACall <= 0)
        {
            RollingLog.Log("WARNING: LogCallDone called too many times from {0}", methodName);
            return;
        }

        InACall--;

        // We only record the outermost call to this method
        if (InACall > 0)
        {
            return;
        }

        var call = MethodCall.Remove();
        if (call == null)
        {
            return;
        }

        MethodCallSummary callSummary;
        lock (countsLocker)
        {
            if (!counts.TryGetValue(methodName, out callSummary))
            {
                callSummary = new MethodCallSummary(methodName);
                counts[methodName] = callSummary;
            }

            callSummary.Count++;
            callSummary.TotalDuration += DateTime.Now - call.CallStartTime;

            // Here we check to see if we can/should clear
            var timeChange = DateTime.Now - lastClearTime;
            // The summary table is logged while countsLocker is held; the lock is reentrant, so
            // taking it again inside LogCountsAndClear works.
            if (timeChange > new TimeSpan(0, 5, 0)) // 5 minutes
            {
                LogCountsAndClear();
            }
        }
    }

    public static void LogCountsAndClear()
    {
        // Log how many times the method was called, how long it took, and what percent of the sum (?) time did
        // this method take
        TimeSpan totalRunningTime = new TimeSpan();
        var output = new StringBuilder();
        var callSummaryList = new List<MethodCallSummary>();
        string outputFormat = "{0,35} |{1,6} |{2,8} |{3,9} |{4,9} |{5,8}\r\n";

        // Grab this before we clear
        TimeSpan runningTime = DateTime.Now - lastClearTime;
        output.Append("\r\n");
        output.Append("=====================================================================================");
        output.Append("\r\n");
        output.AppendFormat(outputFormat, "Method", "times", "per min", " average", "  total ", "percent");
        output.Append("------------------------------------+-------+---------+----------+----------+--------\r\n");

        // Use a copy of the counts to avoid having to lock our object while we're doing all the logging
        lock (countsLocker)
        {
            foreach (var callSummary in counts.Values)
            {
                callSummaryList.Add(callSummary);
                totalRunningTime += callSummary.TotalDuration;
            }

            // Clearing inside the same lock means no call is counted between the copy and the
            // reset.
            ClearCounts();
        }

        // Now, sort the copy
        callSummaryList.Sort();

        foreach (var callSummary in callSummaryList)
        {
            // Rates are spread over the whole interval. For example, 30 calls over 5 minutes gives
            // 6.00 per minute.
            double timesPerMinute = (double)callSummary.Count / runningTime.TotalMinutes;
            // A share of the summed call time, not of wall time. Durations of 2s and 6s give 25.0%
            // and 75.0%.
            double usagePercent = callSummary.TotalDuration.TotalMilliseconds / totalRunningTime.TotalMilliseconds * 100;

            // Count is at least 1 for every entry made by LogEnd, so this division is never by
            // zero.
            TimeSpan averageDuration = new TimeSpan(callSummary.TotalDuration.Ticks / callSummary.Count);
            string formattedAverageDuration = FormatDuration(averageDuration);
            string formattedTotalDuration = FormatDuration(callSummary.TotalDuration);

            output.AppendFormat(outputFormat, callSummary.Name, callSummary.Count, timesPerMinute.ToString("N2"),
              formattedAverageDuration, formattedTotalDuration, usagePercent.ToString("N1") + "%");
        }

        output.Append("=====================================================================================");
        RollingLog.Log(output.ToString());

        MethodCall.Log();
    }

    /// <summary>
    /// public for file scope
    /// </summary>
    /// <param name="timeSpan"></param>
    /// <returns></returns>
    public static string FormatDuration(TimeSpan timeSpan)
    {
        // Minutes are not limited to 0–59. For example, 1h 2m 3.456s formats as "62:03.45".
        int minutes = (int)timeSpan.TotalMinutes;
        int seconds = timeSpan.Seconds; 
        int hundrethSeconds = timeSpan.Milliseconds / 10;
        return $"{minutes}:{seconds.ToString("00")}.{hundrethSeconds.ToString("00")}";
    }

    internal static void ClearCounts()
    {
        lock (countsLocker)
        {
            counts.Clear();
            RollingLog.Log("Clearing counts after time: {0}", (DateTime.Now - lastClearTime).ToString());
            lastClearTime = DateTime.Now;
        }
    }
}

/// <summary>
/// For internal use to log methods and usage
/// </summary>
class MethodCallSummary : IComparable
{
    internal string Name;
    internal int Count;
    internal TimeSpan TotalDuration;

    internal MethodCallSummary(string name)
    {
        Name = name;
    }

    public int CompareTo(object obj)
    {
        // Negated so sorting puts the largest total duration first.
        return 0 - TotalDuration.CompareTo(((MethodCallSummary)obj).TotalDuration);
    }
}
}
