<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverInfo_alertLogPopup" %>
<html>
<head>
<title><%= GetString("pagetitle.alertrender") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<pre class="alert"><%= Server.HtmlEncode(RenderAlert()) %></pre>
</form>
</body>
</html>
