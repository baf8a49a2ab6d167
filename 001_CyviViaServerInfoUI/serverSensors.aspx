<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverSensors" %>
<html>
<head>
<title><%= GetString("pagetitle.sensors") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
<script>
function reloadPage() {
  setTimeout(function () { var f = document.forms.form1; f._operation.value = "checkproviderdata"; f.submit(); }, <%= Waiting_RefreshInterval %>);
}
function refreshData() { var f = document.forms.form1; f._operation.value = "refresh"; f.submit(); }
</script>
<script>
// The sensor, threshold and value typed in become the threshold post (sensorid=..&limit=value).
function checkSensor(kind) {
  var f = document.forms.form1;
  f["m_inputData" + (kind == "temp" ? "Temp" : "Volt")].value = "sensorid=" + encodeURIComponent(f.sensorId.value) + "&" + f.limit.value + "=" + encodeURIComponent(f.limitValue.value);
}
</script>
</head>
<body id="_waiting_body" runat="server">
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" id="_waiting_JobID" runat="server"><input type="hidden" id="_waiting_refreshCount" runat="server">
<%= Waiting_ErrorMessage %><%= Waiting_GatheringRealtimeDataMessage %>
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<div id="pagediv" runat="server">
<si:PopdownTable id="m_TempsTable" ControlId="m_TempsTableDiv" runat="server" titleResource="serverFans.titleTemperatures" />
<input type="hidden" id="m_inputDataTemp" runat="server"><asp:Button id="m_btnApplyTemp" runat="server" />
<si:PopdownTable id="m_VoltsTable" ControlId="m_VoltsTableDiv" runat="server" titleResource="sensors.voltages" />
<input type="hidden" id="m_inputDataVolt" runat="server"><asp:Button id="m_btnApplyVolt" runat="server" />
<input type="hidden" id="m_usr" runat="server"><input type="hidden" id="m_pwd" runat="server"><input type="hidden" id="m_flag" runat="server">
<p><%= GetString("sensors.cols.sensor") %> <input type="text" name="sensorId" size="4">
<select name="limit"><option>LowerCritical</option><option>LowerNonCritical</option><option>UpperNonCritical</option><option selected>UpperCritical</option></select>
<input type="text" name="limitValue" size="6"></p>
</div>
</form>
</body>
</html>
