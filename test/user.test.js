// Jobs 9-14: admin, publish page, Facebook sign-in, browser user, server data (Sql, Files), clipboard.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const { site } = require('./helpers.js');

let s;
test.before(async () => { s = await site(); });
test.after(() => s.close());

const RUN = 'window.run = (f, ...a) => new Promise((ok) => { new Await().addAw(f, ...a).addDx((aw) => ok(aw.result)).commit(); setTimeout(() => ok(\'hung\'), 10000); })';
async function open(url, ctx) {
  const o = await s.open(url, ctx);
  await o.page.evaluate(RUN);
  return o;
}
const data = (n) => JSON.parse(fs.readFileSync(`${s.srv.dataDir}/${n}`, 'utf8'));
async function until(fn) { while (!fn()) await new Promise((ok) => setTimeout(ok, 50)); }
async function password(page, pw) {
  await page.click('div.wcustomhtml', { modifiers: ['Shift'] });
  await page.waitForFunction(() => document.activeElement.id === 'BrowserUserPw');
  await page.keyboard.type(pw);
  await page.keyboard.press('Enter');
}

test('admin: shift-click asks the password; a wrong one opens nothing, the right one opens AdminPop; log out ends it', async () => {
  const { page, context } = await open();
  const answered = page.waitForResponse((q) => /file\.session\.php$/.test(q.url()) && q.request().postData() === 'adminPassword=wrong');
  await password(page, 'wrong');
  await answered;
  await page.waitForTimeout(200);
  assert.deepStrictEqual(await page.evaluate(() => [BrowserUser.session.admin, localStorage.getItem('AdminPassword'), jQuery('.BelriniaPop').length]), [false, null, 0]);
  await password(page, 'open-sesame');
  await page.waitForSelector('.BelriniaPop button.AdminLogout');
  assert.deepStrictEqual(await page.evaluate(() => [BrowserUser.session.admin, localStorage.getItem('AdminPassword')]), [true, null]);
  await page.reload();  // kept for the tab while admin: the reloaded page is admin too, a new tab is not
  await page.waitForFunction(() => window.BrowserUser && BrowserUser.session.admin);
  const other = (await open(undefined, context)).page;
  assert.strictEqual(await other.evaluate(() => BrowserUser.session.admin), false);
  await page.click('div.wcustomhtml', { modifiers: ['Shift'] });
  await page.click('.BelriniaPop button.AdminLogout');
  await page.waitForFunction(() => !jQuery('.BelriniaPop').length);
  assert.deepStrictEqual(await page.evaluate(() => [BrowserUser.session.admin, localStorage.getItem('AdminPassword'), jQuery('.BelriniaPop').length]), [false, null, 0]);
  await page.click('div.wcustomhtml', { modifiers: ['Shift'] });
  await page.waitForFunction(() => document.activeElement.id === 'BrowserUserPw');
  await context.close();
});

test('publish: AdminPop posts the rewritten page, the server writes it', async () => {
  const { page, context } = await open();
  await password(page, 'open-sesame');
  const styles = await page.evaluate(() => jQuery('style').length);
  await page.click('.BelriniaPop button.AdminPublish');
  const f = `${s.srv.dataDir}/published/index.html`;
  await until(() => fs.existsSync(f));
  const t = fs.readFileSync(f, 'utf8'), meta = (p) => [...t.matchAll(new RegExp(`property="og:${p}" content="([^"]*)"`, 'g'))].map((m) => m[1]);
  assert.ok(t.startsWith('<!DOCTYPE html>\r\n<head>'));
  assert.deepStrictEqual([meta('site_name'), meta('title'), meta('url'), meta('image')], [['The Game Hub'], ['The Game Hub'],
    ['http://www.gamehub.example/'], ['http://www.gamehub.example/files/belrinia/img/HubLogo300.png']]);
  assert.ok(!/<style/i.test(t) && /BelriniaToolbar/.test(t) && /<input id="BelriniaPageData" type="hidden" value="[^"]*lastUpdate&quot;: \d+/.test(t));
  assert.deepStrictEqual(await page.evaluate(() => [jQuery('style').length, JSON.parse(jQuery('#BelriniaPageData').val()).lastUpdate > 0]), [styles, true]);
  await context.close();
});

test('publish outside WebKit only warns and posts nothing', async () => {
  const { page, context } = await open();
  const posts = [];
  page.on('request', (r) => /updatepage/.test(r.url()) && posts.push(r.url()));
  const done = page.evaluate(() => { jQuery.browser.webkit = false; return run(RewritePage.storeDocAw); });
  await page.waitForFunction(() => /please use google chrome/.test(jQuery('.BelriniaPop').text()));
  await page.click('.BelriniaPop .OkBtn');
  assert.strictEqual(await done, false);
  assert.deepStrictEqual(posts, []);
  await context.close();
});

test('Facebook sign-in: auth, OnConnect, ForLogin, OnAuthChange, RegisterOnLogin, ParseXFBML, Login and scope, user record', async () => {
  const { page, context } = await open();
  await page.waitForFunction(() => FbApi.userStatusKnown);
  const r = await page.evaluate(async () => {
    const r = { chg: 0, parse: [] }, auth = () => new Promise((ok) => FbApi.getAuthAw({ done: ok }));
    r.ans0 = await auth();
    FbApi.onConnect(() => { r.conn0 = true; });
    FbApi.onAuthChange(() => r.chg++);
    FbApi.registerOnLogin((x) => { r.reg = x.status; });
    FB.XFBML.parse = (el) => r.parse.push(el ? el.id : 'all');
    FbApi.parseXFBML(); FbApi.parseXFBML(jQuery('#logo'));
    r.key0 = FbApi.userKey('k');
    r.out = await new Promise((ok) => FbApi.forLogin(() => ok('in'), () => ok('out')));
    await new Promise((ok) => FbApi.login(ok, Config.applicationScope));
    r.scope = FbApi.scope;
    r.ans1 = await auth();
    r.conn1 = await new Promise((ok) => FbApi.onConnect(() => ok(true)));
    r.in = await new Promise((ok) => FbApi.forLogin((a) => ok(a.userID), () => ok('out')));
    await run(FbApi.getUserAw, '100001');
    return Object.assign(r, { user: [Config.userId, Config.email], key1: FbApi.userKey('k'), pic: FbApi.pictureUrl('100001') });
  });
  assert.deepStrictEqual(r, { chg: 1, parse: ['all', 'logo'], ans0: false, key0: 'k:Anonymous', out: 'out', reg: 'connected',
    scope: { installed: true, publish_stream: true, user_groups: true, email: true }, ans1: true, conn1: true, in: '100001',
    user: ['100001', 'test.user@mail.example'], key1: 'k.100001', pic: 'https://graph.facebook.com/100001/picture' });
  await page.evaluate(() => localStorage.removeItem('-CacheFbAuth'));  // so that after the reload only the SDK's answer counts
  await page.reload();
  await page.waitForFunction(() => window.FbApi && FbApi.userStatusKnown);
  assert.deepStrictEqual(await page.evaluate(() => [FbApi.isConnected, FbApi.userKey('Prefs')]), [true, 'Prefs.100001']);
  await context.close();
});

test('Facebook rules: cached auth reused until it expires, unknown graph id, FB.init on the blogs host', async () => {
  const { page, context } = await open();
  await page.waitForFunction(() => FbApi.userStatusKnown);
  const r = await page.evaluate(async () => {
    const ask = (at) => new Promise((ok) => {
      Storage.setLocal('-CacheFbAuth', { userID: '100002', connected: true, expiresAt: Date.now() + at });
      const r = [];  // done once: the SDK's own answer, which comes after the cached one, does not answer again
      FbApi.getAuthAw({ done: (v) => r.push(v, FbApi.authResponse.userID || null) });
      setTimeout(() => ok(r), 200);
    }), a = await ask(3600000);
    return [a, await ask(-1000), await new Promise((ok) => new Await().addAw(FbApi.reGetUserAw, '999')
      .handleDx("Record doesn't exist", (aw) => ok(aw.result.error.type)).addDx(() => ok('no throw')).commit())];
  });
  assert.deepStrictEqual(r, [[true, '100002'], [false, null], 'GraphMethodException']);
  const b = (await open('http://blogs.melnebex.example/', context)).page;
  const i = await b.evaluate(() => new Promise((ok) => setTimeout(() => {
    const r = { sdk: jQuery('#facebook-jssdk').length };
    window.FB = { init: (o) => { r.init = o.appId; }, getLoginStatus: (cb) => setTimeout(() => cb({ status: 'unknown', authResponse: null }), 0),
      Event: { subscribe() {} }, XFBML: { parse() {} } };
    FbApi.getAuthAw({ done: (v) => ok(Object.assign(r, { v, sharing: FbApi.sharingApi })) });
  }, 1500)));
  assert.deepStrictEqual(i, { sdk: 0, init: 'YOUR_FACEBOOK_APP_ID', v: false, sharing: true });
  await context.close();
});

test('browser user: session key, MasterKey, Store/Retrieve/Remove, geo info once, Save; signed in the user id', async () => {
  const { page, context } = await open();
  await page.waitForFunction(() => BrowserUser.masterKey && BrowserUser.data.geoInfo);
  const cookie = (await context.cookies()).find((c) => c.name === 'session').value;
  const geo = [];
  context.on('request', (q) => /\/json\/$/.test(q.url()) && geo.push(q.url()));
  const r = await page.evaluate(async () => {
    BrowserUser.store('k', { a: 1 });
    const r = [BrowserUser.masterKey, BrowserUser.password, localStorage['k.' + BrowserUser.masterKey] !== undefined, BrowserUser.retrieve('k')];
    BrowserUser.remove('k');
    r.push(BrowserUser.retrieve('k') === undefined, (await run(BrowserUser.getGeoInfoAw)).ip);
    BrowserUser.save();
    const d = Storage.getLocal('BrowserUser');
    return r.concat([d.id === BrowserUser.data.id, d.dateSaved > 0, d.geoInfo.ip]);
  });
  assert.deepStrictEqual(r, [cookie, cookie, true, { a: 1 }, true, '127.0.0.1', true, true, '127.0.0.1']);
  await page.evaluate(() => new Promise((ok) => FbApi.login(() => FbApi.onConnect(ok), 'email')));
  const id = await page.evaluate(() => BrowserUser.data.id);
  const p2 = (await open(undefined, context)).page;
  await p2.waitForFunction(() => BrowserUser.masterKey && BrowserUser.data.geoInfo);
  assert.deepStrictEqual(await p2.evaluate(() => [BrowserUser.masterKey, BrowserUser.session.key, BrowserUser.data.id]), ['100001', cookie, id]);
  assert.strictEqual(geo.length, 1);
  await context.close();
});

test('server data: Sql store, get, changed and remove; Files store and get', async () => {
  const { page, context } = await open();
  const files = [];
  page.on('request', (q) => /file\.(put|get)\.php/.test(q.url()) && files.push(q));
  const r = await page.evaluate(async () => [
    await run(Sql.storeDataAw, 'p', 'r1', { r1: { a: 1, t: 'é✓' }, r2: 5 }), await run(Sql.getDataAw, 'p', 'r1'), await run(Sql.dataChangedAw, 'p', 'r1'),
    await run(Sql.storeRecordAw, 'p', 'r1', { b: 2 }), await run(Sql.dataChangedAw, 'p', 'r1'), await run(Sql.getDataAw, 'p', 'r1'),
    await run(Sql.dataChangedAw, 'p', 'r1'), await run(Files.storeDataAw, 'n', { x: [1] }), await run(Files.storeDataAw, 'm', 'big'.repeat(9000)),
    await run(Files.getDataAw, 'n'), await run(Files.getDataAw, 'm')]);
  assert.deepStrictEqual(r.slice(0, 7).concat(r.slice(9)), [true, { a: 1, t: 'é✓' }, false, true, true, { b: 2 }, false, { x: [1] }, 'big'.repeat(9000)]);
  assert.deepStrictEqual([data('sql.transact.json')['p|r1'].content, data('files.json')['db/hearts/n']], ['{"b":2}', '{"x":[1]}']);
  assert.deepStrictEqual(files.filter((q) => q.method() !== 'POST' || /password/.test(q.url())), []);
  assert.deepStrictEqual(await page.evaluate(async () => [await run(Sql.removeDataAw, 'p', 'r1'), await run(Sql.storeRecordAw, 'p', 'r2', 1),
    await run(Sql.removeRecordAw, 'p', 'r2')]), [true, true, true]);
  assert.ok(!data('sql.transact.json')['p|r1'] && !data('sql.transact.json')['p|r2']);
  await context.close();
});

test('server data: error answers give false, GetDataAw logs the error and finishes', async () => {
  const { page, context, errors } = await open();
  await page.route(/sql\.transact\.php|file\.(put|get)\.php/, (q) => q.fulfill({ status: 500, body: 'down' }));
  const r = await page.evaluate(async () => [await run(Sql.storeRecordAw, 'p', 'e', 1), await run(Sql.dataChangedAw, 'p', 'e'),
    await run(Sql.removeDataAw, 'p', 'e'), await run(Sql.removeRecordAw, 'p', 'e', '/files/belrinia/App/none.php'),
    await run(Files.storeDataAw, 'e', 1), await run(Files.getDataAw, 'e')]);
  await page.evaluate(() => run(Sql.getDataAw, 'p', 'e'));
  assert.deepStrictEqual([r.slice(0, 5), r[5] !== 'hung', data('sql.transact.json')['p|e']], [[false, false, false, false, false], true, undefined]);
  assert.ok(errors.some((e) => /^Sql\.GetDataAw error/.test(e)));
  await context.close();
});

test('clipboard: Get/Set/Remove, Temp keys never kept, stored and retrieved once per page, removed when empty', async () => {
  const { page, context } = await open();
  await page.waitForFunction(() => BelriniaClipboard.isLoaded);
  const mk = await page.evaluate(async () => {
    BelriniaClipboard.set('A', { v: 1 }); BelriniaClipboard.set('TempB', 2); BelriniaClipboard.set('C', 3); BelriniaClipboard.remove('C');
    await run(BelriniaClipboard.storeClipboardAw);
    return [BrowserUser.masterKey, BelriniaClipboard.get('A'), BelriniaClipboard.get('TempB'), BelriniaClipboard.get('C'), Storage.getLocal(BrowserUser.masterKey)];
  });
  assert.deepStrictEqual(mk.slice(1), [{ v: 1 }, undefined, undefined, { A: { v: 1 } }]);
  assert.deepStrictEqual(JSON.parse(JSON.parse(data('sql.clipboard.json')[`none|${mk[0]}`].content).json), { A: { v: 1 } });
  await page.close();
  let selects = 0;
  await context.route('**/sql.clipboard.php', async (q) => {
    if (/%22select%22/.test(q.request().postData())) selects++;
    await new Promise((ok) => setTimeout(ok, 500));
    q.continue();
  });
  const p2 = (await open(undefined, context)).page;
  const got = await p2.evaluate(async () => {
    const one = () => run(BelriniaClipboard.retrieveClipboardAw).then(() => [BelriniaClipboard.isLoaded, BelriniaClipboard.get('A')]);
    return Promise.all([one(), one(), one()]).then(async (a) => a.concat([await one()]));
  });
  assert.deepStrictEqual([got, selects], [Array(4).fill([true, { v: 1 }]), 1]);
  await p2.evaluate(() => { BelriniaClipboard.remove('A'); return run(BelriniaClipboard.storeClipboardAw); });
  assert.deepStrictEqual([data('sql.clipboard.json')[`none|${mk[0]}`], await p2.evaluate((k) => localStorage[k], mk[0])], [undefined, undefined]);
  await context.close();
});
