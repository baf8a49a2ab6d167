<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.DPCCLI" %>
<html>
<head>
<title><%= GetString("pagetitle.dpccli") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<div class="pageHeader"><%= GetString("pagetitle.dpccli") %></div>
</form>
</body>
</html>
