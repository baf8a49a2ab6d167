<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.Remote" %>
<html>
<head>
<title><%= GetString("pagetitle.remote") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script>
// Starts the remote session a Launch button names. ssh and sftp open the user's own client on the
// device (ssh://, sftp:// links); rc (remote control) and sol (serial over LAN) hand the remote-
// control viewer on the user's machine its link: the core it connects through (the address the
// console was reached at), the device's id and name; html5 opens the core's in-browser remote
// control for the device in a window of its own (only offered when the device allows it).
var rccCore = "<%= HttpUtility.JavaScriptStringEncode(sCoreIPAddress ?? "") %>";
var rccDevice = { id: "<%= HttpUtility.JavaScriptStringEncode(_ComputerIDN) %>", name: "<%= HttpUtility.JavaScriptStringEncode(_ServerName != "" ? _ServerName : ServerName) %>" };
function rccLaunch(kind) {
  var query = "cidn=" + encodeURIComponent(rccDevice.id) + "&machine=" + encodeURIComponent(rccDevice.name);
  if (kind == "ssh" || kind == "sftp")
    window.location.href = kind + "://" + encodeURIComponent(rccDevice.name);
  else if (kind == "rc" || kind == "sol")
    window.location.href = "cyviviarc://" + rccCore + "/" + kind + "?" + query;
  else if (kind == "html5")
    window.open(window.location.protocol + "//" + rccCore + "/remotecontrol/html5?" + query, "rc" + rccDevice.id);
}
</script>
</head>
<body>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<table class="dialog"><% RenderPage(); %></table>
</form>
</body>
</html>
