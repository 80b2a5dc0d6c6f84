#!/usr/bin/env python3
# Stand-in for the maker's package server, which can't be had: serves a folder of packages over
# HTTP on a port of this machine. The folder is laid out as the installer asks for it: client/,
# modelservermgr/, modelserver/<revitServerVersion>/ and controlmodule/<revitServerVersion>/, each
# holding version.xml (an ArrayOfSoftPublishVersionInfo: version, fileName, fileSize) and the zips
# that it names. The userId query parameter is accepted and not checked.
# Usage: python3 stubs/package_server.py <packages folder> [port, default 8765]
import functools
import http.server
import sys

root = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
