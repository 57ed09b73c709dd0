#!/usr/bin/env python3
"""Stand-in for the Bitbucket Server / Data Center REST API (repository webhooks only).

Serves what BitbucketServerWebhookRegistrar calls, with HTTP Basic auth, keeping the webhooks in memory:
  GET  /rest/api/1.0/projects/{KEY}/repos/{slug}/webhooks?start=&limit=   paged list
  POST /rest/api/1.0/projects/{KEY}/repos/{slug}/webhooks                  create
  GET|PUT|DELETE /rest/api/1.0/projects/{KEY}/repos/{slug}/webhooks/{id}   read, update, delete
Unknown repositories answer 404, wrong credentials 401.

  python3 server.py --port 0 --user alice:secret --repo PROJ/app [--repo ...]
Prints "listening on PORT" once ready. Point an environment's gitRepo at http://127.0.0.1:PORT/scm/PROJ/app.git.
"""
import argparse, base64, json, re, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

HOOKS = re.compile(r"^/rest/api/1\.0/projects/([^/]+)/repos/([^/]+)/webhooks(?:/(\d+))?/?$")


class State:
    def __init__(self, users, repos):
        self.users, self.repos, self.lock, self.next_id = users, {r: [] for r in repos}, threading.Lock(), 1


class Handler(BaseHTTPRequestHandler):
    state: State = None
    protocol_version = "HTTP/1.1"  # keep-alive, as the real server: a client never reuses a connection this side closed

    def log_message(self, *args):
        pass

    def reply(self, code, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        header = self.headers.get("Authorization", "")
        if not header.startswith("Basic "):
            return False
        try:
            user, _, password = base64.b64decode(header[6:]).decode().partition(":")
        except Exception:
            return False
        return self.state.users.get(user) == password

    def handle_any(self, method):
        url = urlparse(self.path)
        match = HOOKS.match(url.path)
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"null") if length else None
        if not self.authorized():
            return self.reply(401, {"errors": [{"message": "Authentication failed."}]})
        if not match:
            return self.reply(404, {"errors": [{"message": "Not found."}]})
        key, slug, hook_id = match.group(1).upper(), match.group(2), match.group(3)
        with self.state.lock:
            hooks = self.state.repos.get(f"{key}/{slug}")
            if hooks is None:
                return self.reply(404, {"errors": [{"message": f"Repository {key}/{slug} does not exist."}]})
            if hook_id is None and method == "GET":
                query = parse_qs(url.query)
                start, limit = int(query.get("start", ["0"])[0]), int(query.get("limit", ["25"])[0])
                page = hooks[start:start + limit]
                last = start + limit >= len(hooks)
                result = {"values": page, "size": len(page), "start": start, "limit": limit, "isLastPage": last}
                if not last:
                    result["nextPageStart"] = start + limit
                return self.reply(200, result)
            if hook_id is None and method == "POST":
                if not isinstance(body, dict) or not body.get("name") or not body.get("url"):
                    return self.reply(400, {"errors": [{"message": "name and url are required."}]})
                hook = {**body, "id": self.state.next_id}
                self.state.next_id += 1
                hooks.append(hook)
                return self.reply(201, hook)
            hook = next((h for h in hooks if h["id"] == int(hook_id or 0)), None)
            if hook is None:
                return self.reply(404, {"errors": [{"message": "Webhook not found."}]})
            if method == "GET":
                return self.reply(200, hook)
            if method == "PUT" and isinstance(body, dict):
                hook.update({k: v for k, v in body.items() if k != "id"})
                return self.reply(200, hook)
            if method == "DELETE":
                hooks.remove(hook)
                return self.reply(204)
            return self.reply(405, {"errors": [{"message": "Method not allowed."}]})

    def do_GET(self): self.handle_any("GET")
    def do_POST(self): self.handle_any("POST")
    def do_PUT(self): self.handle_any("PUT")
    def do_DELETE(self): self.handle_any("DELETE")


def main():
    parser = argparse.ArgumentParser(description="Bitbucket Server REST API stand-in (webhooks)")
    parser.add_argument("--port", type=int, default=7990)
    parser.add_argument("--user", action="append", default=[], help="NAME:PASSWORD (repeatable)")
    parser.add_argument("--repo", action="append", default=[], help="PROJECT/slug (repeatable)")
    args = parser.parse_args()
    Handler.state = State(dict(u.split(":", 1) for u in args.user),
                          [f"{r.split('/', 1)[0].upper()}/{r.split('/', 1)[1]}" for r in args.repo])
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
