<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverShutdown" %>
<html>
<head>
<title><%= GetString("pagetitle.shutdown") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script>
// The chosen command goes to the class as the hidden "operation".
function setOperation(op) { document.forms.form1.operation.value = op; }
<% if (m_redirStrings != null) foreach (string line in m_redirStrings) Response.Write(line + "\n"); %>
</script>
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<input type="hidden" name="operation" value="">
<table class="dialog">
<tr><td><asp:RadioButton id="m_rbPowerReboot" runat="server" GroupName="power" Text="Reboot" onclick="setOperation('reboot');" /></td></tr>
<tr><td><asp:RadioButton id="m_rbPowerOff" runat="server" GroupName="power" Text="Power off" onclick="setOperation('poweroff');" /></td></tr>
<tr><td><asp:RadioButton id="m_rbPowerOn" runat="server" GroupName="power" Text="Power on" onclick="setOperation('poweron');" /></td></tr>
<tr><td><asp:CheckBox id="m_cbShowRedirAMT" runat="server" /></td></tr>
</table>
<input type="submit" value="<%= GetString("button.apply") %>" onclick="return document.forms.form1.operation.value != '';">
</form>
</body>
</html>
