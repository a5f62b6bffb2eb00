// Job 1: the build compiles all of src/ into the site script; a C# error stops it, naming the file and line.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('fs'), os = require('os'), path = require('path');
const { spawnSync } = require('child_process');

const root = path.join(__dirname, '..');
const compile = (src, out) => spawnSync('dotnet', [path.join(root, 'stubs/ScriptSharp/bin/Release/net10.0/ScriptSharp.dll'), src, out], { encoding: 'utf8' });
const tmp = fs.mkdtempSync(path.join(os.tmpdir(), 'belrinia-build-'));

test('src/ compiles into one script that parses', () => {
  const out = path.join(tmp, 'ok/belrinia.js');
  assert.strictEqual(compile(path.join(root, 'src'), out).status, 0);
  assert.strictEqual(spawnSync(process.execPath, ['--check', out]).status, 0);
});

test('a C# error in a src file stops the build with that file and line', () => {
  const src = path.join(tmp, 'src'), out = path.join(tmp, 'bad/belrinia.js');
  fs.cpSync(path.join(root, 'src'), src, { recursive: true });
  const file = path.join(src, 'Project/Config.cs'), lines = fs.readFileSync(file, 'utf8').split('\n');
  const at = lines.findIndex((l) => l.includes('FbAppId = "YOUR_FACEBOOK_APP_ID";'));
  lines[at] += ' NoSuchMethod();';
  fs.writeFileSync(file, lines.join('\n'));
  const r = compile(src, out);
  assert.strictEqual(r.status, 1);
  assert.ok(r.stderr.includes(`${file}(${at + 1},`) && r.stderr.includes('error CS0103'), r.stderr);
  assert.ok(!fs.existsSync(out));
});
