<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverPerformanceCounter" %>
<html>
<head>
<title><%= GetString("pagetitle.perfcounter") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script>
function reloadPage() {
  setTimeout(function () { var f = document.forms.form1; f._operation.value = "checkproviderdata"; f.submit(); }, <%= Waiting_RefreshInterval %>);
}
function refreshData() { var f = document.forms.form1; f._operation.value = "refresh"; f.submit(); }
</script>
<script>
// A click on an object or instance shows its instances and counters (newObj, newInstance); a click
// on a counter picks it. Add posts the pick with its interval, history and thresholds (submit).
function pick(e) {
  var td = e.target, f = document.forms.form1;
  if (!td.getAttribute || !td.getAttribute("type")) return;
  var type = td.getAttribute("type"), value = td.getAttribute("value");
  if (type == "object") { f.currObject.value = value; f.currInstance.value = ""; f.currCounter.value = ""; f._operation.value = "newObj"; f.submit(); }
  else if (type == "instance") { f.currInstance.value = value; f.currCounter.value = ""; f._operation.value = "newInstance"; f.submit(); }
  else if (type == "counter") {
    var old = document.getElementById("selCounter");
    if (old) old.id = "";
    td.id = "selCounter"; f.currCounter.value = value;
    f.textBoxLowThreshold.disabled = f.textBoxHiThreshold.disabled = false;
  }
}
function addCounter() {
  var f = document.forms.form1;
  var interval = parseInt(f.pollingInterval.value, 10) * [1, 60, 3600][f.selectPollingIntervalUnit.selectedIndex];
  var history = parseInt(f.pollingHistory.value, 10) * [86400, 604800][f.selectPollingHistoryUnit.selectedIndex];
  var lo = f.textBoxLowThreshold.value, hi = f.textBoxHiThreshold.value;
  var valid = f.currCounter.value != "" && interval > 0 && history > 0 && (lo == "" || !isNaN(lo)) && (hi == "" || !isNaN(hi)) && (lo == "" || hi == "" || Number(lo) < Number(hi));
  f.m_inputData.value = "&intervalSeconds=" + interval + "&historyDays=" + history + "&loThreshold=" + encodeURIComponent(lo) + "&hiThreshold=" + encodeURIComponent(hi);
  f.m_validateInput.value = valid ? "yes" : "no";
  f._operation.value = "submit";
  f.submit();
}
</script>
</head>
<body id="_waiting_body" runat="server">
<form id="form1" runat="server">
<input type="hidden" id="_waiting_JobID" runat="server"><input type="hidden" id="_waiting_refreshCount" runat="server">
<%= Waiting_ErrorMessage %><%= Waiting_GatheringRealtimeDataMessage %>
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<wc:PageTitle id="pt1" runat="server" />
<div id="_body" runat="server"></div>
<div id="pagediv" runat="server">
<input type="hidden" name="currObject" value="<%= HttpUtility.HtmlAttributeEncode(CurrentObject) %>"><input type="hidden" name="currInstance" value="<%= HttpUtility.HtmlAttributeEncode(CurrentInstance) %>"><input type="hidden" name="currCounter" value="<%= HttpUtility.HtmlAttributeEncode(CurrentCounter) %>">
<table class="list" onclick="pick(event);"><tr valign="top">
<td><table><%= RenderObjects() %></table></td><td><table><%= RenderInstances() %></table></td><td><table><%= RenderCounters() %></table></td>
</tr></table>
<table class="dialog">
<tr><td><%= GetString("perfcountermonitored.tbl1.hdrs.checkEvery") %></td><td><input type="text" name="pollingInterval" value="5" size="4"> <asp:DropDownList id="selectPollingIntervalUnit" runat="server" /></td></tr>
<tr><td><%= GetString("perfcountermonitored.tbl1.hdrs.keepHistory") %></td><td><input type="text" name="pollingHistory" value="1" size="4"> <asp:DropDownList id="selectPollingHistoryUnit" runat="server" /></td></tr>
<tr><td><%= GetString("perfcountermonitored.tbl1.hdrs.lowerThreshold") %></td><td><asp:TextBox id="textBoxLowThreshold" runat="server" /></td></tr>
<tr><td><%= GetString("perfcountermonitored.tbl1.hdrs.upperThreshold") %></td><td><asp:TextBox id="textBoxHiThreshold" runat="server" /></td></tr>
</table>
<input type="button" value="<%= GetString("perfcountermonitored.tbl1.addCounter") %>" onclick="addCounter();">
<input type="hidden" id="m_inputData" runat="server"><input type="hidden" id="m_lang" runat="server"><input type="hidden" id="m_usr" runat="server"><input type="hidden" id="m_pwd" runat="server"><input type="hidden" id="m_flag" runat="server">
<input type="hidden" id="m_validateInput" runat="server"><input type="hidden" id="m_xmlDoc" runat="server"><input type="hidden" id="m_HitCount" runat="server"><input type="hidden" id="m_HitCountEmpty" runat="server">
</div>
</form>
</body>
</html>
