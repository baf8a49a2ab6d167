<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverDracLogin" %>
<html>
<head>
<title><%= GetString("pagetitle.users.drac") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
<script>
function reloadPage() {
  setTimeout(function () { var f = document.forms.form1; f._operation.value = "checkproviderdata"; f.submit(); }, <%= Waiting_RefreshInterval %>);
}
function refreshData() { var f = document.forms.form1; f._operation.value = "refresh"; f.submit(); }
</script>
<script>
// The list: a click on a row picks that user (its first cell holds the card's index as id and
// the name as value). Add and change open this page with dracAction in a window of its own.
var picked = null;
function pickUser(e) {
  var tr = e.target;
  while (tr && tr.tagName != "TR") tr = tr.parentNode;
  if (!tr || !tr.cells[0].id) return;
  if (picked) picked.className = "";
  picked = tr; tr.className = "selected";
}
function userWindow(action) {
  var url = "serverDracLogin.aspx?cidn=<%= Server.UrlEncode(cidn) %>&m=<%= Server.UrlEncode(m) %>&dracAction=" + action;
  if (action == "change") {
    if (!picked) return;
    url += "&dracUserName=" + encodeURIComponent(picked.cells[0].getAttribute("value")) + "&dracUserId=" + encodeURIComponent(picked.cells[0].id);
  }
  window.open(url, "dracUser", "width=420,height=260,resizable=1");
}
function deleteUser() {
  if (!picked) return;
  var f = document.forms.form1;
  f.dracAction.value = "delete"; f.dracUserId.value = picked.cells[0].id; f.dracUserName.value = picked.cells[0].getAttribute("value");
  f.submit();
}
function disableElement(id, disabled) { document.getElementById(id).disabled = disabled; }
// The entry form sends the name typed in as dracUserName (a change keeps the name it came with).
function sendUser() { var f = document.forms.form1; if (!f.dracUserNameVisible.disabled) f.dracUserName.value = f.dracUserNameVisible.value; }
window.addEventListener("load", function () {
  var f = document.forms.form1;
  if (f.dracUserNameVisible) f.dracUserNameVisible.value = f.dracUserName.value;
  <%= windowOnLoadAction %>
});
</script>
</head>
<body id="_waiting_body" runat="server">
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" id="_waiting_JobID" runat="server"><input type="hidden" id="_waiting_refreshCount" runat="server">
<%= Waiting_ErrorMessage %><%= Waiting_GatheringRealtimeDataMessage %>
<input type="hidden" id="_operation" runat="server">
<input type="hidden" name="dracAction" value=""><input type="hidden" name="dracUserName" value="<%= HttpUtility.HtmlAttributeEncode(userName) %>"><input type="hidden" name="dracUserId" value="<%= HttpUtility.HtmlAttributeEncode(Request.QueryString["dracUserId"] ?? "") %>">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pagetitle" runat="server" />
<wc:ErrorCtrl id="error1" runat="server" Visible="false" />
<table class="list" onclick="pickUser(event);"><wc:LDListHeader id="_ListHdr" runat="server" /><% WriteListRows(); %></table>
<% if (!loginDiv.Visible) { %>
<input type="button" value="Add" onclick="userWindow('add');"> <input type="button" value="Change" onclick="userWindow('change');"> <input type="button" value="Delete" onclick="deleteUser();">
<% } %>
<div id="loginDiv" runat="server"><table class="dialog">
<tr><td><%= GetString("drac.log.user") %></td><td><input type="text" id="dracUserNameVisible" runat="server"></td></tr>
<tr><td>Password</td><td><input type="password" name="dracPassword"></td></tr>
</table>
<input type="submit" value="<%= GetString("button.submit") %>" onclick="sendUser();"></div>
</form>
</body>
</html>
