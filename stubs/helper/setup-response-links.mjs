// Stand-in for the helper's reply-link setup: records whether replies carry preview links in
// .runtime/response-links.json, which ResponseLinks reads back.
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const runtime = path.join(path.dirname(fileURLToPath(import.meta.url)), '.runtime');
const option = process.argv[2];
if (option !== '--enable' && option !== '--disable') { console.error('Usage: setup-response-links.mjs --enable|--disable'); process.exit(2); }
fs.mkdirSync(runtime, { recursive: true });
fs.writeFileSync(path.join(runtime, 'response-links.json'), JSON.stringify({ enabled: option === '--enable' }));
