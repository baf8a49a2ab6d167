<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverInfo_frm" %>
<html>
<head>
<title><%= GetString("pagetitle.serverinfo") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<frameset rows="56,*" border="<%= FrameBorder %>">
  <frame name="serverheader" src="server_mainhdr.aspx?<%= Request.QueryString %>" scrolling="no">
  <frameset cols="260,*" border="<%= FrameBorder %>">
    <frameset rows="*,90">
      <frame name="servertree" src="serverInfo_tree.aspx?<%= Request.QueryString %>">
      <frame name="serverHealth" src="serverHealth.aspx?<%= Request.QueryString %>" scrolling="no">
    </frameset>
    <frame name="servercore" src="serverHome.aspx?<%= Request.QueryString %>">
  </frameset>
</frameset>
</html>
