<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverProcesses" %>
<html>
<head>
<title><%= GetString("pagetitle.processes") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<%= ErrorMessage %>
<table class="list"><wc:LDListHeader id="_ListHdr" runat="server" /><% RenderList(); %></table>
<si:ldItemList id="m_processList" runat="server" Visible="false" jumpButtonTextID="button.go" />
</form>
<form name="kill" method="post" action="<%= Server.HtmlEncode(Request.RawUrl) %>">
<input type="hidden" name="op" value="kill"><input type="hidden" name="pName"><input type="hidden" name="pID"><input type="hidden" name="CSRFToken">
</form>
<script>
function send(f) { f.CSRFToken.value = document.forms[0].CSRFToken.value; f.submit(); }
function killProcess(name, pid) { var f = document.forms["kill"]; f.pName.value = name; f.pID.value = pid; send(f); }
</script>
</body>
</html>
