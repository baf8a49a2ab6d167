<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverDracInfo" %>
<html>
<head>
<title><%= GetString("pagetitle.drac") %></title>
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
<input type="hidden" id="_operation" runat="server">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pagetitle" runat="server" />
<div id="dracDiv" runat="server"><table class="list"><wc:LDListHeader id="_ListHdr" runat="server" /></table><asp:Table id="m_dracTable" runat="server" CssClass="list" /></div>
</form>
</body>
</html>
