// Jobs 15-17: the ZendeNex library (Pop, Surface, Await, Storage, Uri, Inform...) called from the page.
const test = require('node:test');
const { site } = require('./helpers.js');

let s;
test.before(async () => { s = await site(); });
test.after(() => s.close());

const eq = require('node:assert').deepStrictEqual, ev = (p, f, a) => p.evaluate(f, a), open = u => s.open(u).then(o => o.page);
const R = (p, n) => p.waitForFunction(n => R.length >= n, n).then(() => ev(p, () => R));
const msg = (p, t) => p.waitForFunction(t => $('.BelriniaPop').length === 1 && $('.NsbPopMsg').text() === t, t);
const log = p => ev(p, () => (localStorage['Error-Log'] || '').split('\r\n').slice(1).map(l => JSON.parse(l).m));

test('15 Pop Aw forms closed by Ok, Cancel, closer, Esc, Enter', async () => {
  const { page: pg, errors } = await s.open();
  await ev(pg, () => { window.R = []; const r = a => R.push(a.result, $('#HiderSurface').length);
  new Await().addAw(Pop.okCancelAw, 'by msg').addDx(r).addAw(Pop.okCancelAw, po => { po.msg = 'by fn'; po.cancelFn = () => R.push('c'); }).addDx(r)
    .addAw(Pop.okCancelAw, {msg: 'by opts'}).addDx(r).addAw(Pop.infoAw, 'info').addDx(r).addAw(Pop.okAw, 'enter').addDx(r).commit(); });
  await msg(pg, 'by msg');
  await pg.click('.BelriniaPop .OkBtn');
  await msg(pg, 'by fn');
  await pg.keyboard.press('Escape');
  await pg.click('.BelriniaPop .CancelBtn');
  await msg(pg, 'info');
  await pg.click('.BelriniaPop img.Closer');
  await msg(pg, 'enter');
  await pg.keyboard.press('Enter');
  eq([await R(pg, 11), errors], [[true, 0, 'c', false, 0, false, 0, false, 0, true, 0], []]);
});

test('15 pop options and functions', async () => {
  const pg = await open();
  await ev(pg, () => { window.R = []; const p = x => () => R.push(x);
  Pop.ok({ msg: 'o', width: 333, top: 20, left: 30, id: 'Kp', classes: 'Kx', css: {color: 'red'}, style: '#Kp{letter-spacing:3px}', focusTo: '#Ki',
    okFn: p('ok'), cancelFn: p('no'), closeFn: p('close'), modifyFn: po => R.push(po.pop.element.append("<input id='Ki'>").length) }); });
  await pg.waitForFunction(() => document.activeElement.id === 'Ki');
  eq(await ev(pg, () => { const e = $('#Kp'); return [e.outerWidth(), e.css('top'), e.css('left'), e.is('.Kx'), e.css('color'), e.css('letter-spacing')]; }),
  [333, '20px', '30px', true, 'rgb(255, 0, 0)', '3px']);
  await pg.keyboard.press('Enter');
  eq(await R(pg, 3), [1, 'ok', 'close']);
});

test('15 CloseOthers, CloseAll, AddSplash, glass pop', async () => {
  const pg = await open();
  eq(await ev(pg, () => { window.R = []; const P = [0, 1, 2].map(i => new Pop().configure({msg: 'p' + i, closeFn: () => R.push(i)}));
  P[1].closeOthers(); const t = $('.BelriniaPop').text(); Pop.info('i'); Pop.closeAll();
  window.S = new Pop().configure({msg: 's', top: 200, left: 300}); const e = S.addSplash(10, 20, 30, 40);
  return [t, R, e.offset(), e.css('padding')]; }), ['p1', [0, 2, 1], {top: 190, left: 260}, '10px 20px 30px 40px']);
  await ev(pg, () => { S.close(); window.R = []; new Await().addAw(Pop.aw, {msg: 'g', glass: true, top: 100, left: 100}).addDx(a => R.push(a.result)).commit(); });
  await msg(pg, 'g');
  await pg.mouse.click(130, 130);
  eq(await ev(pg, () => $('.VirtualGlass').length), 1);
  await pg.mouse.click(600, 600);
  eq([await R(pg, 1), await ev(pg, () => $('.VirtualGlass, .BelriniaPop').length)], [[false], 0]);
});

test('15 Surface', async () => {
  const pg = await open();
  eq(await ev(pg, () => { const r = [], n = () => r.push($('#HiderSurface, #HiderSpinner').length), S = Surface;
  S.hider(true); S.hider(true); n(); S.hider(false); n(); S.hider(false); n(); S.spinner(true); S.spinner(true); S.spinnerMsg('Wait'); r.push($('#HiderSpinner p').text());
  S.spinner(false); n(); S.spinner(false); n(); Await.trigger('Spinner', true); n(); Await.trigger('Spinner', false); n();
  S.hider(true); $('body').append("<p style='height:3000px'>"); S.reSurface(); r.push($('#HiderSurface').height() === $(document).height()); S.hider(false); return r; }),
  [1, 1, 0, 'Wait', 2, 0, 2, 0, true]);
  eq(await ev(pg, () => Promise.all([
  new Promise(ok => { Surface.spinWaitOn(o => ok([o.attr('id'), $('#HiderSpinner').length]), '#later', 5000); setTimeout(() => $('body').append("<i id='later'>"), 100); }),
  new Promise(ok => { const t = Date.now(); Surface.spinWaitOn(o => ok([o, Date.now() - t >= 250]), () => 0, 250); }),
  ]).then(r => [$('#HiderSpinner').length, r])), [0, [['later', 1], [null, true]]]);
});

test('16 Await exceptions', async () => {
  const pg = await open();
  eq(await ev(pg, () => new Promise(ok => { const r = [];
  const child = awp => new Await().handleDl('Boom', Await.rethrowAw).addDx(a => { a.setIndexer('cv', 1); throw new Error('Boom: c'); }).commit(awp);
  const deep = awp => new Await().addDx(() => { throw new Error('Deep: d'); }).commit(awp);
  new Await().handleDl('Boom', a => { r.push('dl' + a.getIndexer('cv')); a.done(); }).handleDx('Deep', () => r.push('dx'))
    .addAw(child).addAw(deep).addDl(a => a.throwEx(new Error('Boom'))).addDx(() => ok(r)).commit(); })), ['dl1', 'dx', 'dl1']);
  await ev(pg, () => { window.R = []; new Await().addDx(() => { throw new Error('Kaboom: x'); }).addDx(() => R.push('no')).always(() => R.push('always')).commit(); });
  eq(await R(pg, 1), ['always']);
  const m = 'Aborting await chain with exception: "Kaboom" : Error: Kaboom: x';
  await pg.waitForFunction(() => localStorage['Error-Log']);
  eq(await log(pg), [m, m + ' (LOGGED=true)']);
});

test('16 Await steps, Vars handed back, flow, AwaitTimers', async () => {
  const pg = await open();
  eq(await ev(pg, () => new Promise(ok => { const r = [];
  const child = awp => new Await().addDx(a => { a.setIndexer('@c', 'child'); a.setIndexer('p', 'childP'); a.result = 'cr'; }).commit(awp);
  new Await().que(a => setTimeout(() => { r.push('q1'); a.done(); }, 60)).que(a => setTimeout(() => { r.push('q2'); a.done(); }, 10)).queFn(() => r.push('qf'))
    .addDl(a => setTimeout(() => a.done('x'), 20)).addDx(a => r.push('dx' + a.result)).addAw((a, x, y) => { r.push(x + y); a.done(); }, 'A', 'B')
    .addFn((x, y) => r.push(x + y), 1, 2).addDx(a => a.setIndexer('p', 'parentP')).addAw(child).addDx(a => ok([r, a.vars])).commit(); })),
  [['qf', 'q2', 'q1', 'dxx', 'AB', 3], {result: 'x', p: 'parentP', c: 'child'}]);
  eq(await ev(pg, () => new Promise(ok => { const r = [], p = x => () => r.push(x), no = p('no'), A = () => new Await(), Q = Await.requireResultAw;
  const ab = awp => A().addDx(a => { a.setIndexer('v', 2); a.abort(); }).addDx(no).commit(awp);
  const fin = awp => A().addAw(Await.finishAw).addDx(no).commit(awp);
  A().addAw(ab).addDx(no).always(a => { r.push('ab' + a.getIndexer('v'));
    A().addDx(a => { a.result = 4; a.insertDl(b => { r.push('ins'); b.done(); }); }).abortWhen(() => 3).addAw(fin).addDx(p('fin'))
      .addAw(Q, 4).addAw(Q, x => x === 4).addDx(p('req')).sleep(100).simulateAsync().addDx(p('sl'))
      .waitDx(() => false, 50).addDx(p('w')).addAw(Q, x => !x).addDx(no).always(() => {
        A().addDx(a => a.result = 4).abortWhen(4).addDx(no).always(() => {
          A().waitDx(() => false, -50).addDx(no).always(() => { const m = new AwaitTimers(); m.setInterval(no, 5); m.setTimeout(no, 5);
              m.clearTimer(m.setTimeout(no, 1)); m.clearAll(); setTimeout(() => ok(r), 60); }).commit(); }).commit(); }).commit(); }).commit(); })),
  ['ab2', 'ins', 'fin', 'req', 'sl', 'w']);
});

test('16 Await loads and their Ajax errors', async () => {
  const pg = await open();
  let hits = 0;
  await pg.route(/\/x\/lad\.js/, async r => { hits++; await new Promise(z => setTimeout(z, 150));
  r.fulfill({ contentType: 'text/javascript', body: 'window.Lx = {Go: function (e, o) { window.LxGot = o; }};' }); });
  eq(await ev(pg, () => new Promise(ok => { const r = [], css = '/files/belrinia/css/poplist.tinymce.css', F = Await.files, u = '/x/lad.js';
  new Await().loadScript(u).addDx(() => r.push('a' + !!window.Lx)).commit();
  new Await().loadScript(` ${u} `).addDx(() => r.push('b' + !!window.Lx)).loadAndDo(u, 'Lx.Go', {k: 1}).loadAndDo(u, 'Lx.No')
    .loadJson('blog', '/files/belrinia/App/file.getblog.php?name=1').loadText('map', '/sitemap.xml').loadCss(css).loadCss(css)
    .addDx(() => ok([r.sort(), window.LxGot, /<rss/.test(F.blog.content), /<loc>/.test(F.map), $(`link[href="${css}"]`).length])).commit(); })),
  [['atrue', 'btrue'], {k: 1}, true, true, 1]);
  eq(hits, 1);
  const e = (u, s = '(404) Not Found') => `Ajax Load Error: /${u}: ${s} (LOGGED=true)`;
  eq(await ev(pg, () => new Promise(ok => { const r = [];
  new Await().handleDl(Await.ajaxLoadError, a => { r.push(a._thrown.message); a.done(); }).loadScript('/none.js').loadJson('nj', '/none.json').loadText('nt', '/none.txt')
    .loadJson('sj', '/sitemap.xml').addDx(() => ok([r, Await.files.nj])).commit(); })),
  [[e('none.js'), e('none.json'), e('none.txt'), e('sitemap.xml', '(200) OK\nparsererror')], null]);
  await pg.route(/\/none\.js/, r => r.fulfill({ contentType: 'text/javascript', body: 'window.NoneJs = 1;' }));  // a failed load is tried again
  eq(await ev(pg, () => new Promise(ok => { new Await().loadScript('/none.js').addDx(() => ok(window.NoneJs)).commit(); setTimeout(() => ok('hung'), 3000); })), 1);
});

test('17 Storage, Uri, Rx and Encoder', async () => {
  const pg = await open('http://www.melnebex.example/?a=1&b=x%20y');
  const f = 'function () { return 1; }';
  eq(await ev(pg, f => { const r = [], g = Storage.getLocal, S = Storage, L = localStorage;
  S.setLocal('o', {a: 1, f: eval(`(${f})`), n: {b: [1]}}); S.setLocal('fn', eval(`(${f})`)); r.push(L.o, g('o'), g('fn'));
  for (const v of ['s', true, false, null, 12]) { S.setLocal('v', v); r.push(g('v')); }
  L.v = 'undefined'; L.b = '@@object@@{x:'; L.p = '{"x":3}'; r.push([g('v'), g('b'), g('nope')].every(x => x === undefined), g('p'));
  S.setSession('s', {q: 1}); r.push(S.getSession('s'), g('s') === undefined); S.defaultLocal('d', 'first'); S.defaultLocal('d', 'second'); S.setLocal('c', {a: [1]});
  r.push(g('d'), S.compareLocal('c', {a: [1]}), S.compareLocal('c', {a: [2]}), S.compareLocal('nope', null));
  S.removeLocal('c'); S.removeSession('s'); return r.concat(L.getItem('c'), sessionStorage.getItem('s')); }, f),
  [`@@object@@{"a":1,"f":"${f}","n":{"b":[1]}}`, {a: 1, f, n: {b: [1]}}, f, 's', true, false, null, '12', true, '{"x":3}', {q: 1}, true, 'first', true, false, false, null, null]);
  eq(await ev(pg, () => { const v = Uri.masterVersion, U = Uri, u = 'http://h/a/b.js?x=1'; return [
  U.join('http://a.b/', '/c/', 'd'), U.path(u), U.query(u), U.front(u), U.end(u), U.ext(u),
  U.removeExt('a.b.c'), U.pairs('?a=1&b=x%20y&c&=z&d=e=f'), U.queryData, U.getValue('/p?a=1&b=2', 'b'), U.serialize({a: 'x y', b: null, 'c&': 1}),
  U.addPair('/p?a=1', 'a', '3'), U.uniqueify('/p?a=1').startsWith('/p?a=1&_='), v === localStorage.MasterVersionId,
  [U.versionize('/x/y.css'), U.versionize('noext'), U.versionize('url(/i/a.png) no-repeat'), U.versionize('url("/i/q.png")')].join().split(v).join('V'), U.parseFromCss('x url( /a.png ) y'),
  ['HTTPS://x', 'ftp://x', '/x'].map(U.isHttp), Rx.prettyJson({a: 1}, ' '), Rx.addCommas('1234567'),
  Rx.fnStringify({f: function () {}, a: 2}), ['a.b@c.de', 'bad@x', 'a b@c.de'].map(e => Rx.emailFilter.test(e)), Encoder.encode64('héllo ✓')]; }),
  ['http://a.b/c/d', 'http://h/a/b.js', 'x=1', 'http://h/a', 'b.js', '.js', 'a.b', {a: '1', b: 'x y', c: '', d: 'e=f'}, {a: '1', b: 'x y'}, '2',
  'a=x%20y&b=&c%26=1', '/p?a=3', true, true, '/x/y.css?_=V,noext,url(/i/a.png?_=V) no-repeat,url(/i/q.png?_=V)', '/a.png', [true, false, false],
  '{\n "a": 1\n}', '1,234,567', '{"f":"function () {}","a":2}', [true, false, false], 'aMOpbGxvIOKckw==']);
});

test('17 MyCss and Metrics', async () => {
  const pg = await open();
  eq(await ev(pg, () => { const c = s => $(s).css('color'), n = $('head style').length, a = MyCss.addStyleOnce, M = Metrics;
  a('MyOne', '#logo{color: rgb(1, 2, 3)}'); a('MyOne', '#logo{color: red}'); a('#logo a{color: rgb(4, 5, 6)}'); a('#logo a{color: rgb(4, 5, 6)}');
  const r = [$('head style').length - n, $('style[name=MyOne]').length, c('#logo'), c('#logo a')];
  MyCss.removeStyles(); r.push(c('#logo a')); MyCss.restoreStyles(); r.push(c('#logo a'));
  MyCss.addStyleTag('/x.css'); r.push($(`link[href="/x.css?_=${Uri.masterVersion}"]`).length);
  $('body').append("<p style='width:3000px;height:3000px'></p><b id='tm'></b>"); const e = $('#tm'), m = M.textMetrics(e, 'Hello');
  return r.concat(M.documentWidth() >= 3000, M.windowWidth() < 1200, M.windowHeight(), m[0] > 20 && m[1] > 10); }),
  [2, 1, 'rgb(1, 2, 3)', 'rgb(4, 5, 6)', 'rgb(0, 0, 238)', 'rgb(4, 5, 6)', 1, true, true, 800, true]);
});

test('17 Inform, LocalExceptions, CloudMail error: Error-Log', async () => {
  const pg = await open();
  const out = []; pg.on('console', m => out.push(m.type() + ':' + m.text()));
  eq(await ev(pg, () => { const I = Inform, L = LocalExceptions; I.error('E {0} {1}', 'a', 2); I.error('x (LOGGED=true)'); I.warn('W {0}', 'x'); I.rawError('R');
  I.trace('T0'); I.tracing = true; I.trace('T {0}', 1); I.debug('D0'); I.nsbDebug = true; I.debug('D1');
  const e = L.error('MyErr', 'went wrong', 'Caller'), x = new Error('plain'); L.logException(x, 'testing'); L.logException(e, 'again'); return [e.message, x.message]; }),
  ['MyErr: went wrong (LOGGED=true)', 'testing : Error: plain (LOGGED=true)']);
  const m = 'Caller() Error: MyErr: went wrong (LOGGED=true)';
  eq(out.slice(0, 5).map(l => l.replace(/^warning:D\d+/, 'D')), ['error:E a 2', 'warning:W x', 'error:R', 'log:Trace: T 1', 'D: D1']);
  await pg.route(/sendmail\.php/, r => r.fulfill({status: 500, body: 'down'}));
  eq(await ev(pg, () => new Promise(ok => new Await().handleDl(LocalExceptions.sendMailError, a => ok(a._thrown.message))
  .addAw(CloudMail.sendMailAw, {to: 'a@b.cd', subject: 's'}).commit())), 'Send Mail Error');
  eq(await log(pg), ['E a 2', m, 'testing : Error: plain', 'testing : Error: plain (LOGGED=true)', 'Error sending mail error Internal Server Error']);
});

test('17 Alnerio', async () => {
  const pg = await open();
  eq(await ev(pg, () => new Promise(ok => { const r = [], t = Date.now(), p = x => () => r.push(x), d = Alnerio.defer, w = Alnerio.waitOn;
  d(p('d')); d(p('now'), -1); d(p('d50'), 50); r.push('sync');
  const a = Alnerio.newId, n = Alnerio.randomOf(3); r.push(a !== Alnerio.newId && /^\d+q\d+n\d+$/.test(a) && n >= 0 && n < 4);
  w(o => r.push('sel' + o.length), '#wl'); setTimeout(() => $('body').append("<b id='wl'>"), 9);
  window.f = 0; w(o => r.push('fn' + o), () => f); setTimeout(() => f = 1, 80); w(o => r.push('lim' + o.length, Date.now() - t >= 150), '#none', 150);
  $('body').append("<div id='sw'><a id='swa' href='#jumped'>x</a></div>"); $('#sw').click(p('parent'));
  $('#sw').dblclick(p('dbl')); Alnerio.swallowAllMouseEvents($('#swa')).click(p('own')); $('#swa')[0].click(); r.push(location.hash, Alnerio.lastEvent.type);
  $('#swa')[0].dispatchEvent(new MouseEvent('dblclick', {bubbles: true})); r.push(Alnerio.lastEvent.type);
  setTimeout(() => ok(r), 300); })), ['now', 'sync', true, '', 'click', 'dblclick', 'd', 'sel1', 'd50', 'fnnull', 'lim0', true]);
});

test('17 ConfigCommon: #config, none, broken', async () => {
  const { page: pg, context } = await s.open();
  eq(await ev(pg, () => ConfigCommon.Data), {partitionKey: 'belrinia-test'});
  const ctx = await context.browser().newContext({ignoreHTTPSErrors: true});
  // Chrome blocks loopback scripts in a page served by route, so route serves every request here.
  await ctx.route(/^https?:/, async r => { try { const u = new URL(r.request().url()), h = u.protocol === 'https:';
  const res = await r.fetch({ url: `${u.protocol}//127.0.0.1:${h ? s.srv.httpsPort : s.srv.port}${u.pathname}${u.search}` });
  let body = await res.body();
  if (u.pathname === '/') body = body.toString().replace(/<input[^>]*config[^>]*>/, u.search ? "<input id='config' value='{bad'>" : '');
  await r.fulfill({response: res, body}); } catch (e) {} });
  const {page: p2, errors} = await s.open('http://www.melnebex.example/', ctx);
  eq([await ev(p2, () => [$('#config').length, ConfigCommon.Data]), errors], [[0, {partitionKey: null}], []]);
  const {page: p3, errors: e3} = await s.open('http://www.melnebex.example/?bad', ctx);
  const m = ['not able to load page config data'];
  eq([await ev(p3, () => ConfigCommon.Data), e3, await log(p3)], [{partitionKey: null}, m, m]);
  await ctx.close();
});
