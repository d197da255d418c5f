// Stand-in for the studio's local server (desktop/start.mjs), which this repository does not hold.
// It serves one plain page on 127.0.0.1 so that each job of the studio window can be tried;
// the studio itself is not here. Node.js built-ins only.
import { createServer } from 'node:http';
import { randomBytes } from 'node:crypto';
import { readFileSync, writeFileSync, rmSync } from 'node:fs';
import { tmpdir } from 'node:os';
import { join } from 'node:path';

// Where --stop finds the running server.
const pidFile = join(tmpdir(), 'evtatia-studio-server.pid');

if (process.argv.includes('--stop')) {
  try {
    process.kill(Number(readFileSync(pidFile, 'utf8')));
  } catch {
    // No recorded server, or it has ended already.
  }
  rmSync(pidFile, { force: true });
  process.exit(0);
}

const token = randomBytes(32).toString('hex');
const note = 'A note from the studio server.\n';
const page = `<!doctype html>
<meta charset="utf-8">
<title>EVTATIA</title>
<style>a{color:#8fb0ff}</style>
<body style="background:#0c0e13;color:#d6def0;font:15px 'Segoe UI',sans-serif;padding:24px">
<h1>Studio</h1>
<p><a href="#home">Home</a> · <a href="#projects">Projects</a> · <a href="#settings">Settings</a></p>
<p><a href="/files/note.txt" target="_blank">Open a file</a> (file section)</p>
<p><a href="https://studio-account.example/admin" target="_blank">Account</a> (account section)</p>
<p><a href="https://example.com/">Outside link</a> (system browser)</p>
<p><a href="/files/note.txt?download=1" download>Download the file</a></p>
<form method="post" action="/_desktop/auth/logout"><button>Log out</button></form>
</body>`;

const server = createServer((request, response) => {
  const url = new URL(request.url, 'http://127.0.0.1');
  if (request.method === 'GET' && url.pathname.startsWith('/_desktop/open/')) {
    if (url.pathname === `/_desktop/open/${token}`) {
      response.writeHead(302, { Location: '/#home' }).end();
    } else {
      response.writeHead(403).end('Forbidden');
    }
  } else if (request.method === 'POST' && url.pathname === '/_desktop/auth/logout') {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' })
      .end('<!doctype html><meta charset="utf-8"><p>Logged out. <a href="/#home">Back to the studio</a></p>');
  } else if (request.method === 'GET' && url.pathname === '/files/note.txt') {
    const headers = { 'Content-Type': 'text/plain; charset=utf-8' };
    if (url.searchParams.has('download')) headers['Content-Disposition'] = 'attachment; filename="note.txt"';
    response.writeHead(200, headers).end(note);
  } else if (request.method === 'GET' && url.pathname === '/') {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' }).end(page);
  } else {
    response.writeHead(404).end('Not found');
  }
});

server.listen(0, '127.0.0.1', () => {
  writeFileSync(pidFile, String(process.pid));
  // The window reads only this first line; nothing else is written to stdout.
  console.log(`http://127.0.0.1:${server.address().port}/_desktop/open/${token}`);
});
