<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverSummary" %>
<html>
<head>
<title><%= GetString("pagetitle.summary") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
<script>
function reloadPage() {
  setTimeout(function () { var f = document.forms.form1; f._operation.value = "checkproviderdata"; f.submit(); }, <%= Waiting_RefreshInterval %>);
}
function refreshData() { var f = document.forms.form1; f._operation.value = "refresh"; f.submit(); }
</script>
</head>
<body id="_waiting_body" runat="server">
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" id="_waiting_JobID" runat="server"><input type="hidden" id="_waiting_refreshCount" runat="server">
<%= Waiting_ErrorMessage %><%= Waiting_GatheringRealtimeDataMessage %>
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<div id="pagediv" runat="server">
<table class="summary">
<tr><td class="title"><%= GetString("asset.system.mfg") %></td><td><%= mfg %></td></tr>
<tr><td class="title"><%= GetString("asset.system.model") %></td><td><%= model %></td></tr>
<tr><td class="title"><%= GetString("asset.system.chassis") %></td><td><%= chassisType %></td></tr>
<tr><td class="title"><%= GetString("pagetitle.bios") %></td><td><%= biosVer %></td></tr>
<tr><td class="title"><%= GetString("summary.os") %></td><td><%= OS %> <%= OSversion %></td></tr>
<tr><td class="title"><%= GetString("pagetitle.health") %></td><td><%= serverHealthLink %></td></tr>
</table>
<si:PopdownTable id="m_platformTable" ControlId="m_platformTableDiv" runat="server" titleResource="summary.platform" showCounts="false" />
<si:PopdownTable id="m_healthTable" ControlId="m_healthTableDiv" runat="server" titleResource="pagetitle.healthsummary" showCounts="false" />
</div>
<%= commonJavaScript() %>
</form>
</body>
</html>
