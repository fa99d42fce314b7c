#!/usr/bin/env python3
"""Stand-in for ADCS's update service: serves the record of the latest package and the package itself.

Usage: python3 stubs/updateserver.py <port>
Listens on localhost:<port>. /api/get-adcs (the address in src/App.config) answers the <get-adcs> record
that ADCS reads; /ADCS.zip answers the package, zipped from stubs/package when asked. The record's version
is the package's CurrentVersion, its date the package's newest file date.
"""
import datetime
import http.server
import io
import os
import re
import sys
import zipfile

PACKAGE = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'package')


def package_files():
    for folder, _, names in os.walk(PACKAGE):
        for name in names:
            yield os.path.join(folder, name)


def zipped():
    data = io.BytesIO()
    with zipfile.ZipFile(data, 'w', zipfile.ZIP_DEFLATED) as archive:
        for path in package_files():
            archive.write(path, os.path.relpath(path, PACKAGE))
    return data.getvalue()


def record(host):
    with open(os.path.join(PACKAGE, 'Settings', 'settings.xml')) as settings:
        version = re.search(r'<CurrentVersion>(.*?)</CurrentVersion>', settings.read()).group(1)
    updated = datetime.date.fromtimestamp(max(os.path.getmtime(path) for path in package_files()))
    return ('<?xml version="1.0" encoding="utf-8"?>\n<get-adcs>\n  <recordcount>1</recordcount>\n'
            '  <get-adcs-recordrow>\n    <get-adcs-Id>1</get-adcs-Id>\n    <get-adcs-Name>ADCS</get-adcs-Name>\n'
            '    <get-adcs-Version>%s</get-adcs-Version>\n    <get-adcs-UpdatedOn>%s</get-adcs-UpdatedOn>\n'
            '    <get-adcs-DownloadLink>http://%s/ADCS.zip</get-adcs-DownloadLink>\n'
            '    <get-adcs-Size>%d</get-adcs-Size>\n  </get-adcs-recordrow>\n</get-adcs>\n'
            % (version, updated.strftime('%m/%d/%Y'), host, len(zipped()))).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == '/api/get-adcs':
            self.answer('application/xml', record(self.headers['Host']))
        elif self.path == '/ADCS.zip':
            self.answer('application/zip', zipped())
        else:
            self.send_error(404)

    def answer(self, content_type, body):
        self.send_response(200)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    port = int(sys.argv[1])
    print('Update service stand-in on localhost:%d' % port, flush=True)
    http.server.ThreadingHTTPServer(('localhost', port), Handler).serve_forever()
