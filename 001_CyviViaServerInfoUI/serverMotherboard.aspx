<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverMotherboard" %>
<html>
<head>
<title><%= GetString("pagetitle.motherboard") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<table class="list"><%= RenderList() %></table>
</form>
</body>
</html>
