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
<input type="hidden" name="op" value=""><input type="hidden" name="pName" value=""><input type="hidden" name="pID" value="">
<table class="list"><wc:LDListHeader id="_ListHdr" runat="server" /><% RenderList(); %></table>
<si:ldItemList id="m_processList" runat="server" Visible="false" jumpButtonTextID="button.go" />
</form>
</body>
</html>
