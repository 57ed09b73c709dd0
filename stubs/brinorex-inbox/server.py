#!/usr/bin/env python3
"""Stand-in for the BrinoRex Inbox API (OAuth2 client credentials + message delivery).

  POST /oauth/token        form grant_type=client_credentials, client_id, client_secret[, scope]
                           -> {"access_token", "token_type": "Bearer", "expires_in"}; 401 for unknown clients
  POST /api/v1/messages    Bearer token, JSON {"recipients": [...], "title", "body", ...}, optional Idempotency-Key
                           -> {"id", "deliveredCount", "audience", "idempotentReplay"}; a repeated key returns
                              the first receipt with idempotentReplay=true and stores nothing new
  GET  /api/v1/messages    Bearer token -> the messages this client delivered
Tokens, messages and receipts live in memory.

  python3 server.py --port 0 --client CLIENT_ID:CLIENT_SECRET [--client ...]
Prints "listening on PORT" once ready; a channel's config then uses "baseUrl": "http://127.0.0.1:PORT".
"""
import argparse, json, secrets, sys, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs


class State:
    def __init__(self, clients):
        self.clients, self.tokens, self.messages, self.receipts = clients, {}, [], {}
        self.lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    state: State = None
    protocol_version = "HTTP/1.1"  # keep-alive: a pooled client never reuses a connection this side closed

    def log_message(self, *args):
        pass

    def reply(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def client(self):
        header = self.headers.get("Authorization", "")
        token = self.state.tokens.get(header[7:]) if header.startswith("Bearer ") else None
        return token[0] if token and token[1] > time.time() else None

    def do_POST(self):
        raw = self.body()  # read before any reply
        if self.path == "/oauth/token":
            form = {k: v[0] for k, v in parse_qs(raw.decode()).items()}
            client_id = form.get("client_id")
            if form.get("grant_type") != "client_credentials":
                return self.reply(400, {"error": "unsupported_grant_type"})
            if client_id not in self.state.clients or self.state.clients[client_id] != form.get("client_secret"):
                return self.reply(401, {"error": "invalid_client"})
            token = secrets.token_urlsafe(24)
            with self.state.lock:
                self.state.tokens[token] = (client_id, time.time() + 3600)
            return self.reply(200, {"access_token": token, "token_type": "Bearer", "expires_in": 3600})
        if self.path == "/api/v1/messages":
            client_id = self.client()
            if client_id is None:
                return self.reply(401, {"error": "invalid_token"})
            try:
                message = json.loads(raw)
            except ValueError:
                return self.reply(400, {"error": "invalid_json"})
            recipients = message.get("recipients") if isinstance(message, dict) else None
            if not isinstance(recipients, list) or not recipients:
                return self.reply(400, {"error": "recipients required"})
            key = self.headers.get("Idempotency-Key")
            with self.state.lock:
                if key and (client_id, key) in self.state.receipts:
                    return self.reply(200, {**self.state.receipts[(client_id, key)], "idempotentReplay": True})
                receipt = {"id": str(uuid.uuid4()), "deliveredCount": len(recipients),
                           "audience": f"{len(recipients)} recipient(s)", "idempotentReplay": False}
                self.state.messages.append({"client": client_id, "receiptId": receipt["id"], **message})
                if key:
                    self.state.receipts[(client_id, key)] = receipt
            return self.reply(201, receipt)
        self.reply(404, {"error": "not_found"})

    def do_GET(self):
        if self.path != "/api/v1/messages":
            return self.reply(404, {"error": "not_found"})
        client_id = self.client()
        if client_id is None:
            return self.reply(401, {"error": "invalid_token"})
        with self.state.lock:
            return self.reply(200, [m for m in self.state.messages if m["client"] == client_id])


def main():
    parser = argparse.ArgumentParser(description="BrinoRex Inbox API stand-in")
    parser.add_argument("--port", type=int, default=8790)
    parser.add_argument("--client", action="append", default=[], help="CLIENT_ID:CLIENT_SECRET (repeatable)")
    args = parser.parse_args()
    Handler.state = State(dict(c.split(":", 1) for c in args.client))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
