// Test helpers: the site stand-in on free ports, its page opened in headless Chromium.
const { execSync } = require('child_process');
const { chromium } = require('playwright-core');
const { start } = require('../stubs/site/server.js');

const executablePath = execSync('command -v chromium').toString().trim();

async function site(opts = {}) {
  const srv = await start({ port: 0, httpsPort: 0, adminPassword: 'open-sesame', ...opts });
  const browser = await chromium.launch({ executablePath, args: ['--no-sandbox', '--disable-gpu',
    '--disable-background-networking', '--disable-component-update', '--disable-sync', '--no-first-run',
    '--ignore-certificate-errors',
    `--host-resolver-rules=MAP graph.facebook.com 127.0.0.1:${srv.httpsPort}, MAP connect.facebook.net 127.0.0.1:${srv.httpsPort}, MAP * 127.0.0.1:${srv.port}, EXCLUDE localhost`] });
  const context = () => browser.newContext({ ignoreHTTPSErrors: true, viewport: { width: 1200, height: 800 } });
  return {
    srv, context,
    // Opens the page in a fresh browser profile (or the context given); errors collects console errors.
    async open(url = 'http://www.melnebex.example/', ctx) {
      ctx = ctx || await context();
      const page = await ctx.newPage(), errors = [];
      page.on('console', (m) => m.type() === 'error' && errors.push(m.text()));
      page.on('pageerror', (e) => errors.push(String(e)));
      await page.goto(url);
      await page.waitForFunction(() => window.BrowserUser && BrowserUser.session && BrowserUser.session.key);
      return { page, context: ctx, errors };
    },
    async close() { await browser.close(); await srv.close(); },
  };
}

module.exports = { site };
