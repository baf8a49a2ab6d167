<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverEnv" %>
<html>
<head>
<title><%= GetString("pagetitle.env") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<table class="list"><wc:LDListHeader id="lh1" runat="server" /><%= RenderList() %></table>
</form>
</body>
</html>
