<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverTest" %>
<html>
<head>
<title><%= GetString("pagetitle.alerttest") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<asp:Literal id="m_StatusMsg" runat="server" />
<table class="dialog">
<tr><td><%= GetString("alerts.cols.desc") %></td><td><asp:DropDownList id="m_alertId" runat="server">
  <asp:ListItem Value="internal.test.alert">internal.test.alert</asp:ListItem></asp:DropDownList></td></tr>
<tr><td><%= GetString("alerts.cols.state") %></td><td><asp:DropDownList id="m_state" runat="server">
  <asp:ListItem Value="1">1</asp:ListItem><asp:ListItem Value="2">2</asp:ListItem><asp:ListItem Value="3">3</asp:ListItem><asp:ListItem Value="4">4</asp:ListItem></asp:DropDownList></td></tr>
<tr><td><%= GetString("alerts.cols.instance") %></td><td><asp:TextBox id="m_instance" runat="server" /></td></tr>
<tr><td><asp:TextBox id="m_pName1" runat="server" /></td><td><asp:TextBox id="m_pValue1" runat="server" /></td></tr>
<tr><td><asp:TextBox id="m_pName2" runat="server" /></td><td><asp:TextBox id="m_pValue2" runat="server" /></td></tr>
</table>
<asp:Button id="m_submit" runat="server" Text="Submit" />
</form>
</body>
</html>
