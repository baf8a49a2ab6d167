<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverInfo" %>
<html>
<head>
<title><%= GetString("pagetitle.info") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<si:PopdownTable id="m_logTable" ControlId="m_logTableDiv" runat="server" titleResource="pagetitle.logs" showCounts="false" />
<si:PopdownTable id="m_otherTable" ControlId="m_otherTableDiv" runat="server" titleResource="pagetitle.other" showCounts="false" />
</form>
</body>
</html>
