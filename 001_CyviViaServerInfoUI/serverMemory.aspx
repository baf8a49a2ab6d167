<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverMemory" %>
<html>
<head>
<title><%= GetString("pagetitle.memory") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script>
function reloadPage() {
  setTimeout(function () { var f = document.forms[0]; f._operation.value = "checkproviderdata"; f.submit(); }, <%= Waiting_RefreshInterval %>);
}
function refreshData() { var f = document.forms[0]; f._operation.value = "refresh"; f.submit(); }
</script>
</head>
<body id="_waiting_body" runat="server">
<form id="form1" runat="server">
<input type="hidden" id="_waiting_JobID" runat="server"><input type="hidden" id="_waiting_refreshCount" runat="server">
<%= Waiting_ErrorMessage %><%= Waiting_GatheringRealtimeDataMessage %>
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pagetitle" runat="server" />

<div id="m_ruleSetDiv" runat="server"><select id="alertConfigSelect" runat="server" onchange="document.forms[0]._operation.value='updateThresholds'; document.forms[0].submit();"></select></div>
<div id="usagediv" runat="server"><asp:Table id="m_usagetable" runat="server" CssClass="list" />
<input type="hidden" id="m_inputData" runat="server"><input type="hidden" id="m_usr" runat="server"><input type="hidden" id="m_pwd" runat="server"><input type="hidden" id="m_flag" runat="server">
<input type="button" id="m_btnApply" runat="server" value="Apply" onclick="document.forms[0]._operation.value='apply'; document.forms[0].submit();"></div>
<div id="modulesdiv" runat="server"><asp:Table id="m_moduletable" runat="server" CssClass="list" /></div>
<div id="systemdiv" runat="server"><asp:Table id="m_systemtable" runat="server" CssClass="list" /></div>
<div id="arraydiv" runat="server"><asp:Table id="m_arraytable" runat="server" CssClass="list" /><asp:Table id="m_dimmtable" runat="server" CssClass="list" /></div>
</form>
</body>
</html>
