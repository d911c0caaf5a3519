#!/usr/bin/env python3
# Stand-in for the online help service at http://services.mtps.microsoft.com/serviceapi/products/,
# a server these machines can't reach. Usage: python3 stubs/help-service.py PORT [FOLDER]
# It listens on 127.0.0.1 as the proxy that http_proxy names, and serves the page FOLDER/NAME
# (default: the catalog folder beside it) for /serviceapi/products/NAME, index.xhtml for the bare path,
# and 404 for anything else.
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import unquote, urlsplit

PREFIX = "/serviceapi/products/"
folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        page = os.path.join(folder, path[len(PREFIX):] or "index.xhtml")
        if not path.startswith(PREFIX) or not os.path.isfile(page):
            self.send_error(404)
            return
        with open(page, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/xhtml+xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
