<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverShutdown" %>
<html>
<head>
<title><%= GetString("pagetitle.shutdown") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<input type="hidden" name="operation" value="">
<asp:RadioButton id="m_rbPowerReboot" runat="server" GroupName="power" /> <%= GetString("pagetitle.shutdown") %>
<asp:RadioButton id="m_rbPowerOff" runat="server" GroupName="power" /> <asp:RadioButton id="m_rbPowerOn" runat="server" GroupName="power" />
<asp:CheckBox id="m_cbShowRedirAMT" runat="server" />
</form>
</body>
</html>
