// Stand-in for the helper's local file server (the real helper is outside code that can't be had).
// Serves the routes that LocalClient, HelperController and skills-open.mjs call, as JSON on
// 127.0.0.1 at config.json's port, sharing the files of config.json's roots.
import crypto from 'node:crypto';
import fs from 'node:fs';
import http from 'node:http';
import os from 'node:os';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const helper = path.dirname(fileURLToPath(import.meta.url));
const runtime = path.join(helper, '.runtime');
const config = JSON.parse(fs.readFileSync(path.join(helper, 'config.json'), 'utf8'));
const version = JSON.parse(fs.readFileSync(path.join(helper, 'package.json'), 'utf8')).version;
const roots = config.roots || [];
const token = crypto.randomBytes(32).toString('hex');
const sessions = new Set();
const texts = new Set(['.txt', '.md', '.json', '.csv', '.log', '.xml', '.html', '.css', '.js', '.mjs', '.cs', '.py', '.ps1', '.yml', '.yaml', '.ini']);
const kinds = { '.png': 'image', '.jpg': 'image', '.jpeg': 'image', '.gif': 'image', '.webp': 'image', '.pdf': 'pdf' };
const kind = name => texts.has(path.extname(name).toLowerCase()) ? 'text' : kinds[path.extname(name).toLowerCase()] || 'file';

class Refused extends Error { constructor(status, message) { super(message); this.status = status; } }

// Every shared file of a root, skipping hidden entries and links; an outputsOnly root lists only
// files inside folders named outputs.
function walk(root, dir = root.path, relative = '', inOutputs = false, found = { files: [], limited: false }) {
  let entries;
  try { entries = fs.readdirSync(dir, { withFileTypes: true }); } catch { found.limited = true; return found; }
  for (const entry of entries) {
    if (entry.name.startsWith('.') || entry.isSymbolicLink()) continue;
    const full = path.join(dir, entry.name), rel = relative ? relative + '/' + entry.name : entry.name;
    if (entry.isDirectory()) walk(root, full, rel, inOutputs || entry.name.toLowerCase() === 'outputs', found);
    else if (entry.isFile() && (!root.outputsOnly || inOutputs)) {
      const stat = fs.statSync(full);
      found.files.push({ name: entry.name, root: root.id, path: rel, folder: root.name, kind: kind(entry.name), modified: stat.mtime.toISOString(), time: stat.mtimeMs });
    }
  }
  return found;
}

function files(query) {
  const limit = Math.min(200, Math.max(1, Number(query.get('limit')) || 50)), offset = Math.max(0, Number(query.get('offset')) || 0);
  const search = (query.get('search') || '').toLowerCase(), root = query.get('root') || '';
  let all = [], limited = false;
  for (const shared of roots.filter(r => !root || r.id === root)) { const found = walk(shared); all.push(...found.files); limited ||= found.limited; }
  all = all.filter(f => !search || f.name.toLowerCase().includes(search) || f.path.toLowerCase().includes(search)).sort((a, b) => b.time - a.time);
  return { total: all.length, nextOffset: offset + limit < all.length ? offset + limit : null, limited,
    files: all.slice(offset, offset + limit).map(({ time, ...file }) => file) };
}

// The file that root and path name, refused unless it is a plain file that the root shares.
function resolve(query) {
  const root = roots.find(r => r.id === query.get('root')), parts = (query.get('path') || '').split('/');
  if (!root || parts.some(p => !p || p.startsWith('.'))) throw new Refused(404, 'File is not shared.');
  let full = root.path;
  for (const part of parts) {
    full = path.join(full, part);
    if (!fs.existsSync(full) || fs.lstatSync(full).isSymbolicLink()) throw new Refused(404, 'File is not shared.');
  }
  const stat = fs.statSync(full);
  if (!stat.isFile() || (root.outputsOnly && !parts.slice(0, -1).some(p => p.toLowerCase() === 'outputs'))) throw new Refused(404, 'File is not shared.');
  return { full, file: { name: parts.at(-1), root: root.id, path: parts.join('/'), kind: kind(full), size: stat.size, modified: stat.mtime.toISOString() } };
}

function reservations() {
  try { return JSON.parse(fs.readFileSync(path.join(runtime, 'coordination.json'), 'utf8')).reservations || []; } catch { return []; }
}

const owner = request => request.headers['x-meldevio-owner'] === token;
const session = request => /meldevio-session=([a-f0-9]{64})/.exec(request.headers.cookie || '')?.[1];
const newSession = () => { const id = crypto.randomBytes(32).toString('hex'); sessions.add(id); return id; };

function answer(request, response) {
  const url = new URL(request.url, 'http://127.0.0.1'), route = request.method + ' ' + url.pathname;
  if (request.headers['x-pocket-request'] !== '1' || !request.headers['x-meldevio-client']) throw new Refused(403, 'Not a Meldevio client.');
  if (route === 'GET /api/owner-challenge') {
    return { proof: crypto.createHmac('sha256', token).update(`dalmetix-owner-v1\n${config.port}\n${url.searchParams.get('nonce') || ''}`).digest('hex') };
  }
  if (route === 'POST /api/local-session' || route === 'POST /api/browser-session') {
    if (!owner(request)) throw new Refused(403, 'Not the owner.');
    const id = newSession();
    if (route === 'POST /api/browser-session') return { url: `http://127.0.0.1:${config.port}/#meldevio-session=${id}` };
    response.setHeader('Set-Cookie', `meldevio-session=${id}; Path=/; HttpOnly; SameSite=Strict`);
    return { ok: true };
  }
  if (!sessions.has(session(request))) throw new Refused(401, 'Sign in again.');
  if (route === 'POST /api/logout') { sessions.delete(session(request)); return { ok: true }; }
  if (route === 'GET /api/status') return { local: true, coordination: true, pluginVersion: version, deviceName: config.deviceName };
  if (route === 'GET /api/coordination') return { reservations: reservations() };
  if (route === 'GET /api/files') return files(url.searchParams);
  if (route === 'GET /api/metadata') return { file: resolve(url.searchParams).file };
  if (route === 'GET /api/file') {
    const { full, file } = resolve(url.searchParams);
    if (file.kind !== 'text' || file.size > 1048576) throw new Refused(415, 'Only text files are shown here.');
    return { content: fs.readFileSync(full, 'utf8') };
  }
  throw new Refused(404, 'Unknown route.');
}

const server = http.createServer((request, response) => {
  let status = 200, body;
  try { body = answer(request, response); } catch (error) { status = error.status || 500; body = { error: error.message }; }
  response.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Cache-Control': 'no-store' });
  response.end(JSON.stringify(body));
});
server.listen(config.port, '127.0.0.1', () => {
  const auth = path.join(os.homedir(), '.meldevio-local-auth');
  fs.mkdirSync(auth, { recursive: true, mode: 0o700 });
  fs.writeFileSync(path.join(auth, config.port + '.json'), JSON.stringify({ token, pid: process.pid }), { mode: 0o600 });
  fs.mkdirSync(runtime, { recursive: true });
  fs.writeFileSync(path.join(runtime, 'server.json'), JSON.stringify({ pid: process.pid, port: config.port }));
});
process.on('SIGTERM', () => process.exit(0));
