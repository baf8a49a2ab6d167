<%@ Page Language="C#" Inherits="CyviVia.ServerInfo.UI.serverPerformance" %>
<html>
<head>
<title><%= GetString("pagetitle.perfCounterMonitored") %></title>
<link rel="stylesheet" href="css/serverinfo.css">
<script src="js/serverinfo.js"></script>
<script>
// Delete and Acknowledge post the checked counters' keywords to the agent (m_inputData, m_flag 1).
function checkedCounters(action) {
  var f = document.forms.form1, data = "action=" + action, boxes = document.getElementsByName("inputSelected");
  for (var i = 0; i < boxes.length; i++)
    if (boxes[i].checked) data += "&keyword=" + encodeURIComponent(boxes[i].value);
  f.m_inputData.value = data;
  f.m_flag.value = data.indexOf("&keyword=") < 0 ? "0" : "1";
}
function doDelete() { checkedCounters("delete"); }
function doAcknowledge() { checkedCounters("acknowledge"); }
function enableDelAckBtn() {
  var f = document.forms.form1, any = false, boxes = document.getElementsByName("inputSelected");
  for (var i = 0; i < boxes.length; i++) any = any || boxes[i].checked;
  if (f.m_btnDelete) f.m_btnDelete.disabled = !any;
  if (f.m_btnAcknowledge) f.m_btnAcknowledge.disabled = !any;
}
</script>
</head>
<body>
<%= createPageTitleHelp() %>
<form id="form1" runat="server">
<input type="hidden" name="_operation" value="">
<asp:Literal id="m_StatusMsg" runat="server" />
<div id="pagediv" runat="server">
<%= ErrorMessage %>
<table class="list"><tr><td class=tblHdr><%= GetString("perfcountermonitored.tbl1.hdrs.counters") %></td><td class=tblHdr><%= GetString("perfcountermonitored.tbl1.hdrs.checkEvery") %></td><td class=tblHdr><%= GetString("perfcountermonitored.tbl1.hdrs.keepHistory") %></td><td class=tblHdr><%= GetString("perfcountermonitored.tbl1.hdrs.alertOutOfRange") %></td><td class=tblHdr><%= GetString("perfcountermonitored.tbl1.hdrs.lowerThreshold") %></td><td class=tblHdr><%= GetString("perfcountermonitored.tbl1.hdrs.upperThreshold") %></td></tr>
<% PopulateActiveCntrTabel(); %></table>
<asp:RadioButtonList id="m_rbList" runat="server"><asp:ListItem Value="realtime" Selected="True">realtime</asp:ListItem><asp:ListItem Value="history">history</asp:ListItem></asp:RadioButtonList><asp:DropDownList id="m_ddList" runat="server" />
<input type="hidden" id="m_inputData" runat="server"><input type="hidden" id="m_lang" runat="server"><input type="hidden" id="m_usr" runat="server"><input type="hidden" id="m_pwd" runat="server"><input type="hidden" id="m_flag" runat="server">
<input type="hidden" id="_JobID" runat="server"><input type="hidden" id="_refreshCount" runat="server">
<asp:Button id="m_btnDelete" runat="server" /> <asp:Button id="m_btnAcknowledge" runat="server" />
</div>
</form>
</body>
</html>
