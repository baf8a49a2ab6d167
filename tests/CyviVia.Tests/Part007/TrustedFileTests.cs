/*
 * These tests check that trusted-file lists saved through PatchBiz share one FileInfo row per MD5
 * hash, while each list keeps its own TrustedFileInfo link row. They also check that a stored file
 * can be read back by hash or by its own ID. Each test saves two lists, reloads one by behavior
 * type and Guid, and checks the stored rows with direct SQL counts. A new Guid string serves as
 * the hash each run, so counts by hash see only this test's rows.
 */
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.AgentBehaviors;
using Xunit;

namespace CyviVia.Tests.Part007
{
    /// <summary>
    /// xUnit runs tests that share a collection one after another, so these tests never touch the
    /// shared PatchBiz state and database at the same time.
    /// </summary>
    [Collection("PatchBiz")]
    public class TrustedFileTests
    {
        [Fact]
        public void ATrustedFileListKeepsItsFilesOnceEachAndFindsThemByHash()
        {
            Content.StartPatchBiz();
            // The "N" format gives 32 hex digits, the same length as an MD5 hex string.
            string md5 = System.Guid.NewGuid().ToString("N");
            TrustedFileList list = TrustedFileList.GetNewBehavior();
            list.AddFile(new TrustedFile { Details = new FileDetails { Name = "tool.exe", Size = 2048, Version = "1.0", MD5Hash = md5 }, Rights = FileRights.AllowExecution });
            Assert.True(list.Save(true));
            TrustedFileList other = TrustedFileList.GetNewBehavior();
            // The same hash comes back under an upper-case name with default rights. The
            // assertions below expect the first list to still read "tool.exe" with AllowExecution,
            // so this second save does not overwrite those details.
            other.AddFile(new TrustedFile { Details = new FileDetails { Name = "TOOL.EXE", Size = 2048, Version = "1.0", MD5Hash = md5 } });
            Assert.True(other.Save(true));

            // Reloading by type and Guid makes the checks see what Save wrote rather than the list
            // held in memory.
            TrustedFileList stored = (TrustedFileList)AgentBehavior.FindWithGuid(list.BehaviorType, list.Guid);
            TrustedFile file = stored.GetFileByHash(md5);
            Assert.Equal("tool.exe", file.FileName);
            Assert.Equal(FileRights.AllowExecution, file.Rights);
            // The same file in two lists is one known file.
            Assert.Equal(1, DBCache.db.ExecuteScalarP("SELECT count(*) FROM FileInfo WHERE MD5Hash = ?", md5));
            // The join counts link rows: one per list, so two here, both pointing at the single
            // FileInfo row counted above.
            Assert.Equal(2, DBCache.db.ExecuteScalarP("SELECT count(*) FROM TrustedFileInfo tfi, FileInfo fi WHERE fi.FileInfo_Idn = tfi.FileInfo_Idn AND fi.MD5Hash = ?", md5));
            // Once its reputation is known, it goes into the reputation database agents receive.
            DBCache.db.ExecuteNonQueryP("UPDATE FileInfo SET CyviViaTrustValue = 10 WHERE MD5Hash = ?", md5);
            // Deleting the zip first means the Exists check can only pass if
            // BuildDefaultRemoteDotDB wrote the zip in this run.
            System.IO.File.Delete(TrustedFileDB.ReputationGoodDBPath + ".zip");
            TrustedFileDB.BuildDefaultRemoteDotDB(true);
            Assert.True(System.IO.File.Exists(TrustedFileDB.ReputationGoodDBPath + ".zip"));
        }

        [Fact]
        public void ATrustedFileLoadsByItsIdAndItsListCountsAreCountedAgain()
        {
            Content.StartPatchBiz();
            string md5 = System.Guid.NewGuid().ToString("N"), md5Other = System.Guid.NewGuid().ToString("N");
            TrustedFileList list = TrustedFileList.GetNewBehavior();
            list.AddFile(new TrustedFile { Details = new FileDetails { Name = "one.exe", Size = 10, Version = "1.0", MD5Hash = md5 }, Rights = FileRights.AllowExecution });
            list.AddFile(new TrustedFile { Details = new FileDetails { Name = "two.exe", Size = 20, Version = "1.0", MD5Hash = md5Other } });
            Assert.True(list.Save(true));
            TrustedFileList other = TrustedFileList.GetNewBehavior();
            other.AddFile(new TrustedFile { Details = new FileDetails { Name = "one.exe", Size = 10, Version = "1.0", MD5Hash = md5 } });
            Assert.True(other.Save(true));

            TrustedFileList stored = (TrustedFileList)AgentBehavior.FindWithGuid(list.BehaviorType, list.Guid);
            TrustedFile one = stored.GetFileByHash(md5), two = stored.GetFileByHash(md5Other);
            // Constructing from TrustedFileInfoID loads the file from the database, where one.exe
            // sits in both saved lists, so its count is 2.
            TrustedFile byId = new TrustedFile(one.TrustedFileInfoID);
            Assert.Equal("one.exe", byId.FileName);
            Assert.Equal(2, byId.NumTrustLists);
            // Zeroing both counts means the values checked next can only come from the recount:
            // one.exe is in two lists and gets 2, two.exe is only in the first list and gets 1.
            one.NumTrustLists = two.NumTrustLists = 0;
            TrustedFile.UpdateNumTrustLists(new System.Collections.Generic.List<TrustedFile> { one, two });
            Assert.Equal(2, one.NumTrustLists);
            Assert.Equal(1, two.NumTrustLists);
        }
    }
}
