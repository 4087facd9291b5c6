const test = require('node:test');
const assert = require('node:assert');
const { JSDOM } = require('jsdom');

// The page file as served, with the host's postMessage recorded.
function open() {
  const posted = [];
  const { window } = new JSDOM(require('fs').readFileSync(__dirname + '/../src/hesaplama.telvano'), {
    runScripts: 'dangerously',
    beforeParse(window) { window.chrome = { webview: { postMessage: message => posted.push(message) } }; }
  });
  const $ = id => window.document.getElementById(id);
  const calculate = (...values) => {
    ['diameter', 'length', 'water'].forEach((id, i) => $(id).value = values[i]);
    $('form').querySelector('button').click();
  };
  return { window, $, calculate, posted };
}

test('the allowed water and the verdict', () => {
  const { $, calculate } = open();
  calculate('300', '50', '5');
  assert.strictEqual($('allowed').textContent, '7,07');
  assert.strictEqual($('verdict').textContent, 'Test başarılı');
  calculate('300', '50', '8');
  assert.strictEqual($('verdict').textContent, 'Test başarısız');
});

test('an empty or invalid field gives a message and no verdict', () => {
  const { $, calculate } = open();
  for (const values of [['300', '', '5'], ['abc', '50', '5'], ['300', '50', '-1']]) {
    calculate(...values);
    assert.match($('result').textContent, /geçerli değerler/);
    assert.ok(!$('verdict') && $('save').hidden);
  }
});

test('the save button marks the page for print and asks the host for the A4 report', () => {
  const { window, $, calculate, posted } = open();
  calculate('300', '50', '5');
  $('save').click();
  assert.strictEqual(window.document.body.className, 'telvano-leak-report-print');
  assert.deepStrictEqual(posted, ['save-a4-report']);
});

test('the author link opens https://velnovio.com/ in a new window', () => {
  const link = open().window.document.querySelector('footer a');
  assert.deepStrictEqual([link.href, link.target], ['https://velnovio.com/', '_blank']);
});
