<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverTwoSensors" %>
<html>
<head>
<title><%= GetString("pagetitle.twoSensors") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<si:PopdownTable id="m_tableSensorNumeric" ControlId="m_tableSensorNumericDiv" runat="server" titleResource="twoSensors.numeric" />
<si:PopdownTable id="m_tableSensorDiscrete" ControlId="m_tableSensorDiscreteDiv" runat="server" titleResource="twoSensors.discrete" />
</form>
</body>
</html>
