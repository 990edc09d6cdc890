// Stand-in for the helper's skills launcher: prints the local skills address, carrying a one-time
// browser session from the running server.
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const { port } = JSON.parse(fs.readFileSync(path.join(path.dirname(fileURLToPath(import.meta.url)), 'config.json'), 'utf8'));
const { token } = JSON.parse(fs.readFileSync(path.join(os.homedir(), '.meldevio-local-auth', port + '.json'), 'utf8'));
const response = await fetch(`http://127.0.0.1:${port}/api/browser-session`, { method: 'POST',
  headers: { 'X-Pocket-Request': '1', 'X-Meldevio-Client': 'skills-open', 'X-Meldevio-Owner': token } });
if (!response.ok) { console.error('The helper refused a browser session.'); process.exit(1); }
console.log((await response.json()).url.replace('/#', '/skills.html#'));
