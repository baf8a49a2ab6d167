<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverDracLog" %>
<html>
<head>
<title><%= GetString("pagetitle.logs.drac") %></title>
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
<table class="list"><wc:LDListHeader id="_ListHdr" runat="server" /><%= sbElements %></table>
<wc:Paginate2 id="pg1" runat="server" />
<input type="button" value="<%= GetString("button.clear") %>" onclick="document.forms[0]._operation.value='clear'; document.forms[0].submit();">
</form>
</body>
</html>
