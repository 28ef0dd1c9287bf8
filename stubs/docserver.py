#!/usr/bin/env python3
# Stand-in for the document server that the web page's url points at.
# GET of a path answers that file from FOLDER (404 when absent); POST multipart/form-data stores
# the file part under its filename in FOLDER and its form fields beside it in FILENAME.fields.
# Each request is printed with its Authorization and IRRBSESSIONID headers.
# Usage: python3 docserver.py PORT FOLDER
import os, re, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

folder = sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def log_request(self, code='-', size='-'):
        print(self.command, self.path, code, 'Authorization:', self.headers['Authorization'],
              'IRRBSESSIONID:', self.headers['IRRBSESSIONID'], flush=True)

    def answer(self, code, body):
        self.send_response(code)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = os.path.join(folder, urllib.parse.unquote(urllib.parse.urlparse(self.path).path).lstrip('/'))
        if not os.path.isfile(path):
            return self.answer(404, b'not found')
        with open(path, 'rb') as f:
            self.answer(200, f.read())

    def do_POST(self):
        boundary = self.headers['Content-Type'].split('boundary=')[1].encode()
        data = b'\r\n' + self.rfile.read(int(self.headers['Content-Length']))
        fields, files = [], {}
        for part in data.split(b'\r\n--' + boundary)[1:-1]:
            head, _, value = part[2:].partition(b'\r\n\r\n')
            name = re.search(rb'name="([^"]*)"', head).group(1).decode()
            filename = re.search(rb'filename="([^"]*)"', head)
            if filename:
                files[os.path.basename(filename.group(1).decode())] = (name, value)
            else:
                fields.append(name + '=' + value.decode())
        for filename, (name, value) in files.items():
            with open(os.path.join(folder, filename), 'wb') as f:
                f.write(value)
            with open(os.path.join(folder, filename + '.fields'), 'w') as f:
                f.write(''.join(field + '\n' for field in fields))
        stored = ', '.join('%s as %s (%d bytes)' % (name, filename, len(value)) for filename, (name, value) in files.items())
        self.answer(200, ('stored %s; fields %s' % (stored, ', '.join(fields))).encode())


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
