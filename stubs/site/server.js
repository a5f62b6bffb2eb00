// Stand-in for the Belrinia site's server (its PHP scripts) and the outside hosts the page calls.
'use strict';
const http = require('http'), https = require('https'), net = require('net'), fs = require('fs'), path = require('path');
const crypto = require('crypto'), { execFileSync } = require('child_process');

const HERE = __dirname, ROOT = path.resolve(HERE, '../..'), MODS = path.join(ROOT, 'node_modules');
const APP = '/files/belrinia/App/';
const PNG = Buffer.from('iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAQAAAC1HAwCAAAAC0lEQVR42mNkYAAAAAYAAjCB0C8AAAAASUVORK5CYII=', 'base64');
const GIF = Buffer.from('R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7', 'base64');
const TYPES = { '.js': 'application/javascript', '.css': 'text/css', '.html': 'text/html', '.xml': 'application/xml',
  '.json': 'application/json', '.png': 'image/png', '.gif': 'image/gif', '.svg': 'image/svg+xml',
  '.woff': 'font/woff', '.ttf': 'font/ttf', '.eot': 'application/vnd.ms-fontobject' };
const CSS = 'body { font-family: sans-serif; }\n';

function fbUser() {
  const e = process.env, name = e.FB_USER_NAME || 'Test User', sp = name.indexOf(' ');
  return { id: e.FB_USER_ID || '100001', name, email: e.FB_USER_EMAIL || 'test.user@mail.example',
    first_name: sp < 0 ? name : name.slice(0, sp), last_name: sp < 0 ? '' : name.slice(sp + 1) };
}

function jqueryFile() {
  const dir = path.join(MODS, 'jquery');
  for (const f of ['tmp/jquery.js', 'dist/jquery.js', 'jquery.js']) {
    const p = path.join(dir, f);
    if (fs.existsSync(p)) return p;
  }
  return path.join(dir, 'dist/jquery.js');
}

function send(res, status, type, body, extra) {
  res.writeHead(status, Object.assign({ 'Content-Type': type, 'Cache-Control': 'no-store' }, extra));
  res.end(body);
}
const json = (res, v, extra) => send(res, 200, 'application/json', JSON.stringify(v), extra);
const notFound = (res) => send(res, 404, 'text/plain', 'not found');
const jsonp = (res, cb, v) => cb && /^[\w$.]+$/.test(cb)
  ? send(res, 200, 'application/javascript', `${cb}(${JSON.stringify(v)});`) : json(res, v);

function file(res, p, type, extra) {
  fs.readFile(p, (err, data) => err ? notFound(res)
    : send(res, 200, type || TYPES[path.extname(p)] || 'application/octet-stream', data, extra));
}

function under(dir, rel) {
  const p = path.join(dir, path.normalize('/' + decodeURIComponent(rel)));
  return p.startsWith(dir + path.sep) ? p : null;
}

function readBody(req) {
  return new Promise((ok) => {
    const parts = [];
    req.on('data', (c) => parts.push(c)).on('end', () => ok(Buffer.concat(parts).toString('utf8')));
  });
}

function start(opts = {}) {
  const dataDir = opts.dataDir || fs.mkdtempSync('/tmp/belrinia-site-');
  const admin = opts.adminPassword || null, user = fbUser();
  fs.mkdirSync(path.join(dataDir, 'published'), { recursive: true });
  const load = (n, d) => { try { return JSON.parse(fs.readFileSync(path.join(dataDir, n), 'utf8')); } catch (e) { return d; } };
  const save = (n, v) => fs.writeFileSync(path.join(dataDir, n), JSON.stringify(v, null, 1));
  const sql = { 'sql.transact': load('sql.transact.json', {}), 'sql.clipboard': load('sql.clipboard.json', {}) };
  const files = load('files.json', {}), outbox = load('outbox.json', []), keys = new Set();
  let stamp = Math.max(0, ...Object.values(sql).flatMap((s) => Object.values(s).map((r) => r.lastCache)));

  function transact(res, name, d) {
    const store = sql[name], id = `${d.partitionKey}|${d.rowKey}`, rec = store[id];
    switch (d.transact) {
      case 'insert':
        store[id] = { partitionKey: d.partitionKey, rowKey: d.rowKey, lastCache: ++stamp,
          content: Buffer.from(String(d.content64 || ''), 'base64').toString('utf8') };
        break;
      case 'delete': delete store[id]; break;
      case 'select': return json(res, rec ? { lastCache: rec.lastCache, content: rec.content } : null);
      case 'changed': return json(res, { lastCache: rec ? rec.lastCache : 0 });
      default: return json(res, { result: false });
    }
    save(name + '.json', store);
    json(res, { result: true });
  }

  // One key a browser session, kept in a cookie; the page starts it, as a PHP page with session_start() does.
  function session(req) {
    const had = /(?:^|;\s*)session=(\w+)/.exec(req.headers.cookie || '');
    const key = had && keys.has(had[1]) ? had[1] : crypto.randomBytes(16).toString('hex');
    keys.add(key);
    return key;
  }
  const cookie = (key) => ({ 'Set-Cookie': `session=${key}; Path=/` });

  async function app(req, res, name, q) {
    if (req.method === 'POST') new URLSearchParams(await readBody(req)).forEach((v, k) => q.set(k, v));
    if (name === 'file.session.php') {
      const key = session(req);
      return json(res, { key, admin: admin !== null && q.get('adminPassword') === admin,
        REMOTE_ADDR: req.socket.remoteAddress, result: true }, cookie(key));
    }
    if (name === 'file.put.php' || name === 'file.get.php') {
      const ok = keys.has(q.get('password')), at = `${q.get('path')}/${q.get('file')}`;
      if (!ok) return jsonp(res, q.get('callback'), { result: false });
      if (name === 'file.get.php') return jsonp(res, q.get('callback'), { content: at in files ? files[at] : null });
      files[at] = q.get('content');
      save('files.json', files);
      return jsonp(res, q.get('callback'), { result: true });
    }
    if (name === 'file.getblog.php') {
      const n = q.get('name') || '';
      if (!/^\d+$/.test(n)) return json(res, null);
      return fs.readFile(path.join(HERE, 'blogs', `blog${n}.xml`), 'utf8',
        (err, content) => json(res, err ? null : { content }));
    }
    const posts = ['sql.transact.php', 'sql.clipboard.php', 'file.updatepage.php', 'sendmail.php'];
    if (!posts.includes(name)) return notFound(res);
    let d;
    try { d = JSON.parse(q.get('Data')); } catch (e) { d = null; }
    if (!d || typeof d !== 'object') return send(res, 400, 'application/json', '{"result":false}');
    if (name === 'sendmail.php') {
      outbox.push(d);
      save('outbox.json', outbox);
    } else if (name === 'file.updatepage.php') {
      const page = path.basename(String(d.filename || '')) || 'index.html';
      fs.writeFileSync(path.join(dataDir, 'published', page), Buffer.from(String(d.content64 || ''), 'base64'));
    } else return transact(res, name.slice(0, -4), d);
    json(res, { result: true });
  }

  function site(req, res) {
    const u = new URL(req.url, 'http://site'), p = u.pathname, q = u.searchParams;
    let m;
    if (p === '/' || p === '/index.html') return file(res, path.join(HERE, 'index.html'), null, cookie(session(req)));
    if (p === '/sitemap.xml') return file(res, path.join(HERE, 'sitemap.xml'));
    if (p === '/favicon.ico') return send(res, 200, 'image/png', PNG);
    if (p === '/belrinia.js') return file(res, path.join(ROOT, 'build/belrinia.js'));
    if (p === '/lib/jquery.js') return file(res, jqueryFile());
    if (p === '/lib/jquery-ui.min.js' || p === '/ajax/libs/jqueryui/1/jquery-ui.min.js') {
      return file(res, path.join(MODS, 'jquery-ui-dist/jquery-ui.min.js'));
    }
    if ((m = /^\/lib\/tinymce\/(.+)$/.exec(p))) {
      const f = under(path.join(MODS, 'tinymce'), m[1]);
      return f ? file(res, f) : notFound(res);
    }
    if ((m = /^\/files\/belrinia\/img[^/]*\/.+\.(png|gif)$/i.exec(p))) {
      return m[1].toLowerCase() === 'gif' ? send(res, 200, 'image/gif', GIF) : send(res, 200, 'image/png', PNG);
    }
    if (p === '/files/belrinia/css/placemat.tinymce.css' || p === '/files/belrinia/css/poplist.tinymce.css') {
      return send(res, 200, 'text/css', CSS);
    }
    if (p.startsWith(APP)) return app(req, res, p.slice(APP.length), q);
    if (p === '/__outbox') return json(res, outbox);
    if (p === '/json/') {
      return json(res, { ip: req.socket.remoteAddress, areacode: '', city: '', country_code: '', country_name: '',
        latitude: 0, longitude: 0, metro_code: '', region_code: '', region_name: '', zipcode: '' },
      { 'Access-Control-Allow-Origin': '*' });
    }
    if (p === '/en_US/all.js') {
      return fs.readFile(path.join(HERE, 'fb-sdk.js'), 'utf8', (err, s) => err ? notFound(res)
        : send(res, 200, 'application/javascript', s.replace('__FB_USER__', JSON.stringify(user))));
    }
    notFound(res);
  }

  function graph(req, res) {
    const u = new URL(req.url, 'https://graph'), m = /^\/([^/]+)(\/picture)?\/?$/.exec(u.pathname);
    if (u.pathname === '/en_US/all.js') return site(req, res);
    if (!m) return notFound(res);
    if (m[2]) return send(res, 200, 'image/png', PNG);
    jsonp(res, u.searchParams.get('callback'), decodeURIComponent(m[1]) === user.id ? user
      : { error: { message: 'Unsupported get request.', type: 'GraphMethodException', code: 100 } });
  }

  const certDir = fs.mkdtempSync('/tmp/belrinia-cert-'), key = path.join(certDir, 'key.pem'), cert = path.join(certDir, 'cert.pem');
  execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '2', '-subj', '/CN=graph.facebook.com',
    '-addext', 'subjectAltName=DNS:graph.facebook.com,DNS:connect.facebook.net', '-keyout', key, '-out', cert], { stdio: 'ignore' });
  const safe = (fn) => (req, res) => Promise.resolve().then(() => fn(req, res))
    .catch(() => res.headersSent ? res.end() : send(res, 400, 'text/plain', 'bad request'));
  const h = http.createServer(safe(site));
  const s = https.createServer({ key: fs.readFileSync(key), cert: fs.readFileSync(cert) }, safe(graph));
  fs.rmSync(certDir, { recursive: true, force: true });
  // A host rule maps a host to one port for both schemes, so the https port takes plain http too: TLS begins with byte 22.
  const conns = new Set();
  const both = net.createServer((c) => {
    conns.add(c.on('close', () => conns.delete(c)).on('error', () => c.destroy()));
    c.once('data', (b) => {
      c.pause();
      c.unshift(b);
      if (b[0] === 22) s.emit('connection', c);
      else { h.emit('connection', c); c.resume(); }
    });
  });
  const listen = (srv, port) => new Promise((ok, fail) => {
    srv.once('error', fail).listen(port, '127.0.0.1', () => ok(srv.address().port));
  });
  const port = opts.port === undefined ? 8080 : Number(opts.port);
  const httpsPort = opts.httpsPort === undefined || opts.httpsPort === '' ? (port ? port + 1 : 0) : Number(opts.httpsPort);
  const close = () => {
    h.closeAllConnections();
    conns.forEach((c) => c.destroy());
    return Promise.all([h, both].map((srv) => new Promise((ok) => srv.close(() => ok()))));
  };
  return Promise.all([listen(h, port), listen(both, httpsPort)]).then(([p1, p2]) => ({ port: p1, httpsPort: p2, dataDir, close }),
    (err) => close().then(() => { throw err; }));
}

module.exports = { start };

if (require.main === module) {
  const e = process.env;
  start({ port: e.PORT || 8080, httpsPort: e.HTTPS_PORT, adminPassword: e.ADMIN_PASSWORD, dataDir: e.DATA_DIR })
    .then((s) => console.log(`http://127.0.0.1:${s.port}/ (graph.facebook.com and connect.facebook.net on https port ${s.httpsPort}; data in ${s.dataDir})`),
      (err) => { console.error(err.message); process.exit(1); });
}
