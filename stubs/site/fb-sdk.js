// Stand-in for the Facebook JavaScript SDK (connect.facebook.net/en_US/all.js): one configured user.
(function () {
  var user = __FB_USER__, auth = null, granted = {}, subs = {};
  // Like the SDK's cookie (init's cookie: true), the sign-in is kept in a cookie of the page's site until it expires.
  var kept = (document.cookie.match(/(?:^|; )fbsr_standin=([^;]*)/) || [])[1];
  if (kept) {
    kept = JSON.parse(decodeURIComponent(kept));
    if (kept.expiresAt > Date.now()) { auth = kept.auth; auth.expiresIn = Math.floor((kept.expiresAt - Date.now()) / 1000); granted = kept.granted; }
  }
  function answer() { return { status: auth ? 'connected' : 'unknown', authResponse: auth }; }
  function fire(name, r) { (subs[name] || []).slice().forEach(function (fn) { fn(r); }); }
  window.FB = {
    init: function (opts) {},
    getLoginStatus: function (cb, force) { var r = answer(); setTimeout(function () { cb(r); }, 0); },
    login: function (cb, opts) {
      auth = { userID: user.id, accessToken: 'token-' + user.id + '-' + Date.now(), expiresIn: 3600, signedRequest: 'signed.' + user.id };
      granted = {};
      String((opts && opts.scope) || '').split(/[\s,]+/).forEach(function (s) { if (s) granted[s] = true; });
      var at = Date.now() + auth.expiresIn * 1000;
      document.cookie = 'fbsr_standin=' + encodeURIComponent(JSON.stringify({ auth: auth, granted: granted, expiresAt: at }))
        + '; path=/; expires=' + new Date(at).toUTCString();
      var r = answer();
      setTimeout(function () {
        if (cb) cb(r);
        fire('auth.login', r); fire('auth.authResponseChange', r); fire('auth.statusChange', r);
      }, 0);
    },
    getAuthResponse: function () { return auth; },
    getUserID: function () { return auth ? auth.userID : ''; },
    api: function (path, cb) {
      var r;
      if (!auth) r = { error: { message: 'not signed in', type: 'OAuthException', code: 2500 } };
      else if (path === '/me/permissions') { r = { installed: true }; for (var k in granted) r[k] = true; r = { data: [r] }; }
      else if (path === '/me' || path === '/' + user.id) r = user;
      else r = { error: { message: 'Unsupported get request.', type: 'GraphMethodException', code: 100 } };
      setTimeout(function () { cb(r); }, 0);
    },
    Event: { subscribe: function (name, fn) { (subs[name] = subs[name] || []).push(fn); } },
    XFBML: { parse: function (el) {} }
  };
  setTimeout(function () { if (typeof window.fbAsyncInit === 'function') window.fbAsyncInit(); }, 0);
})();
