// Jobs 5-8: rampage list, list stars, blast by email, send to placemat.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const { site } = require('./helpers.js');

let s, ctxs = [];
test.before(async () => { s = await site(); });
test.afterEach(() => Promise.all(ctxs.splice(0).map((c) => c.close())));  // no page of an old test writes the clipboard
test.after(() => s.close());
async function open(url, ctx) {
  const o = await s.open(url, ctx);
  ctxs.push(o.context);
  return o;
}

const BTN = "div.BelriniaToolFace a[title$='rampage list']", GEAR = '#PopListFixer div.BelriniaGear';
const CLOSER = '#PopListFixer img.BelriniaListViewCloser', POP = 'DrateVan.BelriniaListView._popList';
async function until(fn, t = 300) { while (!fn()) { assert.ok(t--, 'until ' + fn); await new Promise((ok) => setTimeout(ok, 50)); } }
function clip(key) {  // the user's clipboard record on the server: [lastCache, clipboard]
  let r;
  try { r = JSON.parse(fs.readFileSync(`${s.srv.dataDir}/sql.clipboard.json`, 'utf8'))[`none|${key}`]; } catch (e) { r = null; }
  return r ? [r.lastCache, JSON.parse(JSON.parse(r.content).json)] : [0, {}];
}
const ready = (page) => page.waitForFunction((b) => window.BrowserUser && BrowserUser.masterKey && window.tinymce
  && !jQuery('#TempList').length && jQuery(b).length, BTN);
const local = (page, k) => page.evaluate((k) => localStorage.getItem(`${k}.${BrowserUser.masterKey}`), k);
const content = (page, id) => page.evaluate((id) => tinymce.get(id).getContent(), id);
async function openList(page) {
  await page.click(BTN);
  await page.waitForFunction((g) => jQuery(g).length, GEAR);
}
async function closed(page) { await page.waitForFunction(() => !tinymce.get('PopList') && !jQuery('#PopListFixer').children().length); }
// signs in on the Facebook stand-in; FbApi caches it, so the next load of this host is signed in
const signIn = (page) => page.evaluate(() => new Promise((ok) => FbApi.login(() => new Await().addAw(FbApi.getAuthAw).addDx(() => ok()).commit(), 'email')));
async function signedIn(page) {
  await signIn(page);
  await page.reload();
  await ready(page);
  assert.strictEqual(await page.evaluate(() => BrowserUser.masterKey), '100001');
}
const makeList = (page, id, stars) => page.evaluate(([id, stars]) => new Promise((ok) => new Await().addDl((aw) => DrateVan.BelriniaListView.initAw(
  aw, id, jQuery("<div style='margin-left:150px'>").prependTo('body'), (vw) => { vw.stars = stars; vw.width = 300; vw.height = 250; }))
  .addDx(ok).commit()), [id, stars]);

test('5 rampage list: the toolbar button opens it, ticks save it, second press and closer close it, a reload brings it back', async () => {
  const { page } = await open();
  await ready(page);
  await signedIn(page);
  await openList(page);
  assert.deepStrictEqual(await page.evaluate((b) => [jQuery('#PopListFixer textarea#PopList').length,
    jQuery('#PopListFixer img.BelriniaListViewCloser').length, document.activeElement.id, jQuery(b).attr('title')], BTN),
  [1, 1, 'PopList_ifr', 'close rampage list']);
  await page.keyboard.type('alpha');
  await page.keyboard.press('Enter');
  await page.keyboard.type('beta');
  await page.waitForFunction(() => /"beta"/.test(localStorage.getItem('PopList.100001')));
  await until(() => (clip('100001')[1].PopList || { list: {} }).list[1]?.html === 'beta');
  await page.click(BTN);
  await closed(page);
  assert.strictEqual(await page.evaluate((b) => jQuery(b).attr('title'), BTN), 'rampage list');
  await openList(page);
  await page.keyboard.type(' gamma');  // the cursor is at the end
  await page.click(CLOSER);
  await closed(page);
  assert.match(await local(page, 'PopList'), /"beta gamma"/);
  await until(() => clip('100001')[1].PopList.list[1].html === 'beta gamma');
  await signedIn(page);
  await openList(page);
  assert.strictEqual(await content(page, 'PopList'), '<ol>\n<li>alpha</li>\n<li>beta gamma</li>\n</ol>');
});

test('6 list stars: grey bars beside the items; a click rates one, saved with the list and restored', async () => {
  const { page } = await open();
  await ready(page);
  await makeList(page, 'MyList', true);
  await page.evaluate(() => tinymce.get('MyList').focus());
  await page.keyboard.type('one');
  await page.keyboard.press('Enter');
  await page.keyboard.type('two');
  const bars = () => page.evaluate(() => jQuery('div.ListStars').map((i, e) => `${e.className}:${jQuery('div', e).width()}`).get());
  await page.waitForFunction(() => jQuery('div.ListStars').length === 2);
  assert.deepStrictEqual(await bars(), ['ListStars Unrated:0', 'ListStars Unrated:0']);
  const b = await page.locator('div.ListStars').nth(1).boundingBox();
  await page.mouse.click(b.x + b.width / 2, b.y + b.height / 2);
  assert.deepStrictEqual(await bars(), ['ListStars Unrated:0', 'ListStars:48']);
  await page.waitForFunction(() => /"level":0\.5\d*,"html":"two"/.test(localStorage.getItem('MyList.' + BrowserUser.masterKey)));
  await page.evaluate(() => DrateVan.BelriniaListView.getListById('MyList').close());
  await page.waitForFunction(() => !tinymce.get('MyList'));
  await makeList(page, 'MyList', true);
  await page.waitForFunction(() => jQuery('div.ListStars').length === 2);
  assert.deepStrictEqual(await bars(), ['ListStars Unrated:0', 'ListStars:48']);
  assert.strictEqual(await content(page, 'MyList'), '<ol>\n<li>one</li>\n<li>two</li>\n</ol>');
});

test('7 blast by email: the gear popup sends the list with the spinner; the address is kept and filled in once signed in', async () => {
  const { page } = await open();
  await ready(page);
  await signIn(page);
  await openList(page);
  await page.keyboard.type('mail me');
  const blast = async () => {
    await page.click(GEAR);
    await page.waitForFunction(() => jQuery('div.BelriniaGearPop #blastEmail:visible').length);
  };
  await blast();
  await page.fill('#blastEmail', 'friend@mail.example');
  await page.evaluate(() => new MutationObserver(() => { if (jQuery('#HiderSpinner').length) window.spun = 1; })
    .observe(document.body, { childList: true }));
  await page.click('#BelriniaBlast button.email');
  await page.waitForFunction(() => window.spun && !jQuery('#HiderSpinner, div.BelriniaGearPop').length);
  const outbox = JSON.parse(fs.readFileSync(`${s.srv.dataDir}/outbox.json`, 'utf8'));
  assert.deepStrictEqual(outbox.filter((m) => m.to === 'friend@mail.example'), [{ from: 'sender@mail.example',
    to: 'friend@mail.example', subject: 'play nexus list blast', content: '<ol><li>mail me</li></ol>' }]);
  await page.click(BTN);
  await closed(page);
  await openList(page);
  await blast();
  await page.waitForFunction(() => jQuery('#blastEmail').val() === 'friend@mail.example');
  await page.fill('#blastEmail', 'other@mail.example');
  await page.click('div.BelriniaGearPop img.Closer');
  assert.match(await local(page, 'BelriniaGear'), /"to":"other@mail.example"/);
});

test('8 send to placemat: clipped under NewPlacematList, lists stopped, @PreventGearLink stays; RetrieveListAw there fills a list', async () => {
  const { page: pm, context } = await open('http://placemat.example/');
  await ready(pm);
  await signIn(pm);
  await pm.close();
  const { page } = await open(undefined, context);
  await ready(page);
  await signedIn(page);
  await openList(page);
  await page.keyboard.type('to placemat');
  await page.waitForFunction(() => /to placemat/.test(localStorage.getItem('PopList.100001')));
  const placemat = async () => {
    await page.click(GEAR);
    await page.click('#BelriniaBlast button.placemat');
  };
  await page.evaluate(() => ZendeNex.Storage.setLocal('@PreventGearLink', true));
  await placemat();
  await until(() => clip('100001')[1].NewPlacematList);
  assert.match(JSON.stringify(clip('100001')[1].NewPlacematList.list), /to placemat/);
  assert.deepStrictEqual(await page.evaluate((p) => [location.host, eval(p)._tmr, jQuery('div.BelriniaGearPop').length], POP),
    ['www.melnebex.example', 0, 0]);
  await page.evaluate(() => ZendeNex.Storage.setLocal('@PreventGearLink', false));
  await Promise.all([page.waitForURL('http://placemat.example/'), placemat()]);
  await ready(page);
  await makeList(page, 'Placemat', false);
  await page.evaluate(() => new Promise((ok) => new Await()
    .addAw(DrateVan.BelriniaListView.retrieveListAw, 'NewPlacematList', 'Placemat').addDx(ok).commit()));
  await page.waitForFunction(() => /to placemat/.test(tinymce.get('Placemat').getContent()));
  await until(() => !clip('100001')[1].NewPlacematList && clip('100001')[1].Placemat);
});

test('list data both ways: a bullet list stays one, an empty list, item levels; Temp lists never reach the clipboard', async () => {
  const { page } = await open();
  await ready(page);
  await openList(page);
  await page.keyboard.type('a');
  await page.click('#PopListFixer div[aria-label="Bullet list"] button');
  await page.click(BTN);
  await closed(page);
  assert.match(await local(page, 'PopList'), /"html":"a","listType":"ul"/);
  await openList(page);
  assert.strictEqual(await content(page, 'PopList'), '<ul>\n<li>a</li>\n</ul>');
  assert.deepStrictEqual(await page.evaluate(() => {
    const L = DrateVan.BelriniaList;
    return [L.convertToHtml({}), L.listFromDom(jQuery()), L.listFromDom(null),
      L.listFromDom(jQuery('<ul><li>x</li><li><b>y</b></li></ul>').find('li').first().data('level', 0.4).end()),
      L.convertToHtml({ 0: { html: 'x', listType: '' }, 1: { html: null } })];
  }), ['<ol><li></li></ol>', {}, {}, { 0: { level: 0.4, html: 'x', listType: 'ul' }, 1: { level: 0, html: '<b>y</b>', listType: 'ul' } },
    '<ol><li>x</li><li></li></ol>']);
  const key = await page.evaluate(() => BrowserUser.masterKey);
  await until(() => clip(key)[1].PopList);
  const [stamp] = clip(key);
  await makeList(page, 'TempNote', false);
  await page.evaluate(() => tinymce.get('TempNote').focus());
  await page.keyboard.type('scratch');
  await page.waitForFunction(() => /scratch/.test(localStorage.getItem('TempNote.' + BrowserUser.masterKey)));
  await until(() => clip(key)[0] > stamp);
  assert.deepStrictEqual([Object.keys(clip(key)[1]), await page.evaluate(() => DrateVan.BelriniaClipboard.get('TempNote'))], [['PopList'], undefined]);
});

test('@HaltListTicks stops the tick saves; the closer at any tick and a page unload still save', async () => {
  const { page } = await open();
  await ready(page);
  const key = await page.evaluate(() => BrowserUser.masterKey);
  await page.evaluate(() => ZendeNex.Storage.setLocal('@HaltListTicks', true));
  await openList(page);
  await page.keyboard.type('held');
  await page.waitForFunction((p) => eval(p).tickInterval === 2, POP);
  await page.waitForFunction((p) => eval(p).tickInterval === 1, POP);  // past a saving tick
  assert.strictEqual(await local(page, 'PopList'), null);
  await page.click(CLOSER);
  await closed(page);
  assert.match(await local(page, 'PopList'), /"held"/);
  await openList(page);
  await page.keyboard.type(' on');
  await page.route(page.url(), (r) => setTimeout(() => r.continue(), 300));  // the unload save's timer steps run while the page loads, as on a network
  await page.reload();
  await ready(page);
  assert.match(await page.evaluate((k) => localStorage.getItem('PopList.' + k), key), /"held on"/);
});

test('a failed clipboard store: the list is still saved locally and the next change reaches the server', async () => {
  const { page, errors } = await open();
  await ready(page);
  const key = await page.evaluate(() => BrowserUser.masterKey);
  await page.route('**/sql.clipboard.php', (r) => r.fulfill({ status: 500, body: 'down' }));
  await openList(page);
  const failed = page.waitForResponse((r) => /sql\.clipboard/.test(r.url()) && r.status() === 500);
  await page.keyboard.type('lost');
  await failed;
  assert.match(await local(page, 'PopList'), /"lost"/);
  assert.deepStrictEqual(clip(key)[1], {});
  await page.unroute('**/sql.clipboard.php');
  await page.keyboard.type(' found');
  await until(() => clip(key)[1].PopList?.list[0].html === 'lost found');
  assert.deepStrictEqual(errors.filter((e) => !/status of 500/.test(e)), []);
});
