<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverInfo_list" %>
<html>
<head>
<title><%= GetString("pagetitle.list") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<table class="list"><% RenderList(); %></table>
</form>
</body>
</html>
