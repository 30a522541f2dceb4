#!/usr/bin/env python3
"""Stand-in for the product's cloud on 127.0.0.1: cloud.py PORT [USERS_FILE of "email password" lines].
POST /login gives a token for email and password. With it as Authorization, POST /upload keeps the
file with its name, version and postAction (0 upload, 1 print, 2 industrial queue); GET /files lists them."""
import json, os, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

users = dict(line.split() for line in open(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), 'users.txt')) if line.strip())
tokens, files, stored = {}, {}, {}
DONE = ['Uploaded', 'Sent to print', 'Added to the industrial queue']


class Cloud(BaseHTTPRequestHandler):
    def answer(self, code, text):
        self.send_response(code)
        self.send_header('Content-Length', str(len(text.encode())))
        self.end_headers()
        self.wfile.write(text.encode())

    def do_POST(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if url.path == '/login':
            form = dict(parse_qsl(body.decode()))
            if users.get(form.get('email')) != form.get('password'):
                return self.answer(401, 'Wrong email or password')
            token = secrets.token_hex(16)
            tokens[token] = form['email']
            return self.answer(200, token)
        email = tokens.get(self.headers.get('Authorization'))
        if url.path != '/upload' or email is None:
            return self.answer(401, 'Please sign in again')
        query = dict(parse_qsl(url.query))
        action = int(query['postAction'])
        files.setdefault(email, []).append({'name': query['name'], 'version': query['version'], 'postAction': action, 'size': len(body)})
        stored[email, len(files[email])] = body
        self.answer(200, f"{DONE[action]}: {query['name']}")

    def do_GET(self):
        email = tokens.get(self.headers.get('Authorization'))
        if email is None:
            return self.answer(401, 'Please sign in again')
        self.answer(200, json.dumps(files.get(email, [])))


server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Cloud)
print(f'Cloud stand-in on http://127.0.0.1:{sys.argv[1]}/', flush=True)
server.serve_forever()
