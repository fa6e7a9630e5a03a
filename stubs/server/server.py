#!/usr/bin/env python3
"""Stand-in for the agent's server, for runs and tests on this machine.

POST: the body is a JSON object. The answer is the entry of the policies file (read anew for
each request) whose key is
"field=value" for the first of the request's string fields that has one; a POST that matches none
(the uploads) gets a receipt naming what it got. Every POST is appended as one JSON line to the
record file. GET serves files from a folder (the Thor version file and package).

usage: server.py --port N --policies FILE --record FILE --files DIR   (port 0 picks a free one)
"""
import argparse
import http.server
import json
import os
import sys


def make_handler(policies, record, files):
    class Handler(http.server.BaseHTTPRequestHandler):
        # Keep-alive, as the agent's HTTP client expects of a connection it pools.
        protocol_version = "HTTP/1.1"

        def answer(self, code, body, content_type="application/json"):
            self.send_response(code)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_POST(self):
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            try:
                request = json.loads(raw)
            except ValueError:
                request = None
            with open(record, "a", encoding="utf-8") as f:
                f.write(json.dumps({"path": self.path, "body": request if request is not None else raw.decode("utf-8", "replace")}) + "\n")
            if not isinstance(request, dict):
                self.answer(400, b'{"error":"the body is not a JSON object"}')
                return
            with open(policies, encoding="utf-8") as f:
                answers = json.load(f)
            for field, value in request.items():
                key = "%s=%s" % (field, value)
                if isinstance(value, str) and key in answers:
                    self.answer(200, json.dumps(answers[key]).encode())
                    return
            self.answer(200, json.dumps({"received": list(request)}).encode())

        def do_GET(self):
            path = os.path.realpath(os.path.join(files, self.path.split("?")[0].lstrip("/")))
            if not path.startswith(os.path.realpath(files) + os.sep) or not os.path.isfile(path):
                self.answer(404, b'{"error":"not found"}')
                return
            with open(path, "rb") as f:
                self.answer(200, f.read(), "application/octet-stream")

        def log_message(self, format, *args):
            sys.stderr.write("%s %s\n" % (self.address_string(), format % args))

    return Handler


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--policies", required=True)
    parser.add_argument("--record", required=True)
    parser.add_argument("--files", required=True)
    options = parser.parse_args()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", options.port), make_handler(options.policies, options.record, options.files))
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
