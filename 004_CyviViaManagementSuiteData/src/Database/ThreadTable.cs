using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>
    /// State of a FindFirst/FindNext walk, one per calling thread, so that a COM object called
    /// from several threads keeps each caller's place.
    /// </summary>
    public class PerThread<T> where T : class
    {
        readonly Dictionary<int, T> _items = new Dictionary<int, T>();
        readonly Func<T> _make;

        public PerThread(Func<T> make)
        {
            _make = make;
        }

        /// <summary>The calling thread's state, made on first use.</summary>
        public T Get()
        {
            lock (_items)
            {
                T t;
                if (!_items.TryGetValue(Thread.CurrentThread.ManagedThreadId, out t))
                    _items[Thread.CurrentThread.ManagedThreadId] = t = _make();
                return t;
            }
        }

        /// <summary>Ends the calling thread's walk.</summary>
        public void Release()
        {
            lock (_items)
                _items.Remove(Thread.CurrentThread.ManagedThreadId);
        }
    }

    /// <summary>A table of rows handed out one at a time, per thread.</summary>
    public class ThreadTable : PerThread<ThreadTable.IncrementingDataTable>
    {
        public ThreadTable() : base(() => new IncrementingDataTable())
        {
        }

        public class IncrementingDataTable
        {
            DataTable _table;
            int _next;

            /// <summary>Setting the table starts the walk at its first row.</summary>
            public DataTable Table
            {
                get { return _table; }
                set
                {
                    _table = value;
                    _next = 0;
                }
            }

            public bool IsEnd
            {
                get { return _table == null || _next >= _table.Rows.Count; }
            }

            public DataRow GetNextRow()
            {
                return IsEnd ? null : _table.Rows[_next++];
            }
        }
    }

    /// <summary>A task API object per thread, for walks over several calls.</summary>
    public class ThreadTaskApi : PerThread<TaskApi>
    {
        public ThreadTaskApi() : base(() => new TaskApi())
        {
        }
    }

    /// <summary>A walk over the machines of a task, per thread.</summary>
    public class ThreadEnumTaskMachines : PerThread<ThreadEnumTaskMachines.TaskMachineEnum>
    {
        public ThreadEnumTaskMachines() : base(() => new TaskMachineEnum())
        {
        }

        public class TaskMachineEnum
        {
            readonly ThreadTable.IncrementingDataTable _rows = new ThreadTable.IncrementingDataTable();

            /// <summary>Starts a walk over the task's machines with their device data.</summary>
            public bool OpenTaskMachineEnumeration(int taskId)
            {
                _rows.Table = DBCache.db.ExecuteDataTableP(TaskMachine.MachineSelect + " WHERE L.LD_TASK_IDN = ? ORDER BY L.COMPUTER_IDN", taskId);
                return true;
            }

            /// <summary>Starts a walk over the rows of the given statement.</summary>
            public bool OpenTaskMachineEnumeration(string sql)
            {
                _rows.Table = DBCache.db.ExecuteDataTable(sql);
                return true;
            }

            public bool GetNext(out MACHINE_DATA machine)
            {
                DataRow row = _rows.GetNextRow();
                machine = row == null ? new MACHINE_DATA() : TaskMachine.GetTaskMachineData(row);
                return row != null;
            }
        }
    }

    /// <summary>Helpers for the scripts a task runs.</summary>
    public static class TaskUtils
    {
        /// <summary>Whether the script (by name) has commands for the preboot environment: lines that begin "ENV," or "ENV=".</summary>
        static bool HasCommandsFor(string scriptName, string environment)
        {
            if (string.IsNullOrEmpty(scriptName))
                return false;
            string path = EScript.GetFullPath(scriptName.Trim(), DBCache.db.CoreName);
            if (!System.IO.File.Exists(path))
                return false;
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                string l = line.TrimStart();
                int end = l.IndexOfAny(new[] { ',', '=' });
                if (end > 0 && string.Compare(l.Substring(0, end).Trim(), environment, true) == 0)
                    return true;
            }
            return false;
        }

        public static bool CanScriptBeRunFromDos(string scriptName)
        {
            return HasCommandsFor(scriptName, "DOS");
        }

        public static bool CanScriptBeRunFromWinpe(string scriptName)
        {
            return HasCommandsFor(scriptName, "WINPE");
        }

        public static bool CanScriptBeRunFromLinuxpe(string scriptName)
        {
            return HasCommandsFor(scriptName, "LINUXPE");
        }

        /// <summary>The file that lists the streamed documents a task's removal takes away.</summary>
        public static string StreamedDocumentRemoveXmlName(int taskId)
        {
            return string.Format("StreamedDocumentRemove_{0}.xml", taskId);
        }
    }
}
