<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverBIOS" %>
<html>
<head>
<title><%= GetString("pagetitle.bios") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<si:PopdownTable id="m_tableBios" ControlId="m_tableBiosDiv" runat="server" titleResource="pagetitle.bios" showCounts="false" />
</form>
</body>
</html>
