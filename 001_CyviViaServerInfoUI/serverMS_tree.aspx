<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverMS_tree" %>
<html>
<head>
<title><%= GetString("pagetitle.raidtree") %></title>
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
<wc:ErrorCtrl id="error1" runat="server" Visible="false" />
<wc:Tree id="tree1" runat="server" Target="raidcore" TypeDocs=",serverMS_RaidArrays.aspx,serverMS_RaidController.aspx,serverMS_RaidEnclosure.aspx,serverMS_RaidDisk.aspx" />
</form>
</body>
</html>
