// Jobs 2-4: site chrome (BelriniaSite, BelriniaToolbar), footer (BelriniaFooter), blog boxes (BelriniaMain, BlogBox, RssReader).
const test = require('node:test');
const assert = require('node:assert');
const fs = require('fs'), path = require('path');
const { site } = require('./helpers.js');

let s;
test.before(async () => { s = await site(); });
test.after(() => s.close());

const links = (page) => page.evaluate(() => jQuery('a').map((i, a) => a.getAttribute('href')).get());

test('site chrome: fixed toolbar with its five buttons, logo link, body margin, AddButton and RemoveButton', async () => {
  const { page, errors } = await s.open();
  await page.waitForFunction(() => jQuery('#BelriniaToolbar .BelriniaToolBtnBox').length === 5 && jQuery('#BelriniaToolbar').is(':visible'));
  const bar = await page.evaluate(() => ({
    position: jQuery('#BelriniaToolWrapper').css('position'), top: jQuery('#BelriniaToolWrapper').offset().top,
    buttons: jQuery('#BelriniaToolbar a').map((i, a) => [[a.title, a.getAttribute('href'), a.parentNode.parentNode.className]]).get(),
    logo: jQuery('#logo a').attr('href'), url: Config.melneBexUrl, margin: jQuery('body').css('margin-top') }));
  assert.deepStrictEqual(bar, { position: 'fixed', top: 0, logo: 'http://www.melnebex.example', url: 'http://www.melnebex.example', margin: '31px',
    buttons: [['connect to other players', 'http://games.melnebex.example/connect.html', 'BelriniaToolBtnBox'],
      ['placemat process', 'http://placemat.melnebex.example/', 'BelriniaToolBtnBox'],
      ['glad hearts game', 'http://gladhearts.melnebex.example/', 'BelriniaToolBtnBox'],
      ['rampage list', 'javascript:;', 'BelriniaToolBtnBox'],
      ['melnebex home', 'http://www.melnebex.example', 'BelriniaToolBtnBox BelriniaHomeTool']] });
  await page.click('#BelriniaToolbar a[title="rampage list"]');
  await page.waitForFunction(() => jQuery('#PopListFixer textarea#PopList').length);
  await page.evaluate(() => BelriniaToolbar.addButton('mine', jQuery('<span id="Mine1">1</span>'), 'MyBox'));
  await page.waitForFunction(() => jQuery('#BelriniaToolbar .MyBox > #Mine1.BelriniaToolFace').length);
  await page.evaluate(() => BelriniaToolbar.addButton('mine', jQuery('<span id="Mine2">2</span>'), 'MyBox'));
  await page.waitForFunction(() => jQuery('#BelriniaToolbar .MyBox > #Mine2').length);
  assert.strictEqual(await page.evaluate(() => jQuery('.MyBox').length + jQuery('#Mine1').length), 1);
  await page.evaluate(() => BelriniaToolbar.removeButton('mine'));
  assert.strictEqual(await page.evaluate(() => jQuery('.MyBox').length), 0);
  assert.deepStrictEqual(errors, []);
  await page.context().close();
});

test('on a love host every melnebex link is rewritten to its love- host, others stay', async () => {
  const { page } = await s.open('http://love.melnebex.example/');
  await page.waitForFunction(() => jQuery('#logo a').attr('href') === 'http://love.melnebex.example/' && jQuery('div.BlogBox').length === 3);
  await page.waitForFunction(() => !jQuery('a[href*="//www.melnebex"], a[href*="//games.melnebex"], a[href*="//blogs.melnebex"]').length);
  const hrefs = await links(page);
  assert.ok(hrefs.includes('http://love-games.melnebex.example/connect.html') && hrefs.includes('http://love-placemat.melnebex.example/')
    && hrefs.includes('http://love-gladhearts.melnebex.example/') && hrefs.includes('http://love-blogs.melnebex.example/blog1/')
    && hrefs.includes('http://love.melnebex.example') && hrefs.includes('http://love.melnebex.example/games.html'), hrefs.join(' '));
  assert.ok(hrefs.includes('http://www.retro-site.example/') && hrefs.includes('javascript:;'));
  assert.strictEqual(await page.evaluate(() => Config.melneBexUrl), 'http://love.melnebex.example/');
  await page.context().close();
});

test('footer: the paragraph is replaced by one link per sitemap loc, named by its file', async () => {
  const { page } = await s.open();
  await page.waitForFunction(() => jQuery('#AllFooter a').length);
  assert.deepStrictEqual(await page.evaluate(() => [jQuery('div.wsite-footer .paragraph').length, jQuery('#AllFooter').text(),
    jQuery('#AllFooter a').map((i, a) => a.getAttribute('href')).get()]), [0, 'home • about • games • contact',
    ['http://www.retro-site.example/index.html', 'http://www.retro-site.example/about.html',
      'http://www.melnebex.example/games.html', 'http://www.retro-site.example/contact.html']]);
  await page.context().close();
});

test('blog boxes: each box present shows its blog, the absent box is skipped', async () => {
  const context = await s.context();
  const asked = [];
  context.on('request', (r) => r.url().includes('file.getblog.php') && asked.push(r.url().split('name=')[1]));
  const { page } = await s.open(undefined, context);
  await page.waitForFunction(() => jQuery('div.BlogBox').length === 3);
  const box = await page.evaluate(() => jQuery('div.BlogBox1').children().map((i, el) => [[el.tagName, el.className,
    el.getAttribute('href'), jQuery(el).text(), jQuery('img', el).attr('src'), jQuery('img', el).length]]).get());
  assert.deepStrictEqual(box, [
    ['H2', '', null, 'Blog 1 of the Belrinia sites', undefined, 0],
    ['A', '', 'http://blogs.melnebex.example/blog1/', 'Blog 1 newest post', undefined, 0],
    ['A', '', 'http://blogs.melnebex.example/blog1/', '', '/files/belrinia/img/blog1-item.png', 1],
    ['P', 'BlogParagraph', null, 'Newest text of blog 1.', undefined, 0],
    ['A', 'BlogMoreLink', 'http://blogs.melnebex.example/blog1/', 'read more...', undefined, 0]]);
  assert.deepStrictEqual(asked.sort(), ['1', '2', '4']);
  assert.strictEqual(await page.evaluate(() => jQuery('div.BlogBox3, div.BlogBox4:not(.BlogBox)').length), 0);
  // a feed's text is shown as text, its post's markup as its text: no script or handler of the feed runs in the page
  const content = fs.readFileSync(path.join(__dirname, '../stubs/site/blogs/blog4.xml'), 'utf8')
    .replace('Blog 4 of the Belrinia sites', 'Notes on &lt;canvas&gt; games').replace('Blog 4 newest post', 'Drawing with &lt;svg&gt;')
    .replace('<img src="/files/belrinia/img/blog4-item.png">', '<img src="/files/belrinia/img/blog4-item.png" onload="window.feedRuns = 1">')
    .replace('Newest text of blog 4.', 'Play it here:<script>window.feedRuns = 2;</script>');
  await context.route(/getblog\.php\?name=4/, (r) => r.fulfill({ contentType: 'application/json', body: JSON.stringify({ content }) }));
  await page.reload();
  await page.waitForFunction(() => window.jQuery && jQuery('div.BlogBox4.BlogBox').length);
  await page.waitForTimeout(300);
  assert.deepStrictEqual(await page.evaluate(() => [jQuery('div.BlogBox4').children().map((i, el) => jQuery(el).text()).get(),
    jQuery('div.BlogBox4 img').attr('src'), window.feedRuns]), [['Notes on <canvas> games', 'Drawing with <svg>', '', 'Play it here:', 'read more...'],
    '/files/belrinia/img/blog4-item.png', undefined]);
  await context.close();
});

test('a blog the server does not have leaves its box and logs the error; the blogs host fills no box', async () => {
  const context = await s.context();
  await context.route(/getblog\.php\?name=2/, (r) => r.fulfill({ contentType: 'application/json', body: 'null' }));
  const { page, errors } = await s.open(undefined, context);
  await page.waitForFunction(() => jQuery('div.BlogBox').length === 2 && (localStorage['Error-Log'] || '').includes('Failed reading blog'));
  assert.deepStrictEqual(await page.evaluate(() => [jQuery('div.BlogBox2').text(), jQuery('div.BlogBox2').hasClass('BlogBox')]), ['Blog box two.', false]);
  assert.ok(errors.some((e) => e === 'Failed reading blog at files/belrinia/App/file.getblog.php?name=2'), errors.join('\n'));
  const blogs = await s.open('http://blogs.retro-site.example/', context);
  await blogs.page.waitForFunction(() => jQuery('#AllFooter a').length);
  await blogs.page.waitForTimeout(500);
  assert.strictEqual(await blogs.page.evaluate(() => jQuery('div.BlogBox').length + jQuery('div.BlogBox1').text()), '0Blog box one.');
  await context.close();
});

test('GetBlogHashesAw totals the blogs\' hashes, which change when one blog does', async () => {
  const { page, context } = await s.open();
  await page.waitForFunction(() => jQuery('div.BlogBox').length === 3);
  const hashes = () => page.evaluate(() => new Promise((done) => new Await()
    .addAw(RssReader.getBlogHashesAw, ['1', '2', '4']).addDx(() => done([RssReader.hashTotal, RssReader.readCount])).commit()));
  const [first, count] = await hashes();
  assert.ok(first > 0 && count === 3);
  assert.deepStrictEqual(await hashes(), [first, 3]);
  const content = fs.readFileSync(path.join(__dirname, '../stubs/site/blogs/blog2.xml'), 'utf8').replace('Newest text', 'Changed text');
  await context.route(/getblog\.php\?name=2/, (r) => r.fulfill({ contentType: 'application/json', body: JSON.stringify({ content }) }));
  const [changed] = await hashes();
  assert.notStrictEqual(changed, first);
  await context.close();
});
