// The console's shared script.
// Opens or closes a group (PopdownTable, HtmlPopDown): the div of the given id.
function toggleGroup(div, img) {
  var d = document.getElementById(div); if (!d) return;
  var open = d.style.display == "none";
  d.style.display = open ? "block" : "none"; d.style.visibility = open ? "visible" : "hidden";
}
// The page title's help (MonitorPage.pageTitle/pageTitleHelp): shows or hides its helpTopic div.
function showHelp() { var d = document.getElementById("helpTopic"); if (d) d.style.display = "block"; }
function closeHelp() { var d = document.getElementById("helpTopic"); if (d) d.style.display = "none"; }
