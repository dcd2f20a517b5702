#!/usr/bin/env python3
# Stand-in for the front-end web server's upload script, which is not in the commit. It serves
# what FenneMex.Internet.WebServerUploader asks of it, on 127.0.0.1:
#   GET  <url>                        -> JSON settings: max_file_uploads, post_max_size, test_directory_path
#   GET  <url>?purgetTestDirectory=1  -> empties the test directory, answers "OK"
#   POST <url>?uf_0=<op><path>&uf_1=... with multipart parts named uf_N: op "=" overwrites, "+" appends,
#        "-" deletes <path> under the root; one answer line "uf_N: OK" (or the reason) per key.
# With --user, every request needs that Basic authentication; others get 401.
# Usage: upload.py --root DIR [--port 0] [--user U --password P] [--max-file-uploads 20]
#        [--post-max-size 33554432] [--test-directory test]; prints "port N" once listening.
import argparse, base64, email.parser, email.policy, json, os, shutil, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qsl

args = None


def target_path(path):
    full = os.path.realpath(os.path.join(args.root, path.lstrip('/')))
    if os.path.commonpath([full, os.path.realpath(args.root)]) != os.path.realpath(args.root):
        raise ValueError(f'{path} is outside the root')
    return full


def apply(op, path, data):
    full = target_path(path)
    if op == '-':
        if os.path.exists(full):
            os.remove(full)
        return
    if data is None:
        raise ValueError('no file part')
    os.makedirs(os.path.dirname(full), exist_ok=True)
    with open(full, 'wb' if op == '=' else 'ab') as f:
        f.write(data)


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def answer(self, code, text, content_type='text/plain'):
        body = text.encode('utf-8')
        self.send_response(code)
        if code == 401:
            self.send_header('WWW-Authenticate', 'Basic realm="upload"')
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def authorized(self):
        if args.user is None:
            return True
        expected = 'Basic ' + base64.b64encode(f'{args.user}:{args.password}'.encode('utf-8')).decode('ascii')
        if self.headers.get('Authorization') == expected:
            return True
        self.answer(401, 'Unauthorized')
        return False

    def do_GET(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if not self.authorized():
            return
        query = dict(parse_qsl(urlsplit(self.path).query))
        if query.get('purgetTestDirectory') == '1':
            test_dir = target_path(args.test_directory)
            shutil.rmtree(test_dir, ignore_errors=True)
            os.makedirs(test_dir, exist_ok=True)
            self.answer(200, 'OK')
            return
        self.answer(200, json.dumps({'max_file_uploads': args.max_file_uploads, 'post_max_size': args.post_max_size,
                                     'test_directory_path': args.test_directory}), 'application/json')

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if not self.authorized():
            return
        if len(body) > args.post_max_size:
            self.answer(413, 'post_max_size exceeded')
            return
        parts = {}
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b'Content-Type: ' + self.headers.get('Content-Type', '').encode('latin-1') + b'\r\n\r\n' + body)
        if message.is_multipart():
            for part in message.iter_parts():
                parts[part.get_param('name', header='content-disposition')] = part.get_payload(decode=True)
        lines = []
        for key, value in parse_qsl(urlsplit(self.path).query):
            if not key.startswith('uf_'):
                continue
            try:
                if value[:1] not in ('=', '+', '-'):
                    raise ValueError(f'unknown operation {value[:1]}')
                apply(value[:1], value[1:], parts.get(key))
                lines.append(f'{key}: OK')
            except Exception as e:
                lines.append(f'{key}: {e}')
        self.answer(200, '\n'.join(lines) + '\n')

    def log_message(self, format, *a):
        sys.stderr.write('upload.py: ' + (format % a) + '\n')


def main():
    global args
    p = argparse.ArgumentParser()
    p.add_argument('--root', required=True)
    p.add_argument('--port', type=int, default=0)
    p.add_argument('--user')
    p.add_argument('--password', default='')
    p.add_argument('--max-file-uploads', type=int, default=20)
    p.add_argument('--post-max-size', type=int, default=32 * 1024 * 1024)
    p.add_argument('--test-directory', default='test')
    args = p.parse_args()
    os.makedirs(args.root, exist_ok=True)
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print(f'port {server.server_address[1]}', flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
