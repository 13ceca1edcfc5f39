#!/usr/bin/env python3
"""Stand-in for the game's patch server, for trying PatchDownloader on this machine.

It serves the files of a folder on a loopback port and takes the requests that come to it
as an HTTP proxy: the path of the absolute URL in the request line picks the file, with a
trailing '?' dropped and '//' read as '/'. Start the program with http_proxy=http://localhost:PORT.

Usage: patchserver.py FOLDER PORT
"""
import functools
import sys
import urllib.parse
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class ProxyPathHandler(SimpleHTTPRequestHandler):
    def send_head(self):
        self.path = urllib.parse.urlsplit(self.path).path
        return super().send_head()


if __name__ == "__main__":
    folder, port = sys.argv[1], int(sys.argv[2])
    handler = functools.partial(ProxyPathHandler, directory=folder)
    ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
