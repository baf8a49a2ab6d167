<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverMonitoring" %>
<html>
<head>
<title><%= GetString("pagetitle.monitoring") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<si:PopdownTable id="m_PD_Perfmon" ControlId="m_PD_PerfmonDiv" runat="server" titleResource="monitoring.performance.more" showCounts="false" />
<si:PopdownTable id="m_PD_Threshold" ControlId="m_PD_ThresholdDiv" runat="server" titleResource="pagetitle.monitoring" showCounts="false" />
</form>
</body>
</html>
