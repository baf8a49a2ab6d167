<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverPerfCntrActive" %>
<html>
<head>
<title><%= GetString("pagetitle.perfCounterMonitored") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<div id="_body" runat="server"></div>
<wc:Menu id="Menu1" runat="server" />
<div id="pagediv" runat="server">
<table class="list"><wc:LDListHeader id="_ListHdr" runat="server" /><% WriteListRows(); %></table>
<asp:RadioButtonList id="m_rbList" runat="server"><asp:ListItem Value="realtime" Selected="True">realtime</asp:ListItem><asp:ListItem Value="history">history</asp:ListItem></asp:RadioButtonList><asp:DropDownList id="m_ddList" runat="server" />
</div>
</form>
</body>
</html>
