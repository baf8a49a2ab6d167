using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>A program the scheduler runs for a task (LD_SCHEDULE_EXE), known by its name.</summary>
    public class DBScheduleExe : DBSaveable
    {
        [EColumn] public string EXE_NAME;

        public int ID { get; set; } = -1;

        /// <summary>Looks the ID up by EXE_NAME; true when the program is known.</summary>
        public bool LoadID()
        {
            if (!string.IsNullOrEmpty(EXE_NAME))
                ID = DBCache.db.ExecuteScalarP("SELECT LD_SCHEDULE_EXE_IDN FROM LD_SCHEDULE_EXE WHERE EXE_NAME = ?", -1, EXE_NAME);
            return ID > 0;
        }

        public string TableName
        {
            get { return "LD_SCHEDULE_EXE"; }
        }

        public string IDColumnName
        {
            get { return "LD_SCHEDULE_EXE_IDN"; }
        }

        public void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
        }
    }
}
