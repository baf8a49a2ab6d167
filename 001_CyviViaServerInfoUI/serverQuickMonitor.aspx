<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverQuickMonitor" %>
<html>
<head>
<title><%= GetString("pagetitle.quickmonitor") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<% showGraph(); %>
</form>
</body>
</html>
