<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverInfo_tree" %>
<html>
<head>
<title><%= GetString("pagetitle.tree") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<asp:Literal id="m_StatusMsg" runat="server" />
<div id="m_treeswitchdiv" runat="server"><a href="serverInfo_tree.aspx?cidn=<%= Server.UrlEncode(ComputerIDN) %>&m=<%= Server.UrlEncode(ComputerName) %>&treetype=<%= TreeType == "cat" ? "tree" : "cat" %>"><%= switchTreeTypeString %></a></div>
<wc:Tree id="tree1" runat="server" />
</form>
</body>
</html>
