// Stand-in for the helper's website connector (the remote website and its tunnel are not rebuilt):
// while it runs and .runtime/remote.json names a siteOrigin, it keeps .runtime/remote-state.json
// fresh, which is what HelperController.ConnectorState and the connection checker read.
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const runtime = path.join(path.dirname(fileURLToPath(import.meta.url)), '.runtime');

function beat(running) {
  let site = '';
  try { site = JSON.parse(fs.readFileSync(path.join(runtime, 'remote.json'), 'utf8')).siteOrigin || ''; } catch {}
  fs.writeFileSync(path.join(runtime, 'remote-state.json'),
    JSON.stringify({ pid: process.pid, online: running && site !== '', site, updated: new Date().toISOString() }));
}

fs.mkdirSync(runtime, { recursive: true });
beat(true);
setInterval(() => beat(true), 10000);
process.on('SIGTERM', () => { beat(false); process.exit(0); });
