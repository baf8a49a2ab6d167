/*
 * Feeds a batch of agent security actions through SecurityActivity.RecordActions and checks what
 * is stored: one SecurityAction row per distinct action, the exception request's text in
 * SecurityExceptionRequest, and the application path from the status string's first field. It also
 * reads the top-applications chart built from those rows.
 */
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using Xunit;
using Action = CyviVia.ManagementSuite.PatchBiz.XML.Action;

namespace CyviVia.Tests.Part007
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which keeps the shared PatchBiz
    /// database from being used by two tests at once.
    /// </summary>
    [Collection("PatchBiz")]
    public class SecurityActionTests
    {
        [Fact]
        public void AgentActionsAreRecordedOnceWithTheirExceptionRequest()
        {
            Content.StartPatchBiz();
            int computer = Content.NewComputer();
            // Action dates are Unix seconds stored as int.
            int now = (int)System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // application | hash | size | file time | version | company | product | product version | md5 | request text
            string status = "C:\\Tools\\tool.exe|0123456789abcdef0123456789abcdef|2048|132000000000000000|1.0|Contoso|Tool|1.0|0123456789abcdef0123456789abcdef|I need this tool";
            var request = new Action { name = "Exception requested", code = (int)SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST, status = status, user = "CORP\\ann", date = now };
            var usb = new Action { name = "Blocked", code = (int)SecurityActionCode.VIGMODE_ALERT_BLOCKED_USB, status = "USB stick|||0||||", user = "CORP\\ann", date = now };

            // The request appears twice in the list but is stored once. With the USB action, that
            // gives the expected count of 2.
            SecurityActivity.RecordActions(DBCache.db, computer, new List<Action> { request, request, usb });

            Assert.Equal(2, DBCache.db.ExecuteScalarP("SELECT count(*) FROM SecurityAction WHERE Computer_Idn = ?", computer));
            Assert.Equal("I need this tool", DBCache.db.ExecuteDataTableP("SELECT ExceptReqDescript FROM SecurityExceptionRequest WHERE Computer_Idn = ?", computer).Rows[0][0]);
            Assert.Equal("C:\\Tools\\tool.exe", DBCache.db.ExecuteDataTableP("SELECT Application FROM SecurityAction WHERE Computer_Idn = ? AND ActionCode = ?", computer, (int)SecurityActionCode.VIGMODE_ALERT_EXCEPTION_REQUEST).Rows[0][0]);
            // The top-applications chart, every application counted under Others.
            Assert.True((int)CyviVia.ManagementSuite.PatchBiz.Charts.SecurityActionChartData.GetData(0, 0, 1).Rows[0]["ItemValue"] >= 1);
        }
    }
}
