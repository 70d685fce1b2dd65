// A plain stand-in for the Homey hub, for tests and the example.
// It serves only what the driver calls: a few HTTP routes and the socket.io event channel.
// Usage: node server.js --port N --token T FILE   (FILE: JSON object of devices keyed by id)
// Binds to 127.0.0.1 only; port 0 takes a free port. Prints "listening on PORT" when ready.
'use strict';
const http = require('http');
const fs = require('fs');
const crypto = require('crypto');
const { Server } = require('socket.io');

const args = process.argv.slice(2);
const opt = (name) => { const i = args.indexOf(name); return i < 0 ? undefined : args.splice(i, 2)[1]; };
const port = Number(opt('--port') || 0);
const token = opt('--token');
const file = args[0];
if (!token || !file) { console.error('usage: node server.js --port N --token T FILE'); process.exit(2); }

const homeyId = crypto.randomBytes(12).toString('hex');
const DEVICES = 'homey:manager:devices';
const deviceUri = (id) => `${DEVICES}/device/${id}`;
const hex = () => crypto.randomBytes(8).toString('hex');
const log = (...parts) => console.log(parts.join(' '));

let devices = JSON.parse(fs.readFileSync(file, 'utf8'));

// ---- events -------------------------------------------------------------

const subscribers = new Set(); // client-namespace sockets; each has socket.data.uris

function emit(uri, event, body) {
  for (const s of subscribers) if (s.data.uris.has(uri)) s.emit(uri, event, body);
}

// A device without its capability values: a change here is a device.update.
function shape(device) {
  const caps = {};
  for (const [cap, c] of Object.entries(device.capabilitiesObj || {})) caps[cap] = { ...c, value: undefined };
  return JSON.stringify({ ...device, capabilitiesObj: caps });
}

function reload() {
  let next;
  try { next = JSON.parse(fs.readFileSync(file, 'utf8')); } catch { return; } // half-written: wait for the next change
  if (!next || typeof next !== 'object' || Array.isArray(next)) return;
  for (const id of Object.keys(devices)) {
    if (next[id]) continue;
    log('file: delete', id);
    emit(DEVICES, 'device.delete', { id });
    emit(deviceUri(id), 'device.delete', { id });
  }
  for (const [id, dev] of Object.entries(next)) {
    const old = devices[id];
    if (!old) {
      log('file: create', id);
      emit(DEVICES, 'device.create', dev);
      continue;
    }
    if (shape(old) !== shape(dev)) {
      log('file: update', id);
      emit(DEVICES, 'device.update', dev);
      emit(deviceUri(id), 'device.update', dev);
    }
    for (const [cap, c] of Object.entries(dev.capabilitiesObj || {})) {
      const was = old.capabilitiesObj && old.capabilitiesObj[cap];
      if (was && JSON.stringify(was.value) === JSON.stringify(c.value)) continue;
      log('file: value', id, cap, JSON.stringify(c.value));
      emit(deviceUri(id), 'capability.value', { capability: cap, value: c.value });
    }
  }
  devices = next;
}

fs.watchFile(file, { interval: 250 }, reload);

// ---- HTTP ---------------------------------------------------------------

function send(res, status, body, headers = {}) {
  res.writeHead(status, { 'Content-Type': 'application/json', ...headers });
  res.end(JSON.stringify(body));
}

function handle(req, res, body) {
  const path = req.url.split('?')[0];
  if (!path.startsWith('/api/')) return send(res, 404, { error: 'Not found' });
  if (req.headers.authorization !== `Bearer ${token}`) return send(res, 401, { error: 'Unauthorized' });
  if (req.method === 'GET') {
    if (path === '/api/manager/geolocation') return send(res, 200, { latitude: 52.37, longitude: 4.89, accuracy: 0, mode: 'manual' });
    if (path === '/api/manager/devices') return send(res, 200, {}, { 'X-Homey-Id': homeyId, 'X-Version': '12.4.0' });
    if (path === '/api/manager/devices/device') return send(res, 200, devices);
    if (path === '/api/manager/system/name') return send(res, 200, 'Homey Stand-in');
  }
  const m = /^\/api\/manager\/devices\/device\/([^/]+)\/capability\/([^/]+)$/.exec(path);
  if (req.method === 'PUT' && m) {
    let id, cap;
    try { [id, cap] = [decodeURIComponent(m[1]), decodeURIComponent(m[2])]; } catch { return send(res, 404, { error: 'Bad path' }); }
    const c = devices[id] && devices[id].capabilitiesObj && devices[id].capabilitiesObj[cap];
    if (!c) return send(res, 404, { error: `Unknown device or capability: ${id} ${cap}` });
    let value;
    try { ({ value } = JSON.parse(body)); } catch { return send(res, 400, { error: 'Invalid body' }); }
    log('PUT', id, cap, body);
    c.value = value;
    send(res, 200, {});
    return emit(deviceUri(id), 'capability.value', { capability: cap, value });
  }
  send(res, 404, { error: 'Not found' });
}

const server = http.createServer((req, res) => {
  const chunks = [];
  req.on('data', (chunk) => chunks.push(chunk));
  req.on('end', () => handle(req, res, Buffer.concat(chunks).toString('utf8')));
});

// ---- socket.io ----------------------------------------------------------

const io = new Server(server, { allowEIO3: true });

io.of('/api').on('connection', (socket) => {
  socket.on('bootstrap', (auth, ack) => {
    if (typeof ack !== 'function') return;
    if (!auth || auth.token !== token) { log('bootstrap refused'); return ack('Invalid token'); }
    const name = `/client-${hex()}`;
    const owner = socket.client;
    const ns = io.of(name);
    ns.use((s, next) => {
      if (s.client === owner) return next();
      log('join refused', name);
      next(new Error('refused'));
    });
    ns.on('connection', (s) => {
      s.data.uris = new Set();
      subscribers.add(s);
      s.on('subscribe', (uri, done) => {
        s.data.uris.add(uri);
        log('subscribe', name, uri);
        if (typeof done === 'function') done(null, true);
      });
      s.on('disconnect', () => subscribers.delete(s));
    });
    log('bootstrap ok', name);
    ack(null, { namespace: name });
  });
});

server.listen(port, '127.0.0.1', () => log('listening on', server.address().port));
