<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverChassis" %>
<html>
<head>
<title><%= GetString("pagetitle.chassis") %></title>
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
<input type="hidden" id="_operation" runat="server">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="_pagetitle" runat="server" />

<input type="hidden" id="m_hSensorId" runat="server">
<si:PopdownTable id="m_chassisIntrusion" ControlId="m_chassisIntrusionDiv" runat="server" titleResource="chassis.intrusion.currentstate" />
<input type="button" id="m_hSubmit" runat="server" value="Acknowledge" onclick="document.forms[0]._operation.value='acknowledge'; document.forms[0].submit();">
<si:PopdownTable id="m_chassisIdentify" ControlId="m_chassisIdentifyDiv" runat="server" titleResource="chassis.identify.tip" showCounts="false" />
<div id="_divIdentifycontrols" runat="server"><%= IdentifyHtml %>
<input type="button" id="_btnturnon" runat="server" onclick="document.forms[0]._operation.value='turnonled'; document.forms[0].submit();">
<input type="button" id="_btnturnoff" runat="server" onclick="document.forms[0]._operation.value='turnoffled'; document.forms[0].submit();"></div>
</form>
</body>
</html>
