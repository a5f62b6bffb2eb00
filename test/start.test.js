// Start: the page loads the built script, which starts every part itself.
const test = require('node:test');
const assert = require('node:assert');
const { site } = require('./helpers.js');

test('the page starts every part with no uncaught error', async () => {
  const s = await site();
  try {
    const { page, errors } = await s.open();
    await page.waitForFunction(() => jQuery('#TempList_ifr').length);  // the pre-cached editor opens ...
    await page.waitForFunction(() => jQuery('#AllFooter a').length && jQuery('div.BlogBox').length === 3
      && jQuery('#BelriniaToolbar .BelriniaToolBtnBox').length === 5 && window.FB && BrowserUser.masterKey
      && !jQuery('#TempList').length && jQuery('#PopListFixer').length);  // ... and closes itself
    assert.ok(await page.evaluate(() => ZendeNex.BelriniaFooter === undefined && DrateVan.BelriniaFooter && Project.Config.appPath));
    assert.deepStrictEqual(errors, []);
  } finally { await s.close(); }
});
