<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverSMBIOSEventLog_listentries" %>
<html>
<head>
<title><%= GetString("pagetitle.logs.bios") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<input type="hidden" name="cmd" value=""><input type="hidden" name="Supported" value="<%= Supported %>">
<%= ErrorMessage %>
<table class="list"><wc:LDListHeader id="_ListHdr" runat="server" /><% WriteListRows(); %></table>
<wc:Paginate2 id="pg1" runat="server" />
<% if (Supported > 0) { %><input type="submit" name="clear" value="<%= GetString("button.clear") %>"><% } %>
<div id="_body" runat="server"></div>
</form>
</body>
</html>
