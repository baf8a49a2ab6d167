<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverlog_listentries" %>
<html>
<head>
<title><%= GetString("pagetitle.logs") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<input type="hidden" name="cmd" value=""><input type="hidden" name="target" value="">
<table class="list" id="_body" runat="server"><tr><td></td></tr></table>
<table class="list"><wc:LDListHeader id="_ListHdr" runat="server" /><% WriteListRows(); %></table>
<wc:Paginate2 id="pg1" runat="server" />
</form>
</body>
</html>
