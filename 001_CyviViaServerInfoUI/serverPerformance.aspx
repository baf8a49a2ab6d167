<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverPerformance" %>
<html>
<head>
<title><%= GetString("pagetitle.perfCounterMonitored") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<%= createPageTitleHelp() %>
<div id="pagediv" runat="server">
<table class="list"><% PopulateActiveCntrTabel(); %></table>
<asp:RadioButtonList id="m_rbList" runat="server"><asp:ListItem Value="realtime" Selected="True">realtime</asp:ListItem><asp:ListItem Value="history">history</asp:ListItem></asp:RadioButtonList><asp:DropDownList id="m_ddList" runat="server" />
<input type="hidden" id="m_inputData" runat="server"><input type="hidden" id="m_lang" runat="server"><input type="hidden" id="m_usr" runat="server"><input type="hidden" id="m_pwd" runat="server"><input type="hidden" id="m_flag" runat="server">
<input type="hidden" id="_JobID" runat="server"><input type="hidden" id="_refreshCount" runat="server">
<asp:Button id="m_btnDelete" runat="server" /> <asp:Button id="m_btnAcknowledge" runat="server" />
</div>
</form>
</body>
</html>
