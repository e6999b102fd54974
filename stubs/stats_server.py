#!/usr/bin/env python3
"""Stand-in for the stats web server that 004_APIHandler calls (.../api/index.php?output=xml&method=...).

Run: python3 stubs/stats_server.py PORT DATAFILE.json
It listens on 127.0.0.1:PORT and takes APIHandler's requests as their HTTP proxy: point a run at it with
http_proxy=http://127.0.0.1:PORT, a test with APIHandler.client.Proxy = new WebProxy("http://127.0.0.1:PORT").
Saved passwords, errors and user registrations, and the help and changelog topics it answers with, live in
DATAFILE.json, read at start and written after each change.
"""
import json
import os
import sys
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

port, data_file = int(sys.argv[1]), sys.argv[2]
data = {"passwords": {}, "errors": [], "users": [], "helptopics": [], "changelogs": []}
if os.path.exists(data_file):
    with open(data_file, encoding="utf-8") as f:
        data.update(json.load(f))


def save():
    with open(data_file, "w", encoding="utf-8") as f:
        json.dump(data, f, ensure_ascii=False, indent=1)


def topics(element, key):
    items = "".join("<Topic><Title>%s</Title><Body>%s</Body></Topic>" % (escape(t["title"]), escape(t["body"]))
                    for t in data[key])
    return "<%s>%s</%s>" % (element, items, element)


class Handler(BaseHTTPRequestHandler):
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
