<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverSoftware" %>
<html>
<head>
<title><%= GetString("pagetitle.software") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />

<table class="list"><wc:LDListHeader id="lh1" runat="server" /><%= RenderList() %></table>
<si:ldItemList id="m_packagesList" runat="server" Visible="false" jumpButtonTextID="button.go" />
</form>
</body>
</html>
