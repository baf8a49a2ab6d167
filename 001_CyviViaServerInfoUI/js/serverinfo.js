// The console's shared script.
// Opens or closes a group (PopdownTable, HtmlPopDown): the div of the given id.
function toggleGroup(div, img) {
  var d = document.getElementById(div); if (!d) return;
  var open = d.style.display == "none";
  d.style.display = open ? "block" : "none"; d.style.visibility = open ? "visible" : "hidden";
}
