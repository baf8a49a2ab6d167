<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverStorage" %>
<html>
<head>
<title><%= GetString("tree.storage") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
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

<input type="hidden" id="_getadapterinfo" runat="server">
<div id="m_ruleSetDiv" runat="server"><select id="alertConfigSelect" runat="server" onchange="document.forms[0]._operation.value='updateThresholds'; document.forms[0].submit();"></select></div>
<div id="m_logicaldiv" runat="server"><asp:Table id="m_logicaltable" runat="server" CssClass="list" />
<input type="hidden" name="target"><input type="hidden" name="hiwarn"><input type="hidden" name="hicrit">
<input type="button" id="m_btnApply" runat="server" value="Apply" onclick="document.forms[0]._operation.value='apply'; document.forms[0].submit();"></div>
<div id="m_physicaldiv" runat="server"><asp:Table id="m_physicaltable" runat="server" CssClass="list" /></div>
<div id="m_removablediv" runat="server"><asp:Table id="m_floppytable" runat="server" CssClass="list" /><asp:Table id="m_cdtable" runat="server" CssClass="list" /><asp:Table id="m_usbtable" runat="server" CssClass="list" /><asp:Table id="m_tapetable" runat="server" CssClass="list" /></div>
<div id="m_adapterdiv" runat="server"><%= ExternalStorageTable %><asp:Table id="m_adaptertable" runat="server" CssClass="list" /><asp:Table id="m_enclosuretable" runat="server" CssClass="list" /></div>
</form>
</body>
</html>
