/*
 * Static helpers for native and zip compression, XML serialization to files, memory and streams
 * with an optional SHA-256 check, per-feature license lookups, per-user settings stored through
 * PatchSettings and cached in DBCache, registry reads, and database repair and upgrade routines.
 * GetLicense needs a license manager, which SetLicenseManager sets and Initialize creates when
 * none is set; Initialize then fills the static licensing flags from cached lookups.
 * PatchbizBackgroundTasks is the background entry point, running telemetry, the delivery-method
 * repair and the reputation database refresh in separate try blocks. The upgrade routines rewrite
 * outdated patch source URLs both in vaminer task configs and in the stored PatchSources.xml
 * setting.
 */
namespace CyviVia.ManagementSuite.PatchBiz
{
    using ICSharpCode.SharpZipLib.Zip;
    using CyviVia.ManagementSuite.Data;
    using CyviVia.ManagementSuite.Data.Utils;
    using CyviVia.ManagementSuite.Database;
    using CyviVia.ManagementSuite.KeyValue;
    using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
    using CyviVia.ManagementSuite.PatchBiz.XML;
    using CyviVia.ManagementSuite.SoftwareDistribution.Business;
    using CyviVia.ManagementSuite.UserManagement.Business;
    using Microsoft.CSharp;
    using Microsoft.Win32;
    using System;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.OleDb;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Linq;
    using Quamenia.ManagementSuite.Telemetry;

    /// <summary>
    /// Apart from an empty public constructor everything here is static, so the license flags,
    /// spyware counts, cached core name and license cache are shared by every caller in the
    /// process.
    /// </summary>
    public class GlobalBiz
    {
        /// <summary>
        /// Name of the setting that caps stored security activity entries; the matching default of
        /// 5000 is also passed by DeserializeObjectFromFile to Thread.Sleep, as a wait in
        /// milliseconds after an out-of-memory failure.
        /// </summary>
        public const string SECURITY_ACTIVITY_THRESHOLD = "HipsActivityMaxEntries";
        public const int SECURITY_ACTIVITY_THRESHOLD_DEFAULT_VALUE = 5000;
        /// <summary>
        /// Lock object shared by both Collect overloads, so forced garbage collections requested
        /// from several threads run one at a time.
        /// </summary>
        private static object lockThis = new object();
        /// <summary>
        /// Process-wide flag for the delivery-method repair; it starts false, so the repair can run
        /// once per process load.
        /// </summary>
        private static bool applied_fix_for_TFS214567 = false;

        /// <summary>
        /// Native compression entry points, marshalled as ANSI with the cdecl convention.
        /// CompressData and DecompressData take the input bytes and a size that the callers read
        /// back as the length of the returned native buffer; that buffer has to be copied out and
        /// then released with FreeResult, which CompressBytes and DecompressBytes do in that order.
        /// </summary>
        [DllImport("ldzip.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "DecompressData")]
        private static extern IntPtr DecompressData(byte[] data, ref int size);
        [DllImport("ldzip.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "CompressData")]
        private static extern IntPtr CompressData(byte[] data, ref int size);
        [DllImport("ldzip.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "LDCompressFile")]
        private static extern uint LDCompressFile(string fileIn, string fileOut);
        [DllImport("ldzip.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FreeResult")]
        private static extern void FreeResult(IntPtr result);

        /// <summary>
        /// Compresses one file into another through the native library; any nonzero return from
        /// LDCompressFile counts as success and zero as failure.
        /// </summary>
        public static bool CompressFile(string input, string output)
        {
            return LDCompressFile(input, output) != 0;
        }

        /// <summary>
        /// Repairs tasks whose DeliveryMethod_Idn names no AgentBehavior row, then removes a
        /// SWD_DefaultDeliveryMethod key that points nowhere. The helper executable runs before any
        /// task is touched, so each repaired task is pointed at the default that
        /// DefaultDeliveryMethod.Instance returns for its type after the helper has finished.
        /// </summary>
        public static void Fix_for_TFS214567()
        {
            // Do not run more than once after a reset 
            if (applied_fix_for_TFS214567)
            {
                return;
            }
            // The flag is set before any work, so if a query or the helper process throws, the
            // repair is still not retried in this process; PatchbizBackgroundTasks discards that
            // exception without logging it.
            applied_fix_for_TFS214567 = true;

            // find all the bad task ids first
            RollingLog.Log("Checking for tasks that point to non-existent delivery methods");
            // Counting first lets the helper process and the per-type loop be skipped when nothing
            // is broken; a DeliveryMethod_Idn of 0 or less is not counted and is left alone.
            int numBadTasks = ((Database)DBCache.db).ExecuteScalar("Select count(ld_task_idn) from ld_task where DeliveryMethod_Idn > 0 and DeliveryMethod_Idn not in (Select AgentBehavior_Idn from AgentBehavior)");
            if (numBadTasks > 0)
            {
                // FIRST - make sure (by invoking swdCoreCustomAction) that there's a valid AgentBehavior for all DefaultDeliveryMethod values
                string setupPath = Path.Combine(DB.SetupPath, "swdCoreCustomAction.exe");

                // UseShellExecute is false so the executable is started directly; WaitForExit
                // blocks until it ends, since the per-type updates below read the default delivery
                // methods it is run to guarantee.
                ProcessStartInfo processStartInfo = new ProcessStartInfo(setupPath);
                processStartInfo.UseShellExecute = false;
                using (Process process = Process.Start(processStartInfo))
                {
                    process.WaitForExit();
                }

                // SECOND - step thru all the tasks, fetch the correct default delivery method for the task type, and update it since it doesn't point to an actual entry in AgentBehavior
                ETask.TaskTypeEnum[] badTaskTypes = { ETask.TaskTypeEnum.eDelivery, ETask.TaskTypeEnum.eUpdate, ETask.TaskTypeEnum.eCollectMachine };
                // Only these three task types are repaired; broken tasks of any other type are
                // included in the count above but keep their delivery method id.
                foreach (ETask.TaskTypeEnum type in badTaskTypes)
                {
                    // Same condition as the count query, narrowed to one task type; each matching
                    // task is then updated on its own row.
                    DataTable dt = ((Database)DBCache.db).ExecuteDataTableP("Select ld_task_idn from ld_task where TaskType = ? and DeliveryMethod_Idn > 0 and DeliveryMethod_Idn not in (Select AgentBehavior_Idn from AgentBehavior)", new object[] { (int)type });
                    RollingLog.Log("Found {0} tasks of type {1} that point to non-existent delivery methods", dt.Rows.Count, type);
                    if (dt.Rows.Count > 0)
                    {
                        // Fetched once per task type and reused for every task row of that type.
                        DefaultDeliveryMethod defaultDM = DefaultDeliveryMethod.Instance(type);
                        foreach (DataRow dr in dt.Rows)
                        {
                            int taskId = dr.GetInt("LD_Task_Idn");
                            RollingLog.Log("Setting task id {0} delivery method id to {1}", taskId, defaultDM.DefaultDM.Id);
                            ((Database)DBCache.db).ExecuteUpdateP("LD_Task", "DeliveryMethod_Idn", defaultDM.DefaultDM.Id, taskId);
                        }
                    }
                }
                RollingLog.Log("Finished repairing tasks");
            }
            else
            {
                RollingLog.Log("All tasks point to actual AgentBehavior entries.");
            }

            // relink the KeyValue SWD_DefaultDeliveryMode value if it doesn't point to an actual AgentBehavior entry
            RollingLog.Log("Verifying that KeyValue 'SWD_DefaultDeliveryMethod' points to an actual AgentBehavior");
            // A stored id of 0 or less skips the existence check below and leaves the key in
            // place.
            int currentDefaultId = ((Database)DBCache.db).ExecuteScalarP("Select IntValue from KeyValue where KeyName = ?", new object[] { "SWD_DefaultDeliveryMethod" });
            // Example: IntValue 42 with no AgentBehavior_Idn 42 gives a count of 0, so the
            // KeyValue row is deleted; if behavior 42 exists the count is 1 and nothing changes.
            if (currentDefaultId > 0 && 0 == ((Database)DBCache.db).ExecuteScalarP("Select count(AgentBehavior_Idn) from AgentBehavior where AgentBehavior_Idn = ?", new object[] { currentDefaultId }))
            {
                RollingLog.Log("Deleting KeyValue 'SWD_DefaultDeliveryMethod' record for nonexistent default delivery method value of {0}", currentDefaultId);
                ((Database)DBCache.db).ExecuteNonQueryP("Delete KeyValue where KeyName = ?", new object[] { "SWD_DefaultDeliveryMethod" });
            }
        }

        /// <summary>
        /// A stored EnsureReputationGoodDbExists of 0 turns this check off; when unset it reads 1
        /// and the check runs. The rebuild is skipped only when the zip exists, a last-build date
        /// is recorded, and the last override date is strictly earlier than that build.
        /// </summary>
        private static void EnsureReputationGoodDbExists()
        {
            if (PatchSettings.GetIntValue("EnsureReputationGoodDbExists", 1) == 0)
                return;

            // Runs after client check-in as a schedulable core background task
            // First, check to see if we should build the reputation database to update BINs in AntiMalwareSignature table
            // If file doesnt exist or an override has occurred, rebuild the database
            if (File.Exists(TrustedFileDB.ReputationGoodDBPath + ".zip"))
            {
                DateTime gooddblastmodifieddate = PatchSettings.GetDateValue("LastBuiltReputationGoodDb");

                if (gooddblastmodifieddate > DateTime.MinValue) //not never
                {
                    DateTime lastoveriddate = PatchSettings.GetDateValue("LastOverrodeReputation");

                    // Example: a build recorded one day and an override recorded the next make
                    // lastoveriddate later, so this test fails and the rebuild below runs; equal
                    // dates also rebuild, because the test is strictly less than.
                    if (lastoveriddate < gooddblastmodifieddate)
                        return;
                }
            }

            // else create/overwrite the good db
            TrustedFileDB.BuildDefaultRemoteDotDB(false);
        }



        /// <summary>
        /// Each stage has its own try block, so a failure in telemetry or in the delivery-method
        /// repair does not stop the later stages; repair exceptions are dropped without logging. In
        /// the last block, an exception while writing the out-of-date remote files skips
        /// EnsureReputationGoodDbExists for this run.
        /// </summary>
        public static void PatchbizBackgroundTasks()
        {
            try
            {
                Telemetry.BackgroundTasks();
            }
            catch (Exception ex)
            {
                RollingLog.Log("BackgroundTasks - telemetry failed: '{0}'", new object[] { ex.Message });
            }

            try
            {
                Fix_for_TFS214567();
            }
            catch
            {
            }

            try
            {
                TrustedFileDB.WriteRemoteDBFilesThatAreOutOfDate();

                EnsureReputationGoodDbExists();
            }
            catch (Exception ex)
            {
                RollingLog.Log("BackgroundTasks - EPS application file list update error: '{0}'", new object[] { ex.Message });
            }
        }

        /// <summary>
        /// Sends one telemetry event per machine of a finished client setup task, carrying the
        /// device id and the client config GUID kept in the task's config parameters. Rows whose
        /// CFG_PARAMS is null or an empty blob send nothing.
        /// </summary>
        public static void ClientSetupTaskCompleted(int taskId, int[] machineIds)
        {
            //Get the clientConfigGuid used for each machine in the task
            string selectSql = string.Format("SELECT DeviceId, CFG_PARAMS FROM LD_TASK_MACHINE AS tm " +
                    "LEFT JOIN Computer AS c ON c.Computer_Idn = tm.COMPUTER_IDN " +
                    "LEFT JOIN LD_TASK as t on t.LD_TASK_IDN = tm.LD_TASK_IDN " +
                    "LEFT JOIN LD_TASK_CONFIG as tc on tc.LD_TASK_CONFIG_IDN = t.LD_TASK_CONFIG_IDN " +
                    "WHERE tm.LD_TASK_IDN = {0} AND tm.COMPUTER_IDN IN ({1})", taskId, string.Join(",", machineIds)
            );

            // The SQL text is built with string.Format from the integer task id and the
            // comma-joined integer machine ids, so only numbers enter the statement; the left
            // joins yield a null CFG_PARAMS when a task has no config row.
            DataTable dtDeviceIdAndClientConfigGuids = ((Database)DBCache.db).ExecuteDataTable(selectSql);


            //Format and send the track event for each machine in the task 
            foreach (DataRow row in dtDeviceIdAndClientConfigGuids.Rows)
            {
                if (row["CFG_PARAMS"] != DBNull.Value)
                {

                    byte[] blob = (byte[])row["CFG_PARAMS"];
                    if (blob.Length == 0)
                        continue;

                    Dictionary<string, string> telemetryProperties = new Dictionary<string, string>();
                    telemetryProperties["DeviceId"] = Convert.ToString(row["DeviceId"]);
                    // The blob is decoded as UTF-8, trailing NUL characters are removed, and only
                    // the first tab-separated field is kept. Example: the bytes of "abc", a tab,
                    // "x" and two NULs give "abc".
                    telemetryProperties["ClientConfigGuid"] = Encoding.UTF8.GetString(blob).TrimEnd('\0').Split('\t')[0];

                    Telemetry.TrackEvent(Telemetry.Component.SoftwareDistribution, Telemetry.Functionality.ClientSetupTaskCreatedAndRun, Telemetry.FunctionalityAction.Run, telemetryProperties);
                }
            }
        }

        /// <summary>
        /// Forces a full garbage collection through Collect before compressing. count goes in as
        /// the input length and holds the compressed length afterwards; the native buffer is copied
        /// into a managed array of that size and only then freed with FreeResult, so the returned
        /// array does not depend on native memory.
        /// </summary>
        public static byte[] CompressBytes(byte[] input)
        {

            Collect();
            int count = input.Length;
            IntPtr buffer = CompressData(input, ref count);
            byte[] result = new byte[count];
            Marshal.Copy(buffer, result, 0, count);
            FreeResult(buffer);
            return result;
        }

        /// <summary>
        /// FileMode.Create creates the file or truncates an existing one before the bytes are
        /// written; any exception is logged and reported as false instead of being thrown.
        /// </summary>
        public static bool PutFileContents(string fullPath, byte[] fileContents)
        {
            try
            {
                using (BinaryWriter bw = new BinaryWriter(File.Open(fullPath, FileMode.Create)))
                {
                    bw.Write(fileContents);
                    return true;
                }
            }
            catch (Exception exception)
            {
                RollingLog.Log("PutFileContents failed writing to file '{0}'.  {1}", new object[] { fullPath, exception.Message });
                return false;
            }
        }

        /// <summary>
        /// Collects all generations while holding lockThis, so concurrent callers wait for each
        /// other instead of starting overlapping collections.
        /// </summary>
        public static void Collect()
        {
            lock (lockThis)
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Collects generation 0 up to the given generation; shares lockThis with the parameterless
        /// overload.
        /// </summary>
        public static void Collect(int generation)
        {
            lock (lockThis)
            {
                GC.Collect(generation);
            }
        }

        // File utils:

        // This will load the file in RAM.  Try to avoid using this method for big files
        public static byte[] GetFileContents(string fullPath)
        {
            // Reads the whole file with one ReadBytes call sized from the stream length cast to
            // int. An empty file is logged and returns null rather than an empty array; a missing
            // file throws from File.OpenRead because nothing here catches it.
            byte[] bytes;
            int fileLength = 0;
            using (FileStream fs = File.OpenRead(fullPath))
            {
                using (BinaryReader r = new BinaryReader(fs))
                {
                    fileLength = (int)fs.Length;
                    bytes = r.ReadBytes(fileLength);
                }
            }

            if (fileLength <= 0)
            {
                RollingLog.Log("GetFileContents error: File size was 0 for {0}", new object[] { fullPath });
                return null;
            }

            return bytes;
        }

        /// <summary>
        /// Inverse of CompressBytes with the same buffer handling: count goes in as the compressed
        /// length and comes back as the decompressed length, and the native buffer is copied before
        /// FreeResult releases it. Unlike CompressBytes it does not force a collection first.
        /// </summary>
        public static byte[] DecompressBytes(byte[] input)
        {
            int count = input.Length;
            IntPtr buffer = DecompressData(input, ref count);
            byte[] result = new byte[count];
            Marshal.Copy(buffer, result, 0, count);
            FreeResult(buffer);
            return result;
        }

        /// <summary>
        /// Serializes o as XML of its runtime type into the caller's stream and leaves the stream
        /// open. Any failure, including a null o whose GetType call throws inside the try, is
        /// logged with the full exception text and returns false.
        /// </summary>
        static public bool SerializeObjectToStream(Stream writer, object o)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(o.GetType());
                ser.Serialize(writer, o);
                return true;
            }
            catch (Exception exception)
            {
                RollingLog.Log(exception.ToString(), new object[] { });
                return false;
            }
        }

        /// <summary>
        /// Relies on SerializeObjectToMemory for the XML bytes and decodes them as UTF-8.
        /// </summary>
        static public string SerializeObjectToString(object o)
        {
            byte[] memory = SerializeObjectToMemory(o);
            return Encoding.UTF8.GetString(memory);
        }

        /// <summary>
        /// Recursively replaces empty values with null. Empty strings and empty collections come
        /// back as null; a non-empty collection has each element processed in place but is returned
        /// as the same collection. For any other object each public instance field and public
        /// property is processed, and a member whose cleaned value is null is set to null unless it
        /// already was.
        /// </summary>
        static public object NullOutIfEmpty(object o)
        {
            if (o == null)
                return null;
            if (o is string)
            {
                if (((string)o).Length == 0)
                    return null;
                return o;
            }
            if (o is ICollection)
            {
                if (((ICollection)o).Count == 0)
                    return null;

                // forcing the fields to be enumerated by doing this looping thing
                foreach (object child in (ICollection)o)
                {
                    NullOutIfEmpty(child);
                }

                return o;
            }
            Type type = o.GetType();
            bool allEmptyStrings = true;
            bool foundOne = false;
            FieldInfo[] finf = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
            // Fields typed as the object's own type are skipped, so a direct self-reference is not
            // followed into endless recursion.
            foreach (FieldInfo f in finf)
            {
                // Things should make it through the serialization to LDDiags, and there any fields referencing a parent class 
                // are lost anyway, so removing this won't change much at that end.  The serialization dies in the loop below.
                if (f.FieldType != type)
                {
                    foundOne = true;
                    object oldo = f.GetValue(o);
                    object newo = NullOutIfEmpty(oldo);
                    if (newo == null)
                    {
                        if (oldo != null)
                            f.SetValue(o, newo);
                    }
                    else
                    {
                        allEmptyStrings = false;
                    }
                }
            }
            // Properties are listed again from the runtime type; exceptions from a getter are not
            // caught, while a failing setter is ignored below.
            PropertyInfo[] pinf = o.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
            foreach (PropertyInfo p in pinf)
            {
                // Things should make it through the serialization to LDDiags, and there any fields referencing a parent class 
                // are lost anyway, so removing this won't change much at that end.  The serialization dies in the loop below.
                if (p.PropertyType != type)
                {
                    foundOne = true;
                    object oldo = p.GetValue(o, null);
                    object newo = NullOutIfEmpty(oldo);
                    if (newo == null)
                    {
                        if (oldo != null)
                        {
                            try           // there are properties that can be "got", but not set, like 
                            {               // when they are in the other direction, like parent-child
                                p.SetValue(o, newo, null);
                            }
                            catch
                            { }
                        }
                    }
                    else
                    {
                        allEmptyStrings = false;
                    }
                }
            }
            // The object is returned as null only when at least one member was examined, every
            // examined member came back null, and both type tests pass; in every other case the
            // same instance comes back with its empty members nulled.
            if (foundOne && allEmptyStrings && !type.IsValueType && Nullable.GetUnderlyingType(type) != null)
                return null;
            return o;
        }

        /// <summary>
        /// Per-user flag stored as 1 or 0 under WarnIfOldBases plus the user id; an unset value
        /// reads as 1, so warnings are on until the user turns them off.
        /// </summary>
        public static bool ShouldWarnForOldBases
        {
            get
            {
                return (PatchSettings.GetIntValue("WarnIfOldBases." + UserID.ToString(), 1) != 0);
            }

            set
            {
                PatchSettings.SetIntValue("WarnIfOldBases." + UserID.ToString(), (value) ? 1 : 0);
            }
        }

        /// <summary>
        /// Per-user flag under AcknowledgedRemoveAVIsNecessary plus the user id; unlike
        /// ShouldWarnForOldBases it reads 0 when unset, so it is false until set.
        /// </summary>
        public static bool AcknowledgedRemoveAVIsNecessary
        {
            get
            {
                return (PatchSettings.GetIntValue("AcknowledgedRemoveAVIsNecessary." + UserID.ToString(), 0) != 0);
            }

            set
            {
                PatchSettings.SetIntValue("AcknowledgedRemoveAVIsNecessary." + UserID.ToString(), (value) ? 1 : 0);
            }
        }

        /// <summary>
        /// Taken once from the static version property when the class is first initialized.
        /// </summary>
        public static readonly string ProductVersion = LicenseManager.CurrentDatabaseDLLVersionStatic;
        /// <summary>
        /// Set through SetLicenseManager, directly or from Initialize when still null; GetLicense
        /// and GetAuthorizationDocument dereference it, so one of those two must run first.
        /// </summary>
        private static LicenseManager LicenseManager = null;
        /// <summary>
        /// Per-feature license cache, guarded by locking the dictionary itself and emptied whenever
        /// the license manager is replaced.
        /// </summary>
        private static Dictionary<string, License> _licenses = new Dictionary<string, License>();

        /// <summary>
        /// A stored 0 means unset, so both the getter and the setter map 0 to DEFAULT_THRESHOLD
        /// (3); writing 0 stores 3, and negative values pass through unchanged.
        /// </summary>
        public static int OutOfDateThreshold
        {
            get
            {
                int thresh = PatchSettings.GetIntValue("PatternFileOutOfDateThreshold");
                if (thresh == 0)
                    thresh = DEFAULT_THRESHOLD;

                return thresh;
            }
            set
            {
                int thresh = value;
                if (thresh == 0)
                    thresh = DEFAULT_THRESHOLD;

                PatchSettings.SetIntValue("PatternFileOutOfDateThreshold", thresh);
            }
        }

        // default 7
        public static int AVLicenseOutOfDateThreshold
        {
            // Same zero mapping as OutOfDateThreshold under its own setting key, with
            // DEFAULT_AVLICENSE_THRESHOLD in place of DEFAULT_THRESHOLD.
            get
            {
                int thresh = PatchSettings.GetIntValue("AVLicenseOutOfDateThreshold");
                if (thresh == 0)
                    thresh = DEFAULT_AVLICENSE_THRESHOLD;

                return thresh;
            }
            set
            {
                int thresh = value;
                if (thresh == 0)
                    thresh = DEFAULT_AVLICENSE_THRESHOLD;

                PatchSettings.SetIntValue("AVLicenseOutOfDateThreshold", thresh);
            }
        }
        /// <summary>
        /// Values substituted for a 0 threshold by the two properties above.
        /// </summary>
        private const int DEFAULT_THRESHOLD = 3;
        private const int DEFAULT_AVLICENSE_THRESHOLD = 7;

        /// <summary>
        /// Unlike the per-user flags above, this is a raw integer under one key shared by all
        /// users, reading 1 when unset; the setter stores the value as given.
        /// </summary>
        public static int ShouldWarnForOldGatherHistoryData
        {
            get
            {
                return PatchSettings.GetIntValue("WarnIfOldGatherHistory", 1);
            }

            set
            {
                PatchSettings.SetIntValue("WarnIfOldGatherHistory", value);
            }
        }

        //Serialize the object as an xml stream
        public static bool SerializeObjectToFile(object o, string filename)
        {
            // Makes up to ten attempts. The not-found and path-too-long handlers come before
            // IOException because those exception types derive from it, and they stop retrying at
            // once. Any other IOException waits 50 ms and retries, and on the tenth attempt is
            // rethrown, so a caller sees the exception after about 450 ms of waiting. Other
            // exceptions are logged and give false.
            for (int tries = 0; tries < 10; tries++)
            {
                try
                {
                    String DirName = Path.GetDirectoryName(filename);
                    if (!Directory.Exists(DirName))
                        Directory.CreateDirectory(DirName);

                    bool ok;
                    using (Stream writer = File.Create(filename))
                    {
                        ok = SerializeObjectToStream(writer, o);
                    }
                    // A failed serialization deletes the just-created file, so no truncated XML
                    // stays at the path.
                    if (!ok)
                        File.Delete(filename);
                    return ok;
                }
                catch (FileNotFoundException)
                {
                    RollingLog.Log("File '{0}' not found", new object[] { filename });
                    break;
                }
                catch (DirectoryNotFoundException)
                {
                    RollingLog.Log("Directory '{0}' not found", new object[] { filename });
                    break;
                }
                catch (PathTooLongException)
                {
                    RollingLog.Log("Path '{0}' too long", new object[] { filename });
                    break;
                }
                catch (IOException e)
                {
                    if (tries >= 9)
                        throw e;
                    RollingLog.Log("Info: File '{0}' in use on pass {1} in SerializeObjectToFile", filename, tries);
                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    RollingLog.Log("SerializeObjectToFile error:  Couldn't serialize to <{0}>.  {1}", new object[] { filename, ex.Message });
                    break;
                }
            }

            return false;
        }

        //Serialize the object as an xml stream
        public static byte[] SerializeObjectToMemory(object o)
        {
            // Serializes into a MemoryStream, rewinds it and copies its full length into a new
            // array; returns null when serialization reports failure or when anything else throws.
            try
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    bool ok = SerializeObjectToStream(memStream, o);
                    if (!ok)
                        return null;

                    byte[] memory = new byte[memStream.Length];
                    memStream.Seek(0, SeekOrigin.Begin);
                    memStream.Read(memory, 0, (int)memStream.Length);
                    return memory;
                }
            }
            catch (Exception ex)
            {
                RollingLog.Log("SerializeObjectToMemory failed: " + ex.ToString(), new object[] { });
                return null;
            }
        }

        /// <summary>
        /// Wraps the bytes in a MemoryStream and delegates with no expected hash, so no hash
        /// comparison is made; being a MemoryStream already, it is used directly instead of being
        /// copied.
        /// </summary>
        public static object DeserializeObjectFromMemory(byte[] memory, Type type)
        {
            using (MemoryStream memStream = new MemoryStream(memory))
            {
                return DeserializeObjectFromStream(memStream, type, null);
            }
        }

        /// <summary>
        /// Generic counterpart reading XML from a string; it applies no hashing, and
        /// deserialization errors propagate to the caller.
        /// </summary>
        public static T DeserializeObjectFromString<T>(string data)
        {
            using (StringReader reader = new StringReader(data))
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                return (T)ser.Deserialize(reader);
            }
        }

        /// <summary>
        /// Joins at most maxItems strings with commas and adds "..." when items were left out.
        /// Example: a, b, c with maxItems 2 builds "a,b,", trims it to "a,b", and since i stops at
        /// 2, below Count 3, returns "a,b...". Spaces are trimmed with the commas, so a last item
        /// ending in spaces loses them.
        /// </summary>
        public static string ToCommaDelimitedString(List<string> strings, int maxItems)
        {
            string Str = "";
            int i = 0;

            for (; i < strings.Count && i < maxItems; i++)
            {
                Str += strings[i] + ",";
            }

            Str = Str.TrimEnd(new char[] { ',', ' ' });

            if (i < strings.Count)
                Str += "...";

            return Str;
        }

        /// <summary>
        /// Deserializes XML of the given type from a stream, optionally checking its SHA-256
        /// against an expected value. A MemoryStream input is used directly; any other stream is
        /// copied into a MemoryStream that the finally block closes, while the caller's own stream
        /// is left open. A null input or a hash mismatch returns null.
        /// </summary>
        public static object DeserializeObjectFromStream(Stream input, Type type, string sha256)
        {
            if (input == null)
                return null;

            MemoryStream memStream = input as MemoryStream;
            if (memStream == null)
                memStream = StreamHelper.SuckIntoSeekableMemoryStream(input);

            try
            {
                XmlSerializer ser = new XmlSerializer(type);
                // Rewinding before deserializing and again before hashing makes both read the
                // whole content, whatever the stream position was on entry.
                memStream.Seek(0, SeekOrigin.Begin);
                object result = ser.Deserialize(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                // SHA256 field was added 980.  We don't have a totally up-to-date cp_container instance, but we do have CP deserialization
                // and update in this code so we call here to update the files.  The Hash will be set if we are getting a VulnerabilityXML or PatchProductXML.
                // If we got some other type, as is the case when we move an LDPackage manually, we don't want to calculate it for that.
                string calcdsha256 = "";
                // Example of the checks: with sha256 null the hash is computed and stored only on
                // the two XML types and never compared; with sha256 "" and another type nothing is
                // computed, calcdsha256 stays "", and the comparison passes; with a non-empty
                // sha256 the comparison is an ordinal, case-sensitive string match.
                if (result is VulnerabilityXML ||
                    result is PatchProductXML ||
                    !string.IsNullOrEmpty(sha256))
                {
                    try
                    {
                        calcdsha256 = StreamHelper.CalculateSHA256Hash(memStream);
                    }
                    catch
                    {
                        calcdsha256 = "failed to calculate";
                    }
                    if (result is VulnerabilityXML)
                        ((VulnerabilityXML)result).Hash = calcdsha256;
                    else if (result is PatchProductXML)
                        ((PatchProductXML)result).Hash = calcdsha256;
                }
                // Only check if a hash was passed in here - in some cases, it might not have been, e.g. if the content is still packed as an ldpatch454.exe file. 
                if (sha256 != null)
                {
                    if (calcdsha256 != sha256)
                    {
                        ProgressEvent.TriggerEvent(ProgressEventTypes.Warning, string.Format(PatchResources.GetString("Sha256DoesntMatch"), sha256, calcdsha256));

                        // The alert is chosen by the requested type rather than by the type of the
                        // object produced, and labels the entry with result.ToString().
                        if (type == typeof(VulnerabilityXML) || type == typeof(PatchProductXML))
                            HashesDidntMatchAlert.AddInstance(result.ToString(), sha256, calcdsha256);

                        return null;
                    }
                }
                return result;
            }
            finally
            {
                if (memStream != input && memStream != null)
                    memStream.Close();
            }      
        }

        /// <summary>
        /// Opens the file and delegates with no expected hash, retrying up to ten times. An
        /// OutOfMemoryException on the first attempt forces a collection, waits 5000 ms and
        /// retries; on a later attempt it is logged and gives null. Missing files, folders and
        /// overlong paths log and give null; other IOExceptions wait 50 ms and retry, with the
        /// tenth rethrown. Other deserialization errors propagate to the caller.
        /// </summary>
        public static object DeserializeObjectFromFile(string filename, Type type)
        {
            for (int tries = 0; tries < 10; tries++)
            {
                try
                {
                    using (FileStream rStream = File.OpenRead(filename))
                    {
                        try
                        {
                            return DeserializeObjectFromStream(rStream, type, null);
                        }
                        catch (OutOfMemoryException)
                        {
                            if (tries == 0)
                            {
                                GlobalBiz.Collect();
                                Thread.Sleep(SECURITY_ACTIVITY_THRESHOLD_DEFAULT_VALUE);
                                continue;
                            }
                            RollingLog.Log("DeserializeFromFile failed reading '{0}'.  Out of memory exception.", new object[] { filename });
                            return null;
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    RollingLog.Log("File '{0}' not found", new object[] { filename });
                    break;
                }
                catch (DirectoryNotFoundException)
                {
                    RollingLog.Log("Directory '{0}' not found", new object[] { filename });
                    break;
                }
                catch (PathTooLongException)
                {
                    RollingLog.Log("Path '{0}' too long", new object[] { filename });
                    break;
                }
                catch (IOException e)
                {
                    if (tries >= 9)
                        throw e;
                    RollingLog.Log("Info: File '{0}' in use on pass {1} in DeserializeObjectFromFile", filename, tries);
                    Thread.Sleep(50);
                }
            }

            return null;
        }

        /// <summary>
        /// A feature with no license object counts as not authorized.
        /// </summary>
        public static bool IsAuthorized(string feature)
        {
            License license = GetLicense(feature);
            if (license == null)
                return false;
            return license.IsAuthorized;
        }

        /// <summary>
        /// Counts the whole days until expiry plus one, stores that in the public static diff, and
        /// reports true at 30 or less. Example: 29.5 days left gives Days 29 and diff 30, so true;
        /// 30.2 days gives diff 31, so false. An expired license gives diff 1 or less and also
        /// returns true.
        /// </summary>
        public static bool IsExpiring(string feature)
        {
            License license = GetLicense(feature);
            if (license == null)
                return false;
            diff = (license.UtcExpirationDate - DateTime.UtcNow).Days + 1;
            return diff <= 30;
        }
        /// <summary>
        /// Holds the count from the most recent IsExpiring call for any feature.
        /// </summary>
        public static int diff = 0;

        /// <summary>
        /// Feature flags filled by Initialize from GetLicense results; they keep their false
        /// defaults until Initialize runs.
        /// </summary>
        public static bool PatchManagerIsLicensed = false;
        public static bool SecurityManagerIsLicensed = false;
        public static bool BlockerIsLicensed = false;
        public static bool SpywareIsLicensed = false;
        public static bool SoftwareIsLicensed = false;
        public static bool DriversIsLicensed = false;
        public static bool AVIsLicensed = false;
        public static bool SWPackageIsLicensed = false;
        public static bool CyviViaAVIsLicensed = false;
        public static bool CyviViaAVSubscriptionIsLicensed = false;
        public static bool QuameniaAVBDSubscriptionIsLicensed = false;
        /// <summary>
        /// The license objects for the two AV features are kept alongside their flags for use
        /// within the assembly.
        /// </summary>
        internal static License CyviViaAVFeatureLicense = null;
        internal static License QuameniaAVSubscriptionFeatureLicense = null;
        public static bool HipsIsLicensed = false;
        public static bool CyviViaFirewallIsLicensed = false;
        public static bool DeviceControlIsLicensed = false;
        public static bool CustomDefinitionIsLicensed = false;
        public static bool WindowsFirewallIsLicensed = false;
        public static bool SLMIsLicensed = false;
        public static bool FDCCIsLicensed = false;
        public static bool LDDAIsLicensed = false;

        /// <summary>
        /// Replacing the manager empties the license cache, so later GetLicense calls query the new
        /// manager instead of returning entries obtained from the old one.
        /// </summary>
        public static void SetLicenseManager(LicenseManager lm)
        {
            LicenseManager = lm;
            _licenses.Clear();
        }

        /// <summary>
        /// Needs a license manager already set through SetLicenseManager or Initialize.
        /// </summary>
        public static byte[] GetAuthorizationDocument()
        {
            return LicenseManager.GetAuthorizationDocumentAsByteArray();
        }

        /// <summary>
        /// Asks the manager once per feature while holding the dictionary lock, passing the current
        /// version string from LicenseSettings. The result is cached even when null, so a missing
        /// license is not requested again until SetLicenseManager clears the cache.
        /// </summary>
        public static License GetLicense(string feature)
        {
            lock (_licenses)
            {
                if (!_licenses.ContainsKey(feature))
                {
                    _licenses[feature] = LicenseManager.GetLicense(feature, LicenseSettings.GetVersionString());
                }
                return _licenses[feature];
            }
        }

        //Accessor for the current user name
        public static string UserName
        {
            get
            {
                return (DBConsoleUser.CurrentUser.UserName);
            }
        }

        //Accessor for the user id
        public static int UserID
        {
            // Used to build the per-user setting keys of this class.
            get
            {
                return (DBConsoleUser.CurrentUser.ID);
            }
        }

        /// <summary>
        /// Sets the user on the shared DBCache.db data access layer before resolving that user's
        /// scopes, then returns the resolved scope id string; the UserID set here stays on that
        /// shared object after the call.
        /// </summary>
        public static string GetUserScopeIDs()
        {
            CyviViaDatabase db = DBCache.db;
            db.IDal.UserID = UserID;
            db.IDal.ResolveUserScopes(db.ConnectionString, UserID);
            return db.IDal.UserScopeIDs;
        }

        /// <summary>
        /// Per-user value cached in DBCache user data under CurrentVulType plus the user id; the
        /// delegate supplies the stored setting, or eOSVulDefault when unset. The setter writes
        /// both the setting and the cache so they agree.
        /// </summary>
        public static VulnerabilityType CurrentVulType
        {
            get
            {
                string key = "CurrentVulType." + DBConsoleUser.CurrentUser.ID.ToString();
                return DBCache.GetUserDataItem<VulnerabilityType>(key,
                    delegate()
                    {
                        VulnerabilityType t = (VulnerabilityType)PatchSettings.GetIntValue(key, (int)VulnerabilityType.eOSVulDefault);
                        return t;
                    }
                );
            }
            set
            {
                string key = "CurrentVulType." + DBConsoleUser.CurrentUser.ID.ToString();
                PatchSettings.SetIntValue(key, (int)value);
                DBCache.SetUserDataItem(key, value);
            }
        }

        /// <summary>
        /// Pass-through to Scope2's current scope; no per-user key is built here.
        /// </summary>
        public static int CurrentScopeIdn
        {
            get
            {
                return Scope2.CurrentScopeIdn;
            }
            set
            {
                Scope2.CurrentScopeIdn = value;
            }
        }

        /// <summary>
        /// Stored and cached per user like CurrentVulType, with the AllItems filter id as the value
        /// when no setting exists.
        /// </summary>
        public static int CurrentFilterIdn
        {
            get
            {
                string key = "CurrentFilterIdn." + DBConsoleUser.CurrentUser.ID.ToString();
                return DBCache.GetUserDataItem<int>(key,
                    delegate()
                    {
                        int ans = PatchSettings.GetIntValue(key, ViewFilter.AllItems.ID);
                        return ans;
                    }
                );
            }
            set
            {
                string key = "CurrentFilterIdn." + DBConsoleUser.CurrentUser.ID.ToString();
                PatchSettings.SetIntValue(key, value);

                // remove the "current active filter since the idn has changed"
                DBCache.UserData.Remove("CurrentActiveFilter." + DBConsoleUser.CurrentUser.ID.ToString());     // make sur it get's reloaded
                DBCache.SetUserDataItem(key, value);
            }
        }

        /// <summary>
        /// Registry key under HKEY_LOCAL_MACHINE holding one value per user name for the login
        /// alert choice, read by GetShowAlertAtLogin and written by SetShowAlertAtLogin.
        /// </summary>
        private const string SHOW_SEC_ALERT_FORM_REG = @"SOFTWARE\CyviVia\ManagementSuite\WinConsole\PreviousLogin";

        /// <summary>
        /// Builds major.minor.servicepack from the setup registry values. A missing key, an empty
        /// or missing ProductVersion, or a ProductVersion with fewer than two dot-separated parts
        /// falls back to CurrentVersionString2 plus ".0". Only the first two parts of
        /// ProductVersion are kept and an absent service pack becomes 0, so parts A.B.C with
        /// service pack S give A.B.S, and with none give A.B.0.
        /// </summary>
        public static string GetCoreVersionFromRegistry()
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\Setup\Version", false))
            {
                if (regKey == null)
                    return CurrentVersionString2 + ".0";

                //Get the Product and Version
                string sProdVer = null;
                string sProdSP = null;
                object oRegVal = regKey.GetValue("ProductVersion");
                //oRegVal could be null if the value doesn't exist
                if (oRegVal != null)
                    sProdVer = oRegVal.ToString();

                oRegVal = regKey.GetValue("ServicePack");
                //oRegVal could be null if the value doesn't exist
                if (oRegVal != null)
                    sProdSP = oRegVal.ToString();

                if (String.IsNullOrEmpty(sProdVer))
                    return CurrentVersionString2 + ".0";

                if (String.IsNullOrEmpty(sProdSP))
                    sProdSP = "0";

                string[] vers = sProdVer.Split('.');
                if (vers.Length < 2)
                    return CurrentVersionString2 + ".0";

                /* strip beta out so we can test betas against betas in the future */
                return String.Format("{0}.{1}.{2}", vers[0], vers[1], sProdSP);
            }
        }


        /// <summary>
        /// Returns the cached filter of the current user, loaded on first use from
        /// CurrentFilterIdn, with ViewFilter.AllItems when the load returns null. If the cached
        /// filter's ID no longer matches CurrentFilterIdn it is reloaded for this call, but the
        /// reload is not written back to the cache.
        /// </summary>
        public static ViewFilter CurrentActiveFilter
        {
            get
            {
                string key = "CurrentActiveFilter." + DBConsoleUser.CurrentUser.ID.ToString();
                ViewFilter filter = DBCache.GetUserDataItem<ViewFilter>(key,
                    delegate()
                    {
                        ViewFilter ans = ViewFilter.Load(CurrentFilterIdn);
                        if (ans == null)
                            ans = ViewFilter.AllItems;
                        return ans;
                    }
                );

                if (filter.ID != CurrentFilterIdn)
                    filter = ViewFilter.Load(CurrentFilterIdn);
                return filter;
            }
        }

        /// <summary>
        /// Spyware definition counts kept as display strings; null means not loaded yet, and
        /// InitializeSpywareDefInfo fills them.
        /// </summary>
        static public string SpywareFamilyCount = null;
        static public string SpywareSignatureCount = null;
        static public string SpywareRegistryCount = null;
        static public string SpywareFileHashCount = null;
        static public string SpywareFileNameCount = null;
        static public string SpywareDeepRegistryCount = null;
        static public string SpywareFolderCount = null;
        static public string SpywareHostCount = null;
        static public string SpywareProcessCount = null;

        /// <summary>
        /// Tests only the family and signature counts; a failed load in InitializeSpywareDefInfo
        /// leaves the counts as they were, so this stays true when the first load fails.
        /// </summary>
        public static bool SpywareCountsNeedInitialization
        {
            get
            {
                return ((SpywareFamilyCount == null) || (SpywareSignatureCount == null));
            }
        }

        /// <summary>
        /// Reads the signature file from the ldlogon share of the named core through a UNC path. A
        /// missing file sets every count to "0", which also ends the need for initialization; a
        /// file that fails to deserialize is logged and leaves all counts unchanged.
        /// </summary>
        public static void InitializeSpywareDefInfo(string corename)
        {
            string SpywareSignatureFile = string.Format(@"\\{0}\ldlogon\spyware\signatures.xml", corename);
            if (!File.Exists(SpywareSignatureFile))
            {
                SpywareFamilyCount = "0";
                SpywareSignatureCount = "0";
                SpywareRegistryCount = "0";
                SpywareFileHashCount = "0";
                SpywareFileNameCount = "0";
                SpywareDeepRegistryCount = "0";
                SpywareFolderCount = "0";
                SpywareHostCount = "0";
                SpywareProcessCount = "0";
            }
            else
            {
                try
                {
                    SignatureXML sf = SignatureXML.Deserialize(SpywareSignatureFile);
                    SpywareFamilyCount = sf.family.ToString();
                    SpywareSignatureCount = sf.SignaturesCount.ToString();
                    SpywareRegistryCount = sf.registry.ToString();
                    SpywareFileHashCount = sf.filehash.ToString();
                    SpywareFileNameCount = sf.filename.ToString();
                    SpywareDeepRegistryCount = sf.deepregistry.ToString();
                    SpywareFolderCount = sf.folder.ToString();
                    SpywareHostCount = sf.host.ToString();
                    SpywareProcessCount = sf.process.ToString();
                }
                catch (Exception ex)
                {
                    RollingLog.Log("InitializeSpywareDefInfo ERROR: " + ex.ToString(), new object[] { });
                }
            }
        }

        public GlobalBiz()
        {
        }

        //Finds a user id.  Used only for non-interactive agent launches...as in, without a user logged in.
        public static int GetAUserID()
        {
            // Looks up the console user named Public User, passing -1 to ExecuteScalarP with the
            // query; any exception is logged and also gives -1.
            try
            {
                CyviViaDatabase db = DBCache.db;
                string sql = "SELECT ConsoleUser_Idn from ConsoleUser where Username = ?";
                return db.ExecuteScalarP(sql, -1, new object[] { "Public User" });
            }
            catch (Exception ex)
            {
                RollingLog.Log(ex.ToString(), new object[] { });
                return -1;
            }
        }

        /// <summary>
        /// Cached core name; null until CoreName is first read, and reset to null by Initialize so
        /// the next read queries the database again.
        /// </summary>
        private static string _corename = null;
        public static string CoreName
        {
            get
            {
                if (_corename == null)
                {
                    CyviViaDatabase db = DBCache.db;
                    _corename = db.CoreName;
                }
                return _corename;
            }
        }

        //Return the location of the data for files needed by the agent.
        //Local on the core, remote on the worker core (in ldlogon...the fileserver)
        public static string LDLogon
        {
            // Both branches end in a backslash: on the core the folder is combined from the main
            // path with a trailing separator, elsewhere the configured path gets one appended when
            // missing, so callers can append file names directly.
            get
            {
                string ldl;
                if (IsCoreServer())
                {
                    ldl = Path.Combine(DB.LDMainPath, @"LDLogon\");
                }
                else
                {
                    ldl = DB.LDLogonPath;
                    if (!ldl.EndsWith(@"\"))
                        ldl += @"\";
                }
                return ldl;
            }
        }

        /// <summary>
        /// Reads the IsCore flag of the shared database object; LDLogon chooses its path from this.
        /// </summary>
        public static bool IsCoreServer()
        {
            return DBCache.db.IsCore;
        }

        // In registry, Core\Connections\Local\Rollup=1 means this core is acting as a rollup
        public static bool IsRollupCore()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite\Core\Connections\Local"))
            {
                if (key != null)
                {
                    // A missing Rollup value reads as 0; only a value converting to exactly 1
                    // counts, and a missing key means not a rollup.
                    object val = key.GetValue("Rollup", 0);
                    if (Convert.ToInt32(val) == 1)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns null both for a column the table lacks and for a null or DBNull cell, so
        /// optional columns can be read from tables that do not select them.
        /// </summary>
        private static object GetOptionalRowValue(DataRow row, string name)
        {
            if (!row.Table.Columns.Contains(name))
                return null;
            if (row[name] == null || row[name] == DBNull.Value)
                return null;
            return row[name];
        }

        /// <summary>
        /// Converts the optional value to a trimmed string, keeping null for an absent column or
        /// null cell; an all-space value becomes an empty string, not null.
        /// </summary>
        public static string GetOptionalRowStringValue(DataRow row, string name)
        {
            object ans = GetOptionalRowValue(row, name);
            if (ans == null)
                return null;
            return ans.ToString().Trim();
        }

        /// <summary>
        /// Any exception from RowHelper.GetInt gives defaultValue instead of propagating.
        /// </summary>
        public static int GetOptionalRowIntValue(DataRow row, string columnName, int defaultValue = 0)
        {
            try
            {
                return RowHelper.GetInt(row, columnName, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns defaultValue for DBNull or for a value Convert.ToDateTime rejects; the column
        /// has to exist, since the DBNull test indexes the row outside the try.
        /// </summary>
        public static DateTime? GetOptionalRowDateTimeValue(DataRow row, string columnName, DateTime? defaultValue)
        {
            if (row[columnName] != DBNull.Value)
            {
                try
                {
                    return Convert.ToDateTime(row[columnName]);
                }
                catch { }
            }
            return defaultValue;
        }

        public static bool CanChangeScanStatus
        {
            get
            {
                return ResolutionFactory.CheckRights(LDMSRights.PMUCanChangeScanStatus);
            }
        }

        public static bool CanChangeScopedScanStatus
        {
            get
            {
                return ResolutionFactory.CheckRights(LDMSRights.PMUCanChangeScopedScanStatus);
            }
        }

        /// <summary>
        /// Runs once per DBCache core data lifetime: GlobalBizInitialized is set before any work,
        /// so a later call returns at once even if this one throws partway. It clears the cached
        /// core name, creates a license manager when none is set, reads each feature license into
        /// its static flag, and ends with Vulnerability.UpgradeDependsOn.
        /// </summary>
        public static void Initialize(bool vaminer)
        {
            if (DBCache.GetCoreDataItem<bool>("GlobalBizInitialized", null))
                return;
            DBCache.SetCoreDataItem("GlobalBizInitialized", true);

            _corename = null;

            if (LicenseManager == null)
            {
                SetLicenseManager(new LicenseManager());
            }
            License license = GetLicense(@"Patch Management");

            // SLM authorization comes from the manager directly rather than from a cached feature
            // license.
            SLMIsLicensed = LicenseManager.IsSLMAuthorized();
            PatchManagerIsLicensed = license.IsAuthorized;

            license = GetLicense(@"Security Management");
            SecurityManagerIsLicensed = license.IsAuthorized;

            license = GetLicense(@"Spyware");
            SpywareIsLicensed = license.IsAuthorized;

            license = GetLicense(@"ApplicationBlocker");
            BlockerIsLicensed = license.IsAuthorized;

            license = GetLicense(@"PatchSoftware");
            SoftwareIsLicensed = license.IsAuthorized;

            license = GetLicense(@"PatchAV");
            AVIsLicensed = license.IsAuthorized;

            license = GetLicense(@"Federal Desktop");
            FDCCIsLicensed = license.IsAuthorized;

            // The data analytics flag is true when any of seven features is authorized; each later
            // lookup runs only while the flag is still false, so lookups stop at the first
            // authorized feature.
            license = GetLicense(@"DataAnalyticsAssetControl");
            LDDAIsLicensed = license.IsAuthorized;
            if (!LDDAIsLicensed)
            {
                license = GetLicense(@"DataAnalyticsDatabaseDoctor");
                LDDAIsLicensed = license.IsAuthorized;
            }
            if (!LDDAIsLicensed)
            {
                license = GetLicense(@"DataAnalyticsDataTranslationServices");
                LDDAIsLicensed = license.IsAuthorized;
            }
            if (!LDDAIsLicensed)
            {
                license = GetLicense(@"DataAnalyticsDiscoveryServices");
                LDDAIsLicensed = license.IsAuthorized;
            }
            if (!LDDAIsLicensed)
            {
                license = GetLicense(@"DataAnalyticsExecutiveReportPack");
                LDDAIsLicensed = license.IsAuthorized;
            }
            if (!LDDAIsLicensed)
            {
                license = GetLicense(@"DataAnalyticsRapidDeployment");
                LDDAIsLicensed = license.IsAuthorized;
            }
            if (!LDDAIsLicensed)
            {
                license = GetLicense(@"DataAnalyticsSoftwareStore");
                LDDAIsLicensed = license.IsAuthorized;
            }

            license = GetLicense(@"SWD");
            SWPackageIsLicensed = license.IsAuthorized;

            license = GetLicense(@"CyviViaAV");
            CyviViaAVIsLicensed = license.IsAuthorized;
            // Without the AV license the stored AV alert mask is reset to none each time this
            // runs.
            if (!CyviViaAVIsLicensed)
                PatchSettings.SetIntValue("AVAlertMask", (int)AvAlertTypesEnum.None);
            CyviViaAVFeatureLicense = license;

            license = GetLicense("CyviViaAVSubscription");
            CyviViaAVSubscriptionIsLicensed = license.IsAuthorized;

            license = GetLicense("QuameniaAVSubscription");
            QuameniaAVBDSubscriptionIsLicensed = license.IsAuthorized;
            QuameniaAVSubscriptionFeatureLicense = license;

            license = GetLicense(@"LDMSPatchCustomDefinitions");
            CustomDefinitionIsLicensed = license.IsAuthorized;

            license = GetLicense(@"PatchDrivers");
            DriversIsLicensed = license.IsAuthorized;

            license = GetLicense(@"HIPS");
            HipsIsLicensed = license.IsAuthorized;

            license = GetLicense(@"CyviViaFirewall");
            CyviViaFirewallIsLicensed = license.IsAuthorized;

            license = GetLicense(@"DeviceControl");
            DeviceControlIsLicensed = license.IsAuthorized;

            license = GetLicense(@"WindowsFirewall");
            WindowsFirewallIsLicensed = license.IsAuthorized;

            Vulnerability.UpgradeDependsOn();
        }

        public static void EnsureDefaultAgentBehaviorsExist()
        {
            // The core always gets in here first so we don't need as many gets and sets on the remote servers...
            if (IsRollupCore())
            {
                return;
            }

            // Walks the registered behavior types; only types marked RequiredByClient get a
            // default ensured, and an exception for one type is logged without stopping the
            // others.
            RollingLog.Log("EnsureDefaultAgentBehaviorsExist");
            foreach (DBBehaviorType dbbt in DBBehaviorType.BehaviorTypes.Values)
            {
                try
                {
                    if (dbbt.RequiredByClient)
                    {
                        RollingLog.Log("Checking for required default behavior: {0}({1})", dbbt.Name, dbbt.BehaviorType);
                        EnsureDefaultBehaviorExists(dbbt.BehaviorType);
                    }
                    else
                    {
                        RollingLog.Log("Skipping behavior: {0}({1}), a default is not required", dbbt.Name, dbbt.BehaviorType);
                    }
                }
                catch (Exception e)
                {
                    RollingLog.Log("Error trying to ensure default behavior exsists for behavior type: {0}({1}), message: {2}", dbbt.Name, dbbt.BehaviorType, e.Message);
                }
            }
        }

        /// <summary>
        /// Finds or creates the default behavior for one type. The default id comes from the stored
        /// setting or, failing that, from defaults.txt, where it is also stored. It is looked up as
        /// a GUID, then, if it parses as an integer, as an old database id, and otherwise a new
        /// behavior is created. After either of the last two paths the behavior gets the public
        /// owner in both old and new forms and is saved at once without the policy check.
        /// </summary>
        internal static void EnsureDefaultBehaviorExists(int behaviorType)
        {
            string defaultBehaviorGuid = EAgentBehavior.GetDefaultBehaviorID(behaviorType);
            if (String.IsNullOrEmpty(defaultBehaviorGuid))
            {
                // If there are defaults in the ManagementSuite.ini they will be migrated for us when the console upgrades.
                // As we migrate up from ManagementSuite.ini proactively, the defaults.txt references will go away and this whole method will be moot.
                defaultBehaviorGuid = EAgentBehavior.GetDefaultBehaviorIDFromDefaultsTxt(behaviorType);
                if (!string.IsNullOrEmpty(defaultBehaviorGuid))
                {
                    // Normally we'd do this in the if above, but it happens inside EAgentBehavior.GetDefaultBehaviorIDFromDefaultsTxt as well
                    // since that method could get called by, or go on to call, other methods...
                    EAgentBehavior.SetDefaultBehaviorID(behaviorType, defaultBehaviorGuid);
                }
            }

            AgentBehavior behavior = AgentBehavior.FindWithGuid(behaviorType, defaultBehaviorGuid);
            if (null == behavior)
            {
                // defaults.txt says the default behavior is a number, because it was a database id before 10.x.
                // try it as an ID.  That'll happen before 10.x central on upgrade to 10.x central, and in legacy.
                int id = 0;
                    
                // Example: a default of "12" fails the GUID lookup, parses to 12 and finds
                // behavior 12 of this type; a GUID string or empty value fails TryParse and goes
                // straight to creating a new behavior.
                if(Int32.TryParse(defaultBehaviorGuid, out id))
                {
                    behavior = AgentBehavior.Find(id, behaviorType);
                }

                if (null == behavior)
                {
                    RollingLog.Log("No default behavior exists for type: {0}, creating a new default", behaviorType);

                    // Assumes this + the default set in EAgentBehavior ctor will migrate us to new ownership scheme.
                    behavior = AgentBehavior.GetNewBehavior(behaviorType);
                }

                behavior.OwnerID = 1;   // old "public" account
                behavior.Owner = "1";   // new GUID-based "public" account
                behavior.Save(true); // Save skipping policy check.  No, we can't wait to make a new default, just do it now. 
            }

            // Logged on every path; a behavior found by its GUID is not saved again.
            RollingLog.Log("Default behavior for behavior type: {0} guid: {1}", behaviorType, behavior.Guid);
        }

        /// <summary>
        /// Dates counterpart of GetOptionalRowValue: a missing column, a null cell or a failed
        /// conversion all give DateTime.MinValue, so callers test for that value to detect absence.
        /// </summary>
        internal static DateTime GetOptionalRowDateValue(DataRow row, string name)
        {
            try
            {
                if (!row.Table.Columns.Contains(name))
                    return DateTime.MinValue;

                if (row[name] == null || row[name] == DBNull.Value)
                    return DateTime.MinValue;

                return Convert.ToDateTime(row[name]);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns LogData of the first row for the computer and task pair, or an empty string when
        /// no row exists.
        /// </summary>
        public static string GetDistributionTaskLog(int computerIdn, int taskIdn)
        {
            DataTable shouldBeOneRow = ((Database)DBCache.db).ExecuteDataTableP("Select LogData from DistributionTaskLog where computer_idn = ? AND ld_task_idn = ?", new object[] { computerIdn, taskIdn });

            if (shouldBeOneRow.Rows.Count < 1)
                return string.Empty;

            return shouldBeOneRow.Rows[0].GetString("LogData");
        }

        /// <summary>
        /// Appends a log to the existing row for the computer and task, or inserts a new row. On
        /// Oracle the stored log is replaced outright. Otherwise a log of 262144 characters or more
        /// replaces the stored one; a shorter one first trims old text from the front when old plus
        /// new would pass 262144, and is then appended after a separator line.
        /// </summary>
        public static void SetDistributionTaskLog(int computerIdn, int taskIdn, string log)
        {
            int newLogLength = log.Length;

            CyviViaDatabase db = DBCache.db;
            // The stored length is computed in the database by casting LogData to nvarchar(max),
            // so the old text is not read back to measure it.
            DataTable existingRow = ((Database)db).ExecuteDataTableP("select DistributionTaskLog_Idn,  len(cast(LogData as nvarchar(max))) as logLength from distributionTaskLog where computer_idn = ? AND ld_task_idn = ?", new object[] { computerIdn, taskIdn });
            if (existingRow.Rows.Count > 0)
            {
                int log_idn = existingRow.Rows[0].GetInt("DistributionTaskLog_Idn");
                // Example for the trimming branch: stored length 200000 and new length 100000
                // total 300000, so start_idx is 300000 - 262144 + 1 = 37857; the substring from
                // there keeps the last 162144 old characters, which with the 100000 new ones make
                // 262144 before the separator is added.
                int existingLogLength = existingRow.Rows[0].GetInt("logLength");


                // The Oracle branch skips the length limits and the separator; every statement
                // here uses a timeout of at least 60.
                if (DBCache.db.IsOracle)
                {
                    ((Database)db).ExecuteNonQueryP("update distributiontasklog set logdata = ? where DistributionTaskLog_Idn = ?", Math.Max(DBCache.db.Timeout, 60), new object[] { log, log_idn });
                    return;
                }
                else if (newLogLength >= 262144)
                {
                    // the log data we are sending is larger than the max data size, just overwrite what's in the db.
                    ((Database)db).ExecuteNonQueryP("update distributiontasklog set logdata = ? where DistributionTaskLog_Idn = ?", Math.Max(DBCache.db.Timeout, 60), new object[] { log, log_idn });
                    return;
                }
                else if (newLogLength + existingLogLength > 262144)
                {
                    // grab enough data to accomodate the new log text
                    int start_idx = (newLogLength + existingLogLength - 262144) + 1;

                    ((Database)db).ExecuteNonQueryP("update distributiontasklog set LogData = substring(cast(LogData as nvarchar(max)), ?, len(cast(LogData as nvarchar(max)))) where DistributionTaskLog_Idn = ?", Math.Max(DBCache.db.Timeout, 60), new object[] { start_idx, log_idn });
                }

                //	add a new log instance marker in as a reminder to keep this pretty clean later on
                log = "\r\n\r\n---------------------------------- New log instance ----------------------------------\r\n\r\n" + log;
                ((Database)db).ExecuteNonQueryP("update distributiontasklog set logdata = concat(cast(LogData as nvarchar(max)), ?) where DistributionTaskLog_Idn = ?", Math.Max(DBCache.db.Timeout, 60), new object[] { log, log_idn });
            }
            else
            {
                // A failed insert is logged with its OleDb message and swallowed; other exception
                // types, and any failure in the update path, reach the caller.
                try
                {
                    ((Database)db).ExecuteNonQueryP("insert into distributiontasklog (logdata, computer_idn, ld_task_idn) values (?, ?, ?)", Math.Max(DBCache.db.Timeout, 60), new object[] { log, computerIdn, taskIdn });
                }
                catch (OleDbException oleDbException)
                {
                    RollingLog.Log("Error: Unable to add log message for computer: {0}, task {1}.  OleDB error: {2}", new object[] { computerIdn, taskIdn, oleDbException.Message });
                }
            }
        }

        /// <summary>
        /// Loads the query by GUID, re-resolves it when its last resolution is more than an hour
        /// old, then counts rows for this computer in the resolved targets. Example: resolved 90
        /// minutes ago, the interval exceeds one hour and ResolveDalQuery runs first; resolved 20
        /// minutes ago, the stored results are used as they are. An unknown GUID logs a warning and
        /// returns false.
        /// </summary>
        public static bool IsComputerInQueryResult(string queryGuid, int computerIdn)
        {
            EQuery query = (EQuery)EQuery.LoadFromDB(typeof(EQuery), DBLoadSaveLevel.FriendlyElement, queryGuid);
            if (query == null)
            {
                RollingLog.Log("IsComputerInQueryResult WARNING: query '{0}' not found", new object[] { queryGuid });
                return false;
            }

            TimeSpan interval = DateTime.Now - query.LastResolvedDate;
            if (interval > new TimeSpan(1, 0, 0))
            {
                ScheduledQueryResolution sr = new ScheduledQueryResolution();
                ProgressEvent.TriggerEvent(ProgressEventTypes.Status, string.Format(PatchResources.GetString("Progress.ResolvingQuery"), query.Name, query.Guid));
                sr.ResolveDalQuery(query.ID);
            }

            int count = ((Database)DBCache.db).ExecuteScalarP("Select count(Target_Idn) from ScheduledQueriesTemp where Query_Type = 1 and Query_Idn = ? and Target_Idn = ?", -1, new object[] { query.ID, computerIdn });

            return (count > 0);
        }

        /// <summary>
        /// The _forceReload variants pass force true, re-reading the stored setting and refreshing
        /// the cached value; both variants read true when the setting is unset.
        /// </summary>
        public static bool RequireEditPublicToEditDefinitions_forceReload
        {
            get
            {
                return GetCachedBool("RequireEditPublicToEditDefinitions", true, true);
            }
        }

        public static bool RequireEditPublicToEditDefinitions
        {
            get
            {
                return GetCachedBool("RequireEditPublicToEditDefinitions", false, true);
            }
            set
            {
                SetCachedBool("RequireEditPublicToEditDefinitions", value);
            }
        }

        public static bool RequireEditPublicToImportDefinitions_forceReload
        {
            get
            {
                return GetCachedBool("RequireEditPublicToImportDefinitions", true, true);
            }
        }

        public static bool RequireEditPublicToImportDefinitions
        {
            get
            {
                return GetCachedBool("RequireEditPublicToImportDefinitions", false, true);
            }
            set
            {
                SetCachedBool("RequireEditPublicToImportDefinitions", value);
            }
        }

        /// <summary>
        /// Writes the setting as 1 or 0 and caches the bool in DBCache.UserData under the bare
        /// name, with no user id in the key, unlike the per-user properties above.
        /// </summary>
        public static void SetCachedBool(string name, bool value)
        {
            PatchSettings.SetIntValue(name, value ? 1 : 0);
            DBCache.UserData[name] = value;
        }

        /// <summary>
        /// Returns the cached bool unless force is set or nothing is cached; otherwise reads the
        /// setting, with defaultValue turned into 1 or 0 as the fallback, caches the result and
        /// returns it.
        /// </summary>
        public static bool GetCachedBool(string name, bool force, bool defaultValue)
        {
            if (!force && DBCache.UserData.ContainsKey(name))
                return (bool)DBCache.UserData[name];
            bool ans = (PatchSettings.GetIntValue(name, defaultValue ? 1 : 0) != 0);
            DBCache.UserData[name] = ans;
            return ans;
        }

        public static string CyviViaStackTrace
        {
            get
            {
                string s = "";
                StackTrace stackTrace = new StackTrace();
                string[] strs = stackTrace.ToString().Replace("\r\n", "\n").Split('\n');
                for (int i = 1; i < Math.Min(strs.Length, 3); i++)
                {
                    s += (strs[i].Trim() + " ");
                }
                return s;

            }
        }
        /// <summary>
        /// Defaults to showing the alert. A stored value converting to 1 turns it on, any other
        /// number turns it off, and a missing key or value or an unconvertible value keeps the
        /// default.
        /// </summary>
        public static bool GetShowAlertAtLogin(string userName)
        {
            bool showAlert = true;

            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(SHOW_SEC_ALERT_FORM_REG))
            {
                if (regKey != null)
                {
                    object val = regKey.GetValue(userName);
                    if (val != null)
                    {
                        try
                        {
                            showAlert = 1 == Convert.ToInt32(val);
                        }
                        catch { }
                    }
                }
            }

            return showAlert;
        }

        /// <summary>
        /// Opens the key for writing and creates it when absent, then stores 1 or 0 under the user
        /// name; RegistryKey.SetValue writes an int as a DWORD.
        /// </summary>
        public static void SetShowAlertAtLogin(string userName, bool showAlert)
        {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(SHOW_SEC_ALERT_FORM_REG, true);
            if (regKey == null)
                regKey = Registry.LocalMachine.CreateSubKey(SHOW_SEC_ALERT_FORM_REG);

            if (regKey != null)
            {
                regKey.SetValue(userName, showAlert ? 1 : 0);
                regKey.Close();
            }
        }

        /// <summary>
        /// Zips one file through FastZip, using its directory as the root without recursion and a
        /// filter of the file name followed by $, which FastZip treats as a regular expression
        /// anchored at the end of the name. A bare file name uses the current directory. Failures
        /// are logged and give false.
        /// </summary>
        public static bool ZipFiles(string sourceFile, string zipFilename)
        {
            try
            {
                FastZip zipper = new FastZip();

                string dir = Path.GetDirectoryName(sourceFile);
                string pattern = Path.GetFileName(sourceFile) + "$";
                if (string.IsNullOrEmpty(dir))
                    dir = ".";

                zipper.CreateZip(zipFilename, dir, false, pattern);

                zipper = null;
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("ZipFiles failed for path '{0}' to zip '{1}'.  {2}", new object[] { sourceFile, zipFilename, ex.Message });
                return false;
            }
        }

        /// <summary>
        /// Extracts every entry, since the filter is null, into destDir with the stored timestamps;
        /// failures are logged and give false.
        /// </summary>
        public static bool UnzipFile(string src, string destDir)
        {
            try
            {
                FastZip unzipper = new FastZip();
                unzipper.RestoreDateTimeOnExtract = true;

                unzipper.ExtractZip(src, destDir, null);

                unzipper = null;
                return true;
            }
            catch (Exception ex)
            {
                RollingLog.Log("UnzipFile failed for file '{0}' to dir '{1}'.  {2}", new object[] { src, destDir, ex.Message });
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the folder lookup fails.
        /// </summary>
        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            try
            {
                return Environment.GetFolderPath(folder);
            }
            catch (Exception ex)
            {
                RollingLog.Log("Failed to get path for folder: {0}.  {1}.  Returning empty string.", folder.ToString(), ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Normalizes the stored retry count: any negative value becomes -1, 0 becomes 1, and
        /// positive counts pass through. Example: stored -5 reads -1, stored 0 reads 1, stored 4
        /// reads 4.
        /// </summary>
        public static int GetMaxAutofixTries()
        {
            int maxTries = PatchSettings.GetIntValue("MaxAutofixTries");
            if (maxTries < 0)
                maxTries = -1;
            else if (maxTries == 0)
                maxTries = 1;
            return maxTries;
        }

        /// <summary>
        /// Applies the same mapping before storing, so 0 is never written: 0 stores 1 and -3 stores
        /// -1.
        /// </summary>
        public static void SetMaxAutofixTries(int numTries)
        {
            if (numTries == 0)
                numTries = 1;
            else if (numTries < 0)
                numTries = -1;
            PatchSettings.SetIntValue("MaxAutofixTries", numTries);
        }

        /// <summary>
        /// An unset value reads as -1 and any negative value becomes 0, so autofix counts as not
        /// disabled unless 1 or another positive value was stored.
        /// </summary>
        public static int GetAutofixSettings()
        {
            int autoFix = PatchSettings.GetIntValue("AutofixDisabled", -1);
            if (autoFix < 0)
                autoFix = 0;

            return autoFix;
        }

        public static void SetAutofixSettings(bool autofixDisabled)
        {
            PatchSettings.SetIntValue("AutofixDisabled", autofixDisabled ? 1 : 0);
        }

        /// <summary>
        /// Decides edit rights by behavior type. For security and application blocking behaviors,
        /// and for the AV group, admins pass outright; public behaviors then need the public
        /// rights, private ones need the private rights plus ownership or ignoreOwner. Scanning and
        /// autofix behaviors depend on one right each, regardless of owner or public state. Any
        /// other type is allowed.
        /// </summary>
        public static bool OldBehavior_UserHasEditRight(BehaviorTypeEnum behaviorType, int? OwnerID, bool ignoreOwner, bool isPublic)
        {
            switch (behaviorType)
            {
                case BehaviorTypeEnum.eSecurityBehavior:
                case BehaviorTypeEnum.eAppExeBlockingBehavior:
                    if (ResolutionFactory.CheckRights(LDMSRights.AdminRights))
                        return true;
                    if (isPublic)
                        return ResolutionFactory.CheckRights(LDMSRights.SecurityManagePublicBehaviors, LDMSRights.SecurityEditPublicBehaviorSettings);
                    return (ignoreOwner || DBConsoleUser.IsMine(OwnerID))
                    && ResolutionFactory.CheckRights(LDMSRights.SecurityManagePrivateBehaviors, LDMSRights.SecurityEditPrivateBehaviorSettings);

                case BehaviorTypeEnum.eScanningBehavior: // just one of the behaviors that comprise Vulnerability Scan Setting
                    return ResolutionFactory.CheckRights(LDMSRights.PatchVulScanSettings);

                case BehaviorTypeEnum.eAutofixBehavior:
                    return ResolutionFactory.CheckRights(LDMSRights.PatchAutofixRights);

                case BehaviorTypeEnum.eAVScanBehavior:
                case BehaviorTypeEnum.eAVPatternUpdateBehavior:
                case BehaviorTypeEnum.eAVAuditBehavior:
                case BehaviorTypeEnum.eEventThrottlingBehavior:
                case BehaviorTypeEnum.eManagementSuiteBehavior:
                case BehaviorTypeEnum.eFirewallBehavior:
                case BehaviorTypeEnum.eDeviceControlBehavior:
                    if (ResolutionFactory.CheckRights(LDMSRights.AdminRights))
                        return true;
                    if (isPublic)
                        return ResolutionFactory.CheckRights(LDMSRights.AvEditPublicBehaviorSettings);
                    return (ignoreOwner || DBConsoleUser.IsMine(OwnerID))
                    && ResolutionFactory.CheckRights(LDMSRights.AvEditPrivateBehaviorSettings);

                default:
                    return true;    // behavior doesn't exist yet, presumably, so let them in
            }
        }

        /// <summary>
        /// Builds a pipe-separated list of update URLs, each a site URL followed by the AV relative
        /// path: the given site first, then, with fallback, every other vulnerability site whose
        /// URL differs. Example: site A plus a different site B with fallback give A+path|B+path.
        /// The trailing pipe is trimmed before one path segment is rewritten and the result logged.
        /// </summary>
        public static string FormatAlternateUpdateSites(PatchSite ps, bool fallback)
        {
            string sites = ps.URL + PatchSources.Sources.LDAVRelativePath + "|";

            if (fallback)
            {
                foreach (PatchSite tempPs in PatchSources.Sources.VulnerabilitySites)
                {
                    if (tempPs.URL != ps.URL)
                        sites += tempPs.URL + PatchSources.Sources.LDAVRelativePath + "|";
                }
            }

            sites = sites.TrimEnd('|');
            sites = sites.Replace("kvirus-8.0", "kvirus-5.7");   // <- need the export to set /corename/... in there

            RollingLog.Log("AlternateUpdateSites: {0}", sites);

            return sites;
        }

        public static bool UserHasAdministratorRights()
        {
            return ResolutionFactory.CheckRights(LDMSRights.AdminRights);
        }

        /// <summary>
        /// Passes the current user and whether that user holds admin rights, leaving the selection
        /// itself to AgentBehavior.
        /// </summary>
        public static ArrayList GetSelectedBehaviors(int behaviorType)
        {
            return AgentBehavior.GetSelectedBehaviors(
                behaviorType,
                DBCache.CurrentUserIdn,
                ResolutionFactory.CheckRights(LDMSRights.AdminRights)
            );
        }

        /// <summary>
        /// Replaces the core's host name in a path with a macro that ReplaceCoreNameMacro expands
        /// again. Matching uses a lowered copy, but slicing uses the original path, so the other
        /// parts keep their case. The FQDN is tried before the short name, backslash before slash,
        /// and only the first hit is replaced. Example: \\CORE01\ldlogon\x with core name core01
        /// matches at index 1 and becomes \\%corename%\ldlogon\x.
        /// </summary>
        public static string InsertCoreNameMacroIntoPath(string path)
        {
            string corename = ((Database)DBCache.db).CoreName.ToLower();
            string fqdn = ((Database)DBCache.db).CoreFQDN.ToLower();
            string p = path.ToLower();

            int idx = p.IndexOf("\\" + fqdn + "\\");
            if (idx >= 0)
            {
                string left = path.Substring(0, idx);
                string right = path.Substring(idx + fqdn.Length + 2);
                return left + "\\%fqdn%\\" + right;
            }

            idx = p.IndexOf("/" + fqdn + "/");
            if (idx >= 0)
            {
                string left = path.Substring(0, idx);
                string right = path.Substring(idx + fqdn.Length + 2);
                return left + "/%fqdn%/" + right;
            }

            idx = p.IndexOf("\\" + corename + "\\");
            if (idx >= 0)
            {
                string left = path.Substring(0, idx);
                string right = path.Substring(idx + corename.Length + 2);
                return left + "\\%corename%\\" + right;
            }

            idx = p.IndexOf("/" + corename + "/");
            if (idx >= 0)
            {
                string left = path.Substring(0, idx);
                string right = path.Substring(idx + corename.Length + 2);
                return left + "/%corename%/" + right;
            }

            return path;
        }

        /// <summary>
        /// Expands the macros with the lowered names; when %corename% is present only it is
        /// replaced, so a path holding both macros keeps %fqdn%.
        /// </summary>
        public static string ReplaceCoreNameMacro(string path)
        {
            if (path.Contains("%corename%"))
                return path.Replace("%corename%", ((Database)DBCache.db).CoreName.ToLower());
            if (path.Contains("%fqdn%"))
                return path.Replace("%fqdn%", ((Database)DBCache.db).CoreFQDN.ToLower());
            return path;
        }

        /// <summary>
        /// Fills a behavior with its scheduler settings. For a saved behavior (ID above 0) they are
        /// read from the default Windows agent configuration, and each scheduler item uses its node
        /// there when found, otherwise its built-in defaults. The items are saved into the behavior
        /// in a fixed order, and the pilot schedule is added only when its start-time value is
        /// missing, so existing pilot values are kept.
        /// </summary>
        public static void DistAndPatchAddDefaultSchedulePairs(AgentBehavior ab)
        {
            XmlDocument agentConfig = null;
            if (ab.ID > 0)
            {
                // Upgrade values from agentconfigcustom.xml/agentconfig_posix.xml and overwrite any defaults
                // set up or set by hand
                agentConfig = UpgradeHelper.GetSettingsXmlFromDefaultWindowsAgentConfiguration();
            }

            DistributionLocalSchedulerItem distSched;
            if (agentConfig == null || !CyviVia.ManagementSuite.Data.LocalSchedulerUpgrade.GetSchedulerSettingsFromAgentConfigNode(agentConfig,
                 "APMLocalSchedulerSettings", out distSched))
            {
                // If AgentConfigCustom wasn't present in the DB, or this was a new install, use default values
                distSched = new DistributionLocalSchedulerItem();
                distSched.LoadFromDefault();
            }
            //save the default 'dist' behavior.
            distSched.SaveToBehavior(ab);



            PatchLocalSchedulerItem vulScan;
            if (agentConfig == null || !CyviVia.ManagementSuite.Data.LocalSchedulerUpgrade.GetSchedulerSettingsFromAgentConfigNode(agentConfig,
                 "VulScan", out vulScan))
            {
                vulScan = new PatchLocalSchedulerItem();
                vulScan.LoadFromDefault();
            }
            // This one *adds* the vulscan values to the dist values.
            vulScan.SaveToBehavior(ab);



            // The Linux items read the same nodes as their Windows counterparts, parsed into their
            // own item types.
            LinuxPatchLocalSchedulerItem linuxVulScan;
            if (agentConfig == null || !CyviVia.ManagementSuite.Data.LocalSchedulerUpgrade.GetSchedulerSettingsFromAgentConfigNode(agentConfig,
                 "VulScan", out linuxVulScan))
            {
                linuxVulScan = new LinuxPatchLocalSchedulerItem();
                linuxVulScan.LoadFromDefault();
            }
            // This one *adds* the vulscan values to the dist values.
            linuxVulScan.SaveToBehavior(ab);



            LinuxDistSchedulerPanelItem linuxdistinfo;
            if (agentConfig == null || !CyviVia.ManagementSuite.Data.LocalSchedulerUpgrade.GetSchedulerSettingsFromAgentConfigNode(agentConfig,
                 "APMLocalSchedulerSettings", out linuxdistinfo))
            {
                linuxdistinfo = new LinuxDistSchedulerPanelItem();
                linuxdistinfo.LoadFromDefault();
            }
            linuxdistinfo.SaveToBehavior(ab);

            // Unlike the items above, the high-frequency item gets the configuration even when it
            // is null, leaving any fallback to UpgradeFromAgentConfigXML.
            HighFreqLocalSchedulerItem hflocalsched = HighFreqLocalSchedulerItem.UpgradeFromAgentConfigXML(agentConfig);
            hflocalsched.SaveToBehavior(ab);


            // AV settings are on the same behavior.  the AV scanning bits only get assigned to VaBehavior, but
            // the rest of the defaults are on AgentBehavior.
            if (ab.GetValue("AVLocalSchedStartTimeEnabledPilotGroup") == null)
            {
                PilotSchedulerItem p = new PilotSchedulerItem();
                p.SaveToBehavior(ab);
            }
        }



        /// <summary>
        /// Pairs a regular-expression fragment matching an outdated URL parameter with its
        /// replacement text and the description given to an upgraded patch source.
        /// </summary>
        internal class UpgradeInfo
        {
            internal string oldURL;
            internal string newURL;
            internal string newDescription;
        }
        
        /// <summary>
        /// Version strings used in the upgraded URLs and, for CurrentVersionString2, as the
        /// registry fallback in GetCoreVersionFromRegistry.
        /// </summary>
        public static readonly string CurrentVersionString1 = "11.0.3";

        public static readonly string CurrentVersionString2 = "11.0.3";

        /// <summary>
        /// Static field initializers run in textual order, so CurrentVersionString1 must stay
        /// declared above this table or the URLs would be built with null. Each oldURL is matched
        /// case-insensitively, at the end of a URL in the object-based upgrade and before
        /// &lt;/URL&gt; in the text-based one.
        /// </summary>
        private static UpgradeInfo[] _upgradeInfo = {
			new UpgradeInfo { oldURL = @"=cyvivia\d+", newURL = "=CyviVia" + CurrentVersionString1, newDescription = PBResources.UpgradedCyviviaSoftwareUpdates },
			new UpgradeInfo { oldURL = @"=ldms\d+agent", newURL = @"=LDMS" + CurrentVersionString1 + "Agent", newDescription = PBResources.UpgradedCyviviaAgentHealth }
		};
 
        /// <summary>
        /// Rewrites outdated URLs in a deserialized settings object, then makes sure the AV nodes
        /// exist and carry current URLs; returns true when anything changed so the caller knows to
        /// save.
        /// </summary>
        public static bool internal_UpgradePatchSourcesSettings_to_CurrentVersion(PatchSourcesSettings settings)
        {
            bool modifiedSettings = false;
            foreach (PatchSourceSetting psSetting in settings.Sources)
            {
                // The break below stops at the first rule whose pattern matches, so at most one
                // rule rewrites a given URL.
                foreach (var ui in _upgradeInfo)
                {
                    // The URL must end with the pattern, because of the $ anchor. Group 1 keeps
                    // everything before the '=' parameter. For example, "...?name=cyvivia95"
                    // becomes "...?name=CyviVia11.0.3".
                    Match m = Regex.Match(psSetting.URL, "(.+)(" + ui.oldURL + ")$", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        string updatedURL = m.Groups[1].Value + ui.newURL;
                        // The case-insensitive comparison keeps a URL that already matches, apart
                        // from case, from being rewritten or flagged as modified.
                        if (String.Compare(updatedURL, psSetting.URL, true) != 0)
                        {
                            psSetting.URL = updatedURL; psSetting.Description = ui.newDescription;
                            RollingLog.Log("Updating patch source setting URL: {0}.  Description: {1}", psSetting.URL, psSetting.Description);
                            modifiedSettings = true;
                        }
                        break;
                    }
                }
            }

            // These next few sections are to deal with issues with conversion of LDMS87 patchsources to LDMS88
            // We've moved the most common two options (overwrite always or never) to checkboxes, so there's a little special handling to make sure the right nodes are turned on for those cases.

            // Note: the later upgrade functions are built to handle these scenarios, so these individual calls aren't strictly required, but keep them here for "in console at 97" scenarios.


            // This method will add the nodes in question (97 and 98 routes to virus4) and turn them on if the "virus4.sup" node is turned on
            if (PatchSourcesUpgrade.NodeEnabled(settings, _virus4UpgradeInfo))
            {
                if (PatchSourcesUpgrade.AddNodes(settings, _AVUpgradeInfo97, true) > 0)
                    modifiedSettings = true;
            }


            // The Mac base node is tested the same way and passes the same _AVUpgradeInfo97 table,
            // which holds both Windows and Mac entries.
            if (PatchSourcesUpgrade.NodeEnabled(settings, _virus4MacUpgradeInfo))
            {
                if (PatchSourcesUpgrade.AddNodes(settings, _AVUpgradeInfo97, true) > 0)
                    modifiedSettings = true;
            }

            // Make sure the AV URLs are all correct for the individual settings
            if (PatchSourcesUpgrade.UpdateNodes(settings, _AVUpgradeInfo97) > 0)
                modifiedSettings = true;

            return modifiedSettings;
        }

        /// <summary>
        /// Upgrades patch sources in two places: the config blob of each task config whose
        /// executable is vaminer.exe, and the stored PatchSources.xml setting. A blob that fails to
        /// read or upgrade is logged and skipped without affecting other tasks; only changed data
        /// is written back.
        /// </summary>
        public static void UpgradePatchSourcesAndVaminerTasks_to_CurrentVersion()
        {
            // Check any vaminer tasks and fix the old patchsource entries in there too, while this is happening
            DataTable d = ((Database)DBCache.db).ExecuteDataTableP("select cfg.LD_Task_Config_Idn, cfg.cfg_params from ld_task_config cfg, ld_schedule_exe exe where cfg.LD_SCHEDULE_EXE_IDN = exe.LD_SCHEDULE_EXE_IDN and exe.exe_unc = ?", "vaminer.exe");
            foreach (DataRow r in d.Rows)
            {
                int idn = r.GetInt("LD_Task_config_Idn");
                try
                {
                    bool modifiedSettings = false;

                    // The blob is UTF-8 text with NUL padding, trimmed before parsing; the
                    // upgraded form is written back as UTF-8 without that padding.
                    PatchSourcesSettings settings = PatchSourcesSettings.DeserializeFromString(Encoding.UTF8.GetString(r.GetByteArray("cfg_params")).TrimEnd('\0'));
                    modifiedSettings = internal_UpgradePatchSourcesSettings_to_CurrentVersion(settings);

                    if (modifiedSettings)
                    {
                        // Save it back into the database
                        byte[] data = Encoding.UTF8.GetBytes(settings.SerializeToString());
                        RollingLog.Log("Saving task config: {0}.", (int)idn);
                        ((Database)DBCache.db).ExecuteUpdate("ld_task_config", "cfg_params", data, (int)idn);
                    }
                }
                catch (Exception e)
                {
                    RollingLog.Log("Skipping task config {0}.  Can't read config data. {1}", idn, e.Message);
                }
            }


            //  -  - - update the 970 settings (PatchSources.xml) 
            string oldpatchsources = PatchSettings.GetStringValue("PatchSources.xml");
            string s = internal_UpgradePatchsourcesCyviviaUpdates_to_CurrentVersion(oldpatchsources);

            if (String.Compare(oldpatchsources, s) != 0)
            {
                RollingLog.Log("Replacing PatchSettings database value with updates for 970");
                PatchSettings.SetStringValue("PatchSources.xml", s);
                // Clearing PatchSources.Sources after saving drops the sources object loaded from
                // the old text.
                PatchSources.Sources = null;
            }
        }


        /// <summary>
        /// Text-based form of the URL upgrade for the stored XML; null or empty input comes back
        /// unchanged. Without RegexOptions.Singleline the dots stop at line ends, so each line gets
        /// at most one replacement, at the last match of the old pattern before &lt;/URL&gt;
        /// because the first group is greedy. A line whose URL ends in an old pattern followed by
        /// &lt;/URL&gt; keeps everything before the '=' and gets the new value.
        /// </summary>
        public static string internal_UpgradePatchsourcesCyviviaUpdates_to_CurrentVersion(string patchSources)
        {
            if (string.IsNullOrEmpty(patchSources))
                return patchSources;

            string s = patchSources;

            foreach (UpgradeInfo ui in _upgradeInfo)
            {
                s = Regex.Replace(s, "(.+)(" + ui.oldURL + ")(</URL>.+)", "${1}" + ui.newURL + "${3}", RegexOptions.IgnoreCase);
            }

            // Note: this is not strictly needed here because a later phase does it too, it's just here so we know it's protected
            bool bVirus4Enabled = PatchSourcesUpgrade.NodeEnabled(s, _virus4UpgradeInfo);
            s = UpdateAVNodes(s, bVirus4Enabled, _AVUpgradeInfo97);

            return s;
        }

        // This is here to make sure after an upgrade from 84 to 85 you get what you expect...
        private static string UpdateAVNodes(string beforeUpdate, bool bVirus4Enabled, PSUpgradeInfo[] info)
        {
            // This method looks for the "14 day" route to virus4 (the original in 84) and modifies all 86 through 97 routes to virus4
            // But, only if the 14 day node is turned on.  So, make sure it is first.
            string updated = PatchSourcesUpgrade.AddNodes(beforeUpdate, info);
            // Nodes are switched on only when AddNodes changed the text, compared
            // case-insensitively, and the Windows base node was already on, so nodes that existed
            // before keep their state.
            if (String.Compare(beforeUpdate, updated, true) != 0)
            {
                // Added a node, turn it on if virus4.sup was turned on somewhere...
                if (bVirus4Enabled)
                    updated = PatchSourcesUpgrade.EnableNodes(updated, info, bVirus4Enabled);
            }
            return updated;
        }

        /// <summary>
        /// Seven AV nodes: a base node and three variants under the Windows AV path, and a base
        /// node and two variants under the Mac AV path; each variant's path ends with its base URL,
        /// and all carry the same license name.
        /// </summary>
        public static PSUpgradeInfo[] _AVUpgradeInfo97 = {
			new PSUpgradeInfo { childSourcesPaths=new string[]{"Win", "WinSec", "WinAV"}, 
				newURL="/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4", 
				newDescription = PatchResources.GetString("PatchSources.Virus4_Mac.Description"),
				newLicense = "CyviViaAVSubscription"
			},
			new PSUpgradeInfo { childSourcesPaths=new string[]{"Win", "WinSec", "WinAV", "/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4"}, 
				newURL="/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4_Win97", 
				newDescription = PatchResources.GetString("PatchSources.Virus4_Win97.Description"),
			    newLicense = "CyviViaAVSubscription"
			},
			new PSUpgradeInfo { childSourcesPaths=new string[]{"Win", "WinSec", "WinAV", "/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4"}, 
				newURL="/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4_WinPre97", 
				newDescription = PatchResources.GetString("PatchSources.Virus4_WinPre97.Description"),
			    newLicense = "CyviViaAVSubscription" 
			},
			new PSUpgradeInfo { childSourcesPaths=new string[]{"Win", "WinSec", "WinAV", "/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4"}, 
				newURL="/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4_WinLegacy", 
				newDescription = PatchResources.GetString("PatchSources.Virus4_WinLegacy.Description"),
			    newLicense = "CyviViaAVSubscription"
			},
			new PSUpgradeInfo { childSourcesPaths=new string[]{"Mac", "MacSec", "MacAV"},
				newURL="/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4", 
				newDescription = PatchResources.GetString("PatchSources.Virus4_Mac.Description"),
			    newLicense = "CyviViaAVSubscription"
			},
			new PSUpgradeInfo { childSourcesPaths=new string[]{"Mac", "MacSec", "MacAV", "/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4"}, 
				newURL="/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4_MacKES10", 
				newDescription = PatchResources.GetString("PatchSources.Virus4_MacKES10.Description"),
			    newLicense = "CyviViaAVSubscription"
			},
			new PSUpgradeInfo { childSourcesPaths=new string[]{"Mac", "MacSec", "MacAV", "/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4"}, 
				newURL="/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4_Mac", 
				newDescription = PatchResources.GetString("PatchSources.Virus4_MacPreKES10.Description"),
			    newLicense = "CyviViaAVSubscription"
			}
		};

        /// <summary>
        /// Windows base node whose enabled state decides whether newly added AV nodes are switched
        /// on.
        /// </summary>
        public static PSUpgradeInfo _virus4UpgradeInfo =
            new PSUpgradeInfo
            {
                childSourcesPaths = new string[] { "Win", "WinSec", "WinAV" },
                newURL = "/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4"
            };

        /// <summary>
        /// Mac base node, tested the same way by
        /// internal_UpgradePatchSourcesSettings_to_CurrentVersion; its URL differs from the Windows
        /// base node's URL.
        /// </summary>
        public static PSUpgradeInfo _virus4MacUpgradeInfo =
            new PSUpgradeInfo
            {
                childSourcesPaths = new string[] { "Mac", "MacSec", "MacAV" },
                newURL = "/LDPM8/ldvul.php?%Credentials%KEYWORD=filename&FILENAME=Virus4_Mac"
            };

    }

}
