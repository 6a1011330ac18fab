#!/usr/bin/env python3
"""Stand-in for the release server behind ManifestUrl and the backup server behind BackupUrl.

usage: server.py PORT DATA

HTTPS on localhost:PORT. GET /release/manifest.json lists the files under DATA/release (path,
size, sha256), made anew on each request; GET /release/PATH serves that file. POST
/backup/register hands out a personal token, kept in DATA/tokens. POST
/backup/upload?character=NAME&state=FILE with "Authorization: Bearer TOKEN" keeps the body as
DATA/backups/TOKEN/NAME/FILE; an unknown token is refused with 403. On its first start it makes a
CA and a certificate for localhost (Mono refuses one for an IP address) in
~/.local/share/midnight-stand-in-tls, which every later start shares; each start trusts that CA for
Mono with cert-sync --user, which keeps only the certificates it is given.
"""
import hashlib, http.server, json, os, re, secrets, ssl, subprocess, sys, urllib.parse

port, data = int(sys.argv[1]), os.path.abspath(sys.argv[2])
release, backups = os.path.join(data, 'release'), os.path.join(data, 'backups')
tls = os.path.expanduser('~/.local/share/midnight-stand-in-tls')
tokens = os.path.join(data, 'tokens')
for d in (release, backups, tls):
    os.makedirs(d, exist_ok=True)


def certificate():
    ca, ca_key, key, crt, csr, ext = (os.path.join(tls, n) for n in ('ca.pem', 'ca.key', 'server.key', 'server.pem', 'server.csr', 'server.ext'))
    if not os.path.exists(crt):
        def run(*args): subprocess.run(args, check=True, capture_output=True)
        run('openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=Midnight stand-in CA', '-keyout', ca_key, '-out', ca)
        run('openssl', 'req', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=localhost', '-keyout', key, '-out', csr)
        with open(ext, 'w') as f:
            f.write('subjectAltName=DNS:localhost\n')
        run('openssl', 'x509', '-req', '-in', csr, '-CA', ca, '-CAkey', ca_key, '-CAcreateserial', '-days', '3650', '-extfile', ext, '-out', crt)
    subprocess.run(['cert-sync', '--user', ca], check=True, capture_output=True)
    return crt, key


def manifest():
    files = []
    for folder, _, names in os.walk(release):
        for name in sorted(names):
            with open(os.path.join(folder, name), 'rb') as f:
                body = f.read()
            files.append({'path': os.path.relpath(os.path.join(folder, name), release).replace(os.sep, '/'), 'size': len(body), 'sha256': hashlib.sha256(body).hexdigest()})
    return {'files': files}


def usable(name):
    return re.fullmatch(r'[\w .-]+', name) is not None and name not in ('.', '..')


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, code, body=b'', kind='application/octet-stream'):
        self.send_response(code)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        if path == '/release/manifest.json':
            return self.reply(200, json.dumps(manifest()).encode(), 'application/json')
        file = os.path.normpath(os.path.join(release, path[len('/release/'):])) if path.startswith('/release/') else ''
        if not file.startswith(release + os.sep) or not os.path.isfile(file):
            return self.reply(404)
        with open(file, 'rb') as f:
            self.reply(200, f.read())

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if url.path == '/backup/register':
            token = secrets.token_hex(16)
            with open(tokens, 'a') as f:
                f.write(token + '\n')
            return self.reply(200, token.encode(), 'text/plain')
        if url.path != '/backup/upload':
            return self.reply(404)
        auth = self.headers.get('Authorization', '')
        token = auth[len('Bearer '):] if auth.startswith('Bearer ') else ''
        if not token or not os.path.exists(tokens) or token not in open(tokens).read().split():
            return self.reply(403, b'Unknown backup token.')
        query = urllib.parse.parse_qs(url.query)
        character, state = (query.get(k, [''])[0] for k in ('character', 'state'))
        if not usable(character) or not usable(state):
            return self.reply(400, b'Bad character or state name.')
        os.makedirs(os.path.join(backups, token, character), exist_ok=True)
        with open(os.path.join(backups, token, character, state), 'wb') as f:
            f.write(body)
        self.reply(200, b'Kept.')


crt, key = certificate()
server = http.server.ThreadingHTTPServer(('localhost', port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(crt, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print('Serving https://localhost:%d/ from %s' % (port, data), flush=True)
server.serve_forever()
