<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.PingSetup" %>
<html>
<head>
<title><%= GetString("pagetitle.pingSetup") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
<script>
// Apply sends "poll time|retries|group" (m_inputData) when both are whole numbers (m_flag 1).
function apply_OnClick() {
  var f = document.forms.form1, poll = f.pingPollTime.value, retries = f.pingRetries.value;
  var valid = /^\d+$/.test(poll) && /^\d+$/.test(retries);
  f.m_inputData.value = poll + "|" + retries + "|all";
  f.m_flag.value = valid ? "1" : "0";
}
</script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<si:PopdownTable id="m_pingTable" ControlId="m_pingTableDiv" runat="server" titleResource="pagetitle.pingSetup" showCounts="false" />
<table class="dialog"><tr><td>PollTime</td><td><input type="text" name="pingPollTime" size="6"></td></tr>
<tr><td>Retries</td><td><input type="text" name="pingRetries" size="6"></td></tr></table>
<input type="hidden" id="m_inputData" runat="server"><input type="hidden" id="m_flag" runat="server">
<asp:Button id="m_btnApply" runat="server" />
</form>
</body>
</html>
