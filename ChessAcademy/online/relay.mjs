// The online relay that OnlineHost starts with node: rooms of messages kept in memory, served over HTTP.
// The host's key comes in CHESS_ACADEMY_RELAY_KEY; only a post that carries it may create a room.
import { createServer } from 'node:http';

const key = process.env.CHESS_ACADEMY_RELAY_KEY || '';
const limit = 4096;
const rooms = new Map();

function send(response, status, body, type = 'application/json') {
  response.writeHead(status, { 'Content-Type': type, 'Cache-Control': 'no-store' });
  response.end(typeof body === 'string' ? body : JSON.stringify(body));
}

const server = createServer((request, response) => {
  if (request.method === 'GET' && request.url === '/health') return send(response, 200, 'Chess Academy relay', 'text/plain');
  const room = /^\/rooms\/([0-9a-f]{32})$/.exec(request.url);
  if (request.method !== 'POST' || !room) return send(response, 404, { error: 'Not found.' });
  let body = '';
  request.setEncoding('utf8');
  request.on('data', (chunk) => { if (body.length <= limit) body += chunk; });
  request.on('end', () => {
    if (body.length > limit) return send(response, 413, { error: 'The message is too long.' });
    let data = null;
    try { data = JSON.parse(body); } catch { }
    if (data === null || typeof data !== 'object' || Array.isArray(data)) return send(response, 400, { error: 'Send a JSON object.' });
    const host = key !== '' && request.headers['x-chess-host'] === key;
    let messages = rooms.get(room[1]);
    if (!messages) {
      if (!host) return send(response, 404, { error: 'No such room.' });
      rooms.set(room[1], messages = []);
    }
    if (data.message !== undefined) messages.push({ host, message: data.message });
    const since = Number.isInteger(data.since) && data.since > 0 ? data.since : 0;
    send(response, 200, { messages: messages.slice(since), next: messages.length });
  });
});

server.listen(0, process.argv.includes('--lan') ? '0.0.0.0' : '127.0.0.1', () => {
  console.log(`READY ${server.address().port}`);
});
