// calendar.js in markup of the form the part writes: popup divs, then the calendar whose marked
// days show them on hover.
const { test } = require("node:test");
const assert = require("node:assert");
const fs = require("node:fs");
const path = require("node:path");
const { JSDOM } = require("jsdom");

function popup(day) {
    return `<div id=${day} indiv="1" class="wspopuptable" style="display:none" onmouseout="wsc_hidemenu(this)">
        <table indiv="1"><tr indiv="1"><td indiv="1"><a indiv="1" id="link${day}" href='/Lists/Calendar/DispForm.aspx?ID=${day}'>09:00</a></td></tr></table></div>`;
}

function day(day) {
    return `<td><span id="day${day}" curDivDate="${day}" class="wsdaywithevents" onmouseover="wsc_showmenu(this)">${day}</span>` +
           `<input type="image" id="image${day}" curDivDate="${day}" onmouseover="wsc_showmenu(this)"></td>`;
}

function load() {
    const dom = new JSDOM(`<body id="page">${popup(3)}${popup(10)}
        <table id="calendar" onmouseover="wsc_hidediv()"><tr>${day(3)}<td id="plain">4</td>${day(10)}</tr></table></body>`,
        { runScripts: "dangerously" });
    const script = dom.window.document.createElement("script");
    script.textContent = fs.readFileSync(path.join(__dirname, "../src/wpresources/calendar.js"), "utf8");
    dom.window.document.body.appendChild(script);
    const $ = id => dom.window.document.getElementById(id);
    // The pointer moves from one element to the next: mouseout on the first, mouseover on the next.
    const move = (from, to) => {
        $(from).dispatchEvent(new dom.window.MouseEvent("mouseout", { bubbles: true, relatedTarget: $(to) }));
        $(to).dispatchEvent(new dom.window.MouseEvent("mouseover", { bubbles: true, relatedTarget: $(from) }));
    };
    const shown = id => $(id).style.display === "block";
    return { $, move, shown };
}

test("hovering a marked day shows its popup beside it, and the calendar's mouseover leaves it shown", () => {
    const { $, move, shown } = load();
    move("plain", "day3");
    assert.ok(shown("3"));
    assert.match($("3").style.left, /px$/);
    move("day3", "image3");
    assert.ok(shown("3"));
    move("image3", "image10");
    assert.ok(!shown("3"));
    assert.ok(shown("10"));
});

test("the popup stays shown within it and hides when the pointer leaves it or moves over the calendar", () => {
    const { move, shown } = load();
    move("plain", "day3");
    move("day3", "3");
    move("3", "link3");
    assert.ok(shown("3"));
    move("link3", "page");
    assert.ok(!shown("3"));

    move("page", "day10");
    move("day10", "plain");
    assert.ok(!shown("10"));
});
