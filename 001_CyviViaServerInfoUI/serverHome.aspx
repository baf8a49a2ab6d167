<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverHome" %>
<html>
<head>
<title><%= GetString("pagetitle.healthsummary") %></title>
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
<wc:PageTitle id="pt1" runat="server" />
<div id="pagediv" runat="server">
<table class="health">
<tr><td><img src="img/state_<%= cpuState %>.gif"> <a href="serverCPU.aspx?UI=processor&cidn=<%= ServerId %>&m=<%= Server.UrlEncode(ServerName) %>"><%= cpuTitle %></a></td><td class="state" id="cpu"><%= GetHealthString(Convert.ToInt32(cpuState)) %></td></tr>
<tr><td><img src="img/state_<%= networkState %>.gif"> <a href="serverNetwork.aspx?UI=stats&cidn=<%= ServerId %>&m=<%= Server.UrlEncode(ServerName) %>"><%= networkTitle %></a></td><td class="state" id="network"><%= GetHealthString(Convert.ToInt32(networkState)) %></td></tr>
<tr><td><img src="img/state_<%= memoryState %>.gif"> <a href="serverMemory.aspx?UI=usage&cidn=<%= ServerId %>&m=<%= Server.UrlEncode(ServerName) %>"><%= memoryTitle %></a></td><td class="state" id="memory"><%= GetHealthString(Convert.ToInt32(memoryState)) %></td></tr>
<tr><td><img src="img/state_<%= storageState %>.gif"> <a href="serverStorage.aspx?UI=logical&cidn=<%= ServerId %>&m=<%= Server.UrlEncode(ServerName) %>"><%= storageTitle %></a></td><td class="state" id="storage"><%= GetHealthString(Convert.ToInt32(storageState)) %></td></tr>
<tr><td><img src="img/state_<%= coolingState %>.gif"> <a href="serverFans.aspx?ui=fans&cidn=<%= ServerId %>&m=<%= Server.UrlEncode(ServerName) %>"><%= coolingTitle %></a></td><td class="state" id="cooling"><%= GetHealthString(Convert.ToInt32(coolingState)) %></td></tr>
<tr><td><img src="img/state_<%= powerState %>.gif"> <a href="serverPower.aspx?ui=powersupply&cidn=<%= ServerId %>&m=<%= Server.UrlEncode(ServerName) %>"><%= powerTitle %></a></td><td class="state" id="power"><%= GetHealthString(Convert.ToInt32(powerState)) %></td></tr>
<tr><td><img src="img/state_<%= chassisState %>.gif"> <a href="serverChassis.aspx?cidn=<%= ServerId %>&m=<%= Server.UrlEncode(ServerName) %>"><%= chassisTitle %></a></td><td class="state" id="chassis"><%= GetHealthString(Convert.ToInt32(chassisState)) %></td></tr>
<tr><td><img src="img/state_<%= posState %>.gif"> <%= posTitle %></td><td class="state" id="pos"><%= GetHealthString(Convert.ToInt32(posState)) %></td></tr>
</table>
<input type="button" value="<%= GetString("button.refresh") %>" onclick="refreshData();">
</div>
<%= commonJavaScript() %>
</form>
</body>
</html>
