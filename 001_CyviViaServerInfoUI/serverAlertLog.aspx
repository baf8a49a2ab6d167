<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverAlertLog" %>
<html>
<head>
<title><%= GetString("pagetitle.alertLogPerMac") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<wc:PageTitle id="pt1" runat="server" />
<div class="filter">
<asp:DropDownList id="filterColumn" runat="server" /> <asp:TextBox id="filterValue" runat="server" />
<input type="checkbox" name="enableDate"<%= FilteringEnabled %>> <span <%= LabelClass %>><wc:Date id="startDate" runat="server" /> - <wc:Date id="endDate" runat="server" /></span>
<input type="submit" value="<%= GetString("button.apply") %>">
</div>
<table class="list">
<wc:LDListHeader id="lh1" runat="server" />
<%= RenderList() %>
</table>
<wc:Paginate2 id="pg1" runat="server" />
</form>
</body>
</html>
