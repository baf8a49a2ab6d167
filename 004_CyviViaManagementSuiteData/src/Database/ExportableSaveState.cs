using System;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>How Exportable.SaveToDB(coreName, ...) reaches the core's database.</summary>
    public enum SaveMethod
    {
        Database = 0,
        WebService = 1,
    }

    /// <summary>
    /// What the thread's exportable save is doing: whether objects are being written to the
    /// database (rather than exported to a file) and the kind of save under way. Exportable sets it
    /// around a save; a caller that serializes in the middle of a save pushes a fresh state and
    /// pops the old one afterwards.
    /// </summary>
    public class ExportableSaveState
    {
        [ThreadStatic] static ExportableSaveState _current;

        bool _savingToDB;
        SaveTypeEnum _globalSaveType = SaveTypeEnum.Normal;

        static ExportableSaveState Current
        {
            get { return _current ?? (_current = new ExportableSaveState()); }
        }

        public static bool SavingToDB
        {
            get { return Current._savingToDB; }
            set { Current._savingToDB = value; }
        }

        public static SaveTypeEnum GlobalSaveType
        {
            get { return Current._globalSaveType; }
            set { Current._globalSaveType = value; }
        }

        /// <summary>Hands back the thread's state and starts a fresh one in its place.</summary>
        public static ExportableSaveState PushAndResetSaveState()
        {
            ExportableSaveState old = Current;
            _current = new ExportableSaveState();
            return old;
        }

        public static void PopSaveState(ExportableSaveState state)
        {
            _current = state;
        }
    }
}
