<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverAlertConf" %>
<html>
<head>
<title><%= PageTitle %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<input type="hidden" id="hidrsType" runat="server">
<div id="m_ruleSetDiv" runat="server"><select id="alertConfigSelect" runat="server" onchange="document.forms[0].submit();"></select></div>
<asp:Table id="tableConfig" runat="server" CssClass="list" />
<input type="button" id="_btnShowLog" runat="server">
<asp:HyperLink id="m_testAlertLink" runat="server" />
</form>
<si:ldItemList id="m_alertsList" runat="server" jumpButtonTextID="button.go" />
</body>
</html>
