// Stand-in for the relay's server (waf.tellafen.example), which can't be reached from here.
// It serves what the relay uses and nothing more: Socket.IO at /connector/socket.io with the
// api_key_login handshake, and a small in-memory list of automated trades as REST under
// /connector, over TLS with the self-signed pair that start.sh makes.
//   node server.js --key=KEY --port=8443        (start.sh makes the certificate first)
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const https = require('https');
const path = require('path');
const { Server } = require('socket.io');

function arg(name, fallback) {
  const hit = process.argv.find(a => a.startsWith('--' + name + '='));
  return hit ? hit.slice(name.length + 3) : fallback;
}
const KEY = arg('key', '');
const PORT = Number(arg('port', '8443'));

let trades = [];
let nextId = 1;

// x-branelia-client-sig is "T.H": Unix seconds within 300 s of this clock, and the hex
// HMAC-SHA256 of T keyed with the API key.
function signed(req) {
  const m = /^(\d+)\.([0-9a-f]{64})$/.exec(String(req.headers['x-branelia-client-sig'] || ''));
  if (!m || Math.abs(Number(m[1]) - Date.now() / 1000) > 300) return false;
  return m[2] === crypto.createHmac('sha256', KEY).update(m[1]).digest('hex');
}

// Node's server adds the Date header to every answer, which the relay's clock follows.
function answer(res, status, body) {
  const text = typeof body === 'string';
  res.writeHead(status, { 'Content-Type': text ? 'text/plain' : 'application/json' });
  res.end(text ? body : JSON.stringify(body));
}

function rest(req, res, body) {
  const url = req.url.split('?')[0].replace(/\/+$/, '');
  if (!url.startsWith('/connector')) return answer(res, 404, 'Not found');
  if (req.headers['x-api-key'] !== KEY || !signed(req)) return answer(res, 401, { message: 'Invalid API key or signature' });
  const id = /^\/connector\/(\d+)$/.exec(url);
  if (url === '/connector' && req.method === 'GET') return answer(res, 200, trades);
  if (url === '/connector' && req.method === 'POST') {
    let trade;
    try { trade = JSON.parse(body); } catch (e) { return answer(res, 400, { message: 'Body is not JSON' }); }
    trade = Object.assign({}, trade, { id: nextId++ });
    trades.push(trade);
    changed();
    return answer(res, 201, trade);
  }
  if (id && req.method === 'DELETE') {
    const i = trades.findIndex(t => t.id === Number(id[1]));
    if (i < 0) return answer(res, 404, 'Not found');
    const gone = trades.splice(i, 1)[0];
    changed();
    return answer(res, 200, gone);
  }
  return answer(res, 404, 'Not found');
}

const server = https.createServer({
  key: fs.readFileSync(path.join(__dirname, 'key.pem')),
  cert: fs.readFileSync(path.join(__dirname, 'cert.pem')),
}, (req, res) => {
  let body = '';
  req.setEncoding('utf8');
  req.on('data', c => { body += c; });
  req.on('end', () => rest(req, res, body));
});

// The socket handshake is let through unchecked: the api_key_login event decides.
const io = new Server(server, { path: '/connector/socket.io' });
function changed() { io.to('live').emit('snapshot', trades); }

io.on('connection', socket => {
  socket.on('api_key_login', msg => {
    if (!msg || msg.apiKey !== KEY) return socket.emit('error', { message: 'Invalid API key' });
    socket.join('live');
    socket.emit('api_key_authenticated');
    socket.emit('snapshot', trades);
  });
});

server.listen(PORT, '127.0.0.1', () => console.log('stand-in listening on https://localhost:' + PORT));
