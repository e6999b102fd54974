#!/usr/bin/env python3
"""Stand-in for the stats web server that APIHandler calls (https://.../api/index.php?output=xml&method=...).

Run: python3 stubs/stats_server.py PORT DATAFILE.json
It listens on 127.0.0.1:PORT and takes APIHandler's requests as their HTTP proxy: point a run at it with
http_proxy=http://127.0.0.1:PORT, a test with APIHandler.client.Proxy = new WebProxy("http://127.0.0.1:PORT").
It answers the proxy's CONNECT itself and reads the calls inside over TLS, with a self-signed certificate for
stats.example that openssl makes once beside DATAFILE (stats.crt, stats.key): a caller must trust it.
Saved passwords, errors and user registrations, and the help and changelog topics it answers with, live in
DATAFILE.json, read at start and written after each change.
"""
import json
import os
import ssl
import subprocess
import sys
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

port, data_file = int(sys.argv[1]), sys.argv[2]
data = {"passwords": {}, "errors": [], "users": [], "helptopics": [], "changelogs": []}
if os.path.exists(data_file):
    with open(data_file, encoding="utf-8") as f:
        data.update(json.load(f))


folder = os.path.dirname(os.path.abspath(data_file))
cert, key = os.path.join(folder, "stats.crt"), os.path.join(folder, "stats.key")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                    "-days", "3650", "-subj", "/CN=stats.example", "-addext", "subjectAltName=DNS:stats.example"],
                   check=True, capture_output=True)
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(cert, key)


def save():
    with open(data_file, "w", encoding="utf-8") as f:
        json.dump(data, f, ensure_ascii=False, indent=1)


def topics(element, key):
    items = "".join("<Topic><Title>%s</Title><Body>%s</Body></Topic>" % (escape(t["title"]), escape(t["body"]))
                    for t in data[key])
    return "<%s>%s</%s>" % (element, items, element)


class Handler(BaseHTTPRequestHandler):
    def do_CONNECT(self):
        # the tunnel of an https call: the calls that follow come over TLS
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

    def do_GET(self):
        query = {k: v[0] for k, v in parse_qs(urlsplit(self.path).query, keep_blank_values=True).items()}
        method = query.get("method", "")
        if method == "stats.savepassword":
            saved = data["passwords"].setdefault(query.get("filename", ""), [])
            if query.get("password", "") not in saved:
                saved.append(query.get("password", ""))
            save()
            body = "<Status>ok</Status>"
        elif method == "stats.getpassword":
            body = "".join("<Passwords>%s</Passwords>" % escape(p)
                           for p in data["passwords"].get(query.get("filename", ""), []))
        elif method == "stats.saveerror":
            data["errors"].append({"message": query.get("message", ""), "id": query.get("id", "")})
            save()
            body = "<Status>ok</Status>"
        elif method == "stats.userregistration":
            data["users"].append({k: query.get(k, "") for k in ("timestamp", "status", "version")})
            save()
            body = "<Status>ok</Status>"
        elif method == "stats.gethelptopics":
            body = topics("HelpTopics", "helptopics")
        elif method == "stats.getchangelogtopics":
            body = topics("Changelogs", "changelogs")
        else:
            self.send_error(400, "unknown method")
            return
        reply = ("<?xml version=\"1.0\" encoding=\"utf-8\"?><Response>%s</Response>" % body).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
