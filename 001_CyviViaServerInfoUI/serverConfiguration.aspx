<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverConfiguration" %>
<html>
<head>
<title><%= GetString("pagetitle.config") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
</form>
</body>
</html>
