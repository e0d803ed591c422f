#!/usr/bin/env python3
# Stand-in for the browser (Chrome in app mode): reports the window it was asked to open and
# fetches that page from the backend.
import sys
import urllib.request

opts = dict(a[2:].split("=", 1) for a in sys.argv[1:] if a.startswith("--") and "=" in a)
print(f"browser: window {opts['app']} at {opts['window-size']}", flush=True)
print("browser: page " + urllib.request.urlopen(opts["app"], timeout=10).read().decode(), flush=True)
