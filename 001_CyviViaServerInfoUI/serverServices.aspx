<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverServices" %>
<html>
<head>
<title><%= GetString("pagetitle.services") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<%= ErrorMessage %>
<wc:Menu id="Menu1" runat="server" />
<table class="list"><wc:LDListHeader id="_ListHdr" runat="server" /><% RenderList(); %></table>
<si:ldItemList id="m_ServicesList" runat="server" Visible="false" jumpButtonTextID="button.go" />
</form>
<form name="service" method="post" action="<%= Server.HtmlEncode(Request.RawUrl) %>">
<input type="hidden" name="op"><input type="hidden" name="name"><input type="hidden" name="CSRFToken">
</form>
<script>
function send(f) { f.CSRFToken.value = document.forms[0].CSRFToken.value; f.submit(); }
function serviceCommand(op, name) { var f = document.forms["service"]; f.op.value = op; f.name.value = name; send(f); }
</script>
</body>
</html>
