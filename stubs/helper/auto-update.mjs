// Stand-in for the helper's updater. on and off record the automatic-update preference; check and
// run look for a newer version, and with no update server here they find none.
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const helper = path.dirname(fileURLToPath(import.meta.url)), runtime = path.join(helper, '.runtime');
const action = process.argv[2];
fs.mkdirSync(runtime, { recursive: true });
if (action === 'on' || action === 'off') {
  fs.writeFileSync(path.join(runtime, 'update-preferences.json'), JSON.stringify({ enabled: action === 'on' }));
} else if (action === 'check' || action === 'run') {
  const { version } = JSON.parse(fs.readFileSync(path.join(helper, 'package.json'), 'utf8'));
  fs.writeFileSync(path.join(runtime, 'update-status.json'),
    JSON.stringify({ state: 'current', message: `Meldevio ${version} is up to date.` }));
} else {
  console.error('Usage: auto-update.mjs run|check|on|off'); process.exit(2);
}
