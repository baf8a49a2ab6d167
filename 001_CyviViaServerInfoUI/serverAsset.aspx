<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverAsset" %>
<html>
<head>
<title><%= GetString("pagetitle.asset") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<wc:ErrorCtrl id="error1" runat="server" Visible="false" />
<table <%= TableStyle %>><%= RenderList() %></table>
</form>
</body>
</html>
