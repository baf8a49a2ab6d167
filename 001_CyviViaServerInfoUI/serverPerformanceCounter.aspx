<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverPerformanceCounter" %>
<html>
<head>
<title><%= GetString("pagetitle.perfcounter") %></title>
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
<div id="_body" runat="server"></div>
<div id="pagediv" runat="server">
<table class="list"><tr><td><%= RenderObjects() %></td><td><%= RenderInstances() %></td><td><%= RenderCounters() %></td></tr></table>
<asp:TextBox id="textBoxLowThreshold" runat="server" /> <asp:TextBox id="textBoxHiThreshold" runat="server" />
<asp:DropDownList id="selectPollingIntervalUnit" runat="server" /> <asp:DropDownList id="selectPollingHistoryUnit" runat="server" />
<input type="hidden" id="m_inputData" runat="server"><input type="hidden" id="m_lang" runat="server"><input type="hidden" id="m_usr" runat="server"><input type="hidden" id="m_pwd" runat="server"><input type="hidden" id="m_flag" runat="server">
<input type="hidden" id="m_validateInput" runat="server"><input type="hidden" id="m_xmlDoc" runat="server"><input type="hidden" id="m_HitCount" runat="server"><input type="hidden" id="m_HitCountEmpty" runat="server">
</div>
</form>
</body>
</html>
