// Stand-in for the helper's agent integration setup: records the agent integration chosen in
// .runtime/agents.json.
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const runtime = path.join(path.dirname(fileURLToPath(import.meta.url)), '.runtime');
const choice = process.argv[2];
if (!['Codex', 'Claude Code', 'Both'].includes(choice)) { console.error('Choose Codex, Claude Code or Both.'); process.exit(2); }
fs.mkdirSync(runtime, { recursive: true });
fs.writeFileSync(path.join(runtime, 'agents.json'), JSON.stringify({ integration: choice }));
