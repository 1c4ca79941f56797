// The page (src/app.html) in jsdom, with chrome.webview faked: what it posts and how it shows the replies.
const test = require("node:test");
const assert = require("node:assert");
const fs = require("fs");
const path = require("path");
const { JSDOM } = require("jsdom");

function open() {
  const html = fs.readFileSync(path.join(__dirname, "../../src/app.html"), "utf8");
  const posted = [];
  let handler;
  const dom = new JSDOM(html, {
    runScripts: "dangerously",
    beforeParse(window) {
      window.chrome = { webview: { postMessage: m => posted.push(JSON.parse(JSON.stringify(m))), addEventListener: (type, f) => { handler = f; } } };
    }
  });
  const document = dom.window.document;
  return { posted, reply: data => handler({ data }), $: id => document.getElementById(id) };
}

test("posts init on load and add from the form", () => {
  const page = open();
  assert.deepStrictEqual(page.posted, [{ op: "init" }]);
  page.$("url").value = " http://example.test/a.zip ";
  page.$("path").value = "/tmp/a.zip";
  page.$("add").click();
  assert.deepStrictEqual(page.posted[1], { op: "add", url: "http://example.test/a.zip", path: "/tmp/a.zip", start: true });
});

test("renders the state, the selected row and the error; row buttons post their op", () => {
  const page = open();
  const job = { url: "http://h/a", path: "/d/a", total: 200, received: 50, phase: "downloading", connections: 4 };
  page.reply({ jobs: [job, { ...job, url: "http://h/b", phase: "paused" }], selected: 1, error: "Busy" });
  const rows = page.$("jobs").rows;
  assert.strictEqual(rows.length, 2);
  assert.strictEqual(rows[1].className, "selected");
  assert.strictEqual(rows[0].cells[2].textContent, "下载中");
  assert.match(rows[0].cells[3].textContent, /^25\.0%/);
  assert.strictEqual(page.$("error").textContent, "Busy");
  rows[1].querySelector("button").click();
  assert.deepStrictEqual(page.posted.pop(), { op: "pause", index: 1 });
  page.$("link0").click();
  assert.deepStrictEqual(page.posted.pop(), { op: "copy", value: "http://h/a", source: "link0" });
  rows[0].click();
  assert.deepStrictEqual(page.posted.pop(), { op: "select", index: 0 });
  page.reply({ jobs: [], selected: 0 });
  assert.strictEqual(page.$("error").textContent, "");
  assert.strictEqual(page.$("jobs").rows[0].textContent, "没有任务");
});

test("copied, clip and folder replies fill their fields", () => {
  const page = open();
  page.reply({ jobs: [{ url: "http://h/a", path: "/d/a", total: 0, received: 0, phase: "queued", connections: 0 }], selected: 0 });
  page.reply({ copied: "link0" });
  page.reply({ clip: "http://h/clip" });
  page.reply({ folder: "/home/u" });
  assert.strictEqual(page.$("link0").textContent, "已复制");
  assert.strictEqual(page.$("url").value, "http://h/clip");
  assert.strictEqual(page.$("path").value, "/home/u");
});
