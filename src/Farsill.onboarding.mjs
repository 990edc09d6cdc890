// Farsill's connection checker. FirstRun.Check runs `node Farsill.onboarding.mjs status HELPER --qr`
// from a temporary copy and reads the JSON it prints: whether the helper's server answers
// (localReady), whether its website is online (websiteReady), the phone address (phoneUrl), that
// address as QR rows (qrRows, with --qr) and one sentence for the setup window (message).
import fs from 'node:fs';
import { createRequire } from 'node:module';
import path from 'node:path';

const [command, helper, option] = process.argv.slice(2);
if (command !== 'status' || !helper) { console.error('Usage: Farsill.onboarding.mjs status HELPER [--qr]'); process.exit(2); }
const read = file => { try { return JSON.parse(fs.readFileSync(path.join(helper, file), 'utf8')); } catch { return null; } };
const config = read('config.json') || {}, remote = read('.runtime/remote.json') || {}, state = read('.runtime/remote-state.json') || {};
const alive = pid => { try { process.kill(pid, 0); return true; } catch (error) { return error.code === 'EPERM'; } };

async function answers() {
  try {
    const response = await fetch(`http://127.0.0.1:${config.port}/api/status`, { signal: AbortSignal.timeout(3000),
      headers: { 'X-Pocket-Request': '1', 'X-Meldevio-Client': 'onboarding' } });
    return (response.headers.get('content-type') || '').startsWith('application/json');
  } catch { return false; }
}

// The address that HelperSettings.PhoneUrl builds: the site, with "/pc/ID/files" for a paired PC.
const site = /^https:\/\/[-a-z0-9]+\.[-a-z0-9]+\.chatgpt\.site$/.test(remote.siteOrigin) ? remote.siteOrigin : '';
const paired = remote.mode === 'connect', pairingValid = /^[a-f0-9]{32}$/.test(remote.deviceId);
const phoneUrl = !site || (paired && !pairingValid) ? '' : paired ? `${site}/pc/${remote.deviceId}/files` : site + '/';
// The rule that HelperController.IsFreshOnline applies: online for this site, from a live process,
// updated from 10 seconds ahead of now to 150 seconds behind it.
const age = (Date.now() - Date.parse(state.updated)) / 1000;
const websiteReady = phoneUrl !== '' && state.online === true && state.site === site && age >= -10 && age <= 150
  && Number.isInteger(state.pid) && alive(state.pid);
const localReady = await answers();
let qrRows = [];
if (option === '--qr' && phoneUrl) {
  const { encode } = createRequire(path.join(path.resolve(helper), 'package.json'))('uqr');
  qrRows = encode(phoneUrl, { border: 0 }).data.map(row => row.map(dark => dark ? '1' : '0').join(''));
}
const message = !localReady ? 'Farsill is not running on this PC yet. Continue setup to start it.'
  : !site ? 'This PC is ready. Connect your account to open your files on your phone.'
  : !websiteReady ? 'Your account is connected. Waiting for your private website to come online…'
  : "You're connected. Scan the code to open your files on your phone.";
console.log(JSON.stringify({ localReady, websiteReady, message, phoneUrl, qrRows }));
