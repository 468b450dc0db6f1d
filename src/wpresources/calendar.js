// Client script of the calendar web part: shows a day's popup div beside the day on hover.

// The popup div shown, if any.
var wsc_shownDiv = null;

// Shows the popup of the day that el marks (the div whose id is el's curDivDate) beside el, and
// hides any other popup shown.
function wsc_showmenu(el) {
    var div = document.getElementById(el.getAttribute("curDivDate"));
    var rect = el.getBoundingClientRect();
    wsc_hidediv();
    div.style.left = (rect.right + window.pageXOffset) + "px";
    div.style.top = (rect.top + window.pageYOffset) + "px";
    div.style.display = "block";
    wsc_shownDiv = div;
    // The calendar's own mouseover would hide the popup again as the event bubbles up from the day.
    if (window.event)
        window.event.cancelBubble = true;
}

// Hides the popup when the pointer leaves it for an element outside it; its own rows, cells and
// links carry indiv="1" and keep it shown.
function wsc_hidemenu(div) {
    var to = window.event ? window.event.relatedTarget : null;
    if (to && to.getAttribute("indiv") == "1" && div.contains(to))
        return;
    wsc_hidediv();
}

// Hides the popup shown, if any.
function wsc_hidediv() {
    if (wsc_shownDiv) {
        wsc_shownDiv.style.display = "none";
        wsc_shownDiv = null;
    }
}
