#!/usr/bin/env python3
"""Stand-in for the Writepad update folder on the web (the program's UpdateChecker.UpdateDirectory).

Serves the folder it is given on loopback, like a web server with directory listings: the folder
as an HTML index of its files (writepad_setup_<version>.exe, *.nvda-addon), each file itself, and
404 for anything missing. Point the program at it with "updateDirectory" in settings.json, e.g.
"http://127.0.0.1:<port>/". Prints the port on its first line; port 0 (the default) takes a free one.

Usage: python3 stubs/update-server/server.py <folder> [port]
"""
import functools
import http.server
import sys

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), handler)
print(server.server_address[1], flush=True)
server.serve_forever()
