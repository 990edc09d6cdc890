// Stand-in for the account sign-in and pairing service (not rebuilt). begin opens a pairing with a
// code to approve on https://pairing.example, or answers configured when this PC is paired already;
// poll approves the pending pairing and writes .runtime/remote.json, naming the PC's website
// (siteOrigin) and its pairing id (deviceId). Every answer is one line of JSON.
import crypto from 'node:crypto';
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const runtime = path.join(path.dirname(fileURLToPath(import.meta.url)), '.runtime');
const remote = path.join(runtime, 'remote.json'), pending = path.join(runtime, 'pairing.json');
const reply = (answer, code = 0) => { console.log(JSON.stringify(answer)); process.exit(code); };
try {
  const action = process.argv[2];
  fs.mkdirSync(runtime, { recursive: true });
  if (action === 'begin') {
    if (fs.existsSync(remote)) reply({ status: 'configured' });
    const code = crypto.randomBytes(4).toString('hex').toUpperCase().replace(/^(.{4})/, '$1 ');
    fs.writeFileSync(pending, JSON.stringify({ code }));
    reply({ status: 'pending', code, verificationUrl: 'https://pairing.example/approve?code=' + encodeURIComponent(code) });
  }
  if (action !== 'poll') reply({ status: 'error', message: 'Use begin or poll.' }, 2);
  if (!fs.existsSync(pending)) {
    if (fs.existsSync(remote)) reply({ status: 'configured' });
    reply({ status: 'error', message: 'No pairing is waiting. Select Connect account to start again.' }, 1);
  }
  const account = crypto.randomBytes(4).toString('hex'), deviceId = crypto.randomBytes(16).toString('hex');
  fs.writeFileSync(remote, JSON.stringify({ siteOrigin: `https://${account}.meldevio.chatgpt.site`, mode: 'connect', deviceId }));
  fs.rmSync(pending);
  reply({ status: 'approved' });
} catch (error) {
  reply({ status: 'error', message: error.message }, 1);
}
