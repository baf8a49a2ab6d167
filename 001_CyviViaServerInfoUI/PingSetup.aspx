<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.PingSetup" %>
<html>
<head>
<title><%= GetString("pagetitle.pingSetup") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<%= createPageTitleHelp() %>
<si:PopdownTable id="m_pingTable" runat="server" titleResource="pagetitle.pingSetup" showCounts="false" />
<input type="hidden" id="m_inputData" runat="server"><input type="hidden" id="m_flag" runat="server">
<asp:Button id="m_btnApply" runat="server" />
</form>
</body>
</html>
