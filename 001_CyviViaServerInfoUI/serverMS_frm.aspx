<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverMS_frm" %>
<html>
<head>
<asp:Literal id="_title" runat="server" />
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<frameset cols="240,*" border="<%= FrameBorder %>">
  <frame name="raidtree" src="serverMS_tree.aspx?cidn=<%= Server.UrlEncode(cidn) %>&m=<%= Server.UrlEncode(m) %>&view=<%= Server.UrlEncode(view) %>">
  <frame name="raidcore" src="about:blank">
</frameset>
</html>
