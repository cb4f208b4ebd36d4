#!/usr/bin/env python3
"""Stand-in for the update service and the file server that Update.exe talks to.

The real servers are outside services that can't be had here; this small replacement (standard
library only) serves a folder instead: ROOT/<platform>/... holds the files of each platform.

  POST /<platform|hlwdsj>/ClientActionServlet  -> the file list of the <platform> named in the body
  GET  /<platform>/<file>                      -> the file itself

Usage: python3 stubs/update_server.py ROOT [PORT]   (binds 127.0.0.1, port 8090 by default)
"""
import hashlib
import os
import re
import sys
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote
from xml.sax.saxutils import escape

ROOT = os.path.realpath(sys.argv[1])
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8090


def md5(data):
    return hashlib.md5(data).hexdigest()


def inner_md5(path):
    """For a .zip: the MD5 of the entry beside the zip's root with the zip's base name, else ''."""
    base = os.path.splitext(os.path.basename(path))[0].lower()
    with zipfile.ZipFile(path) as archive:
        for name in archive.namelist():
            if '/' not in name and os.path.splitext(name)[0].lower() == base:
                return md5(archive.read(name))
    return ''


def file_list(platform):
    folder = os.path.join(ROOT, platform)
    if not re.fullmatch(r'[\w.-]+', platform) or platform.startswith('.') or not os.path.isdir(folder):
        return '<ServerMsg><Code>1</Code><Msg>no such platform: %s</Msg></ServerMsg>' % escape(platform)
    items = []
    for parent, _, names in os.walk(folder):
        for name in sorted(names):
            path = os.path.join(parent, name)
            rel = os.path.relpath(path, folder).replace(os.sep, '/')
            with open(path, 'rb') as f:
                digest = md5(f.read())
            check = inner_md5(path) if name.lower().endswith('.zip') else digest
            items.append('<BjETax_File><File_name>%s</File_name><File_version>%s</File_version>'
                         '<File_uri>%s</File_uri><File_md5code>%s</File_md5code></BjETax_File>'
                         % (escape(rel), digest[:12], escape(quote(platform + '/' + rel)), check))
    host = ('<File_Host><Host_Info><Host_address>http://127.0.0.1:%d</Host_address>'
            '<Host_priority>1</Host_priority></Host_Info></File_Host>' % PORT)
    return '<ServerMsg><Code>0</Code><Files>%s</Files>%s</ServerMsg>' % (''.join(items), host)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        found = re.search(r'<platform>(.*?)</platform>', body)
        self.reply(200, ('<?xml version="1.0" encoding="UTF-8"?>'
                         + file_list(found.group(1) if found else '')).encode('utf-8'), 'text/xml; charset=utf-8')

    def do_GET(self):
        path = os.path.realpath(os.path.join(ROOT, unquote(self.path.split('?')[0]).lstrip('/')))
        if not path.startswith(ROOT + os.sep) or not os.path.isfile(path):
            return self.reply(404, b'not found', 'text/plain')
        with open(path, 'rb') as f:
            self.reply(200, f.read(), 'application/octet-stream')

    def reply(self, status, data, content_type):
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        print('%s %s' % (self.command, fmt % args), flush=True)


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', PORT), Handler)
    print('serving %s on http://127.0.0.1:%d' % (ROOT, PORT), flush=True)
    server.serve_forever()
