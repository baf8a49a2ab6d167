<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.server_mainhdr" %>
<html>
<head>
<title><%= GetString("pagetitle.serverinfo") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<asp:Literal id="m_StatusMsg" runat="server" />
<div style="background-color: <%= HeaderColor %>"><img src="img/<%= HeaderImage %>.gif" alt="">
<b><%= Server.HtmlEncode(ServerName) %></b> <a href="<%= BaseHelpURL %>" target="_blank"><img src="img/help.gif" border="0"></a></div>
</form>
</body>
</html>
