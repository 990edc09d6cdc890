// Stand-in for the helper's package updater; PACKAGE is an extracted setup package, HELPER the
// helper folder it updates.
//   check   every file that PACKAGE/package-manifest.json lists ("helper/PATH") has its sha256 and bytes
//   apply   copies the package's helper files over HELPER, keeping config.json and .runtime/, and
//           puts the manifest in HELPER's parent folder, once no desktop app holds the lease
//   recover undoes an apply that was cut off, from the backup that it keeps in .runtime
import crypto from 'node:crypto';
import fs from 'node:fs';
import path from 'node:path';

const [action, pack, helper] = process.argv.slice(2);
const runtime = path.join(helper, '.runtime'), journal = path.join(runtime, 'update-journal.json');
const backup = path.join(runtime, 'update-backup'), installing = path.join(runtime, 'desktop-installing.json');
const read = file => JSON.parse(fs.readFileSync(file, 'utf8'));
const fail = message => { console.error(message); process.exit(1); };
const copy = (from, to) => { fs.mkdirSync(path.dirname(to), { recursive: true }); fs.copyFileSync(from, to); };
const alive = pid => { try { process.kill(pid, 0); return true; } catch (error) { return error.code === 'EPERM'; } };
const listed = () => Object.entries(read(path.join(pack, 'package-manifest.json')))
  .filter(([name]) => name.startsWith('helper/')).map(([name, file]) => ({ ...file, path: name.slice('helper/'.length) }));

function check() {
  for (const file of listed()) {
    const source = path.join(pack, 'helper', file.path);
    if (!fs.existsSync(source)) fail(`The update is missing ${file.path}.`);
    const data = fs.readFileSync(source);
    if (data.length !== file.bytes || crypto.createHash('sha256').update(data).digest('hex') !== file.sha256) fail(`The update file ${file.path} could not be verified.`);
  }
}

function recover() {
  if (!fs.existsSync(journal)) return;
  for (const file of read(journal).files) {
    const saved = path.join(backup, file);
    if (fs.existsSync(saved)) copy(saved, path.join(helper, file)); else fs.rmSync(path.join(helper, file), { force: true });
  }
  fs.rmSync(backup, { recursive: true, force: true });
  fs.rmSync(journal);
  fs.rmSync(installing, { force: true });
}

async function apply() {
  check();
  for (let attempt = 0; ; attempt++) {
    let pid = 0;
    try { pid = read(path.join(runtime, 'desktop-ui.json')).pid; } catch {}
    if (!pid || !alive(pid)) break;
    if (attempt >= 100) fail('Quit the desktop app from its tray icon, then update again.');
    await new Promise(done => setTimeout(done, 500));
  }
  fs.mkdirSync(runtime, { recursive: true });
  fs.writeFileSync(installing, JSON.stringify({ pid: process.pid }));
  const files = listed().map(file => file.path).filter(file => file !== 'config.json');
  for (const file of files) if (fs.existsSync(path.join(helper, file))) copy(path.join(helper, file), path.join(backup, file));
  fs.writeFileSync(journal, JSON.stringify({ files }));
  for (const file of files) copy(path.join(pack, 'helper', file), path.join(helper, file));
  copy(path.join(pack, 'package-manifest.json'), path.join(path.dirname(path.resolve(helper)), 'package-manifest.json'));
  fs.rmSync(backup, { recursive: true, force: true });
  fs.rmSync(journal);
  fs.rmSync(installing);
}

if (action === 'check') check();
else if (action === 'recover') recover();
else if (action === 'apply') await apply();
else fail('Usage: package-update.mjs recover|check|apply PACKAGE HELPER');
