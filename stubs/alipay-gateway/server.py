#!/usr/bin/env python3
"""Stand-in for Alipay's open platform, as DeployCenter's AlipayHandler uses it (no real Alipay host is called).

  GET  /oauth2/publicAppAuthorize.htm?app_id&scope&redirect_uri&state
       The user's consent page: signs in as the configured user, issues a one-time auth_code and
       redirects to redirect_uri?app_id&source=alipay_wallet&scope&auth_code&state.
  POST /gateway.do  (form: app_id, method, charset, sign_type=RSA2, timestamp, version, sign, ...)
       alipay.system.oauth.token  grant_type=authorization_code&code  -> access/refresh token for that user
       alipay.user.info.share     auth_token                          -> user_id, nick_name
       The RSA2 signature is checked with the app's public key (openssl) when --app-public-key is given.
State (codes, tokens) lives in this process. The first stdout line is the listening port.

  python3 server.py --port 5091 --app-id 2021000000000000 --app-public-key app.pub --user-id 2088000000000001 --nick-name Tester
"""
import argparse, base64, json, os, secrets, subprocess, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

args = None
lock = threading.Lock()
codes = {}   # auth_code -> (app_id, user_id)
tokens = {}  # access_token -> (app_id, user_id)


def error(code, msg, sub_code):
    return {"error_response": {"code": code, "msg": msg, "sub_code": sub_code}}


def signature_ok(form):
    if not args.app_public_key:
        return True
    content = "&".join(f"{k}={form[k]}" for k in sorted(form) if k != "sign" and form[k].strip())
    with tempfile.TemporaryDirectory() as tmp:
        sig = os.path.join(tmp, "sig")
        with open(sig, "wb") as f:
            f.write(base64.b64decode(form.get("sign", "")))
        run = subprocess.run(["openssl", "dgst", "-sha256", "-verify", args.app_public_key, "-signature", sig],
                             input=content.encode(), capture_output=True)
        return run.returncode == 0


def gateway(form):
    app_id, method = form.get("app_id", ""), form.get("method", "")
    if args.app_id and app_id != args.app_id:
        return error("40002", "Invalid Arguments", "isv.invalid-app-id")
    if not signature_ok(form):
        return error("40002", "Invalid Arguments", "isv.invalid-signature")
    with lock:
        if method == "alipay.system.oauth.token":
            entry = codes.pop(form.get("code", ""), None)
            if form.get("grant_type") != "authorization_code" or not entry or entry[0] != app_id:
                return error("40002", "Invalid Arguments", "isv.code-invalid")
            access, refresh = "authusr" + secrets.token_hex(16), "authusr" + secrets.token_hex(16)
            tokens[access] = entry
            return {"alipay_system_oauth_token_response": {
                "access_token": access, "refresh_token": refresh, "expires_in": 1296000,
                "re_expires_in": 2592000, "user_id": entry[1]}, "sign": ""}
        if method == "alipay.user.info.share":
            entry = tokens.get(form.get("auth_token", ""))
            if not entry or entry[0] != app_id:
                return error("20001", "Insufficient Token Permissions", "aop.invalid-auth-token")
            return {"alipay_user_info_share_response": {
                "code": "10000", "msg": "Success", "user_id": entry[1], "nick_name": args.nick_name}, "sign": ""}
    return error("40004", "Business Failed", "isv.invalid-method")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive: a pooled client never reuses a connection this side closed

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/oauth2/publicAppAuthorize.htm" or not query.get("redirect_uri"):
            return self.reply(404, {"error": "not found"})
        code = secrets.token_hex(16)
        with lock:
            codes[code] = (query.get("app_id", ""), args.user_id)
        params = {"app_id": query.get("app_id", ""), "source": "alipay_wallet", "scope": query.get("scope", ""),
                  "auth_code": code, "state": query.get("state", "")}
        sep = "&" if "?" in query["redirect_uri"] else "?"
        self.send_response(302)
        self.send_header("Location", query["redirect_uri"] + sep + urlencode(params))
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode()  # read before any reply
        if urlsplit(self.path).path != "/gateway.do":
            return self.reply(404, {"error": "not found"})
        self.reply(200, gateway({k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()}))

    def reply(self, status, payload):
        data = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json;charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *_):
        pass


if __name__ == "__main__":
    p = argparse.ArgumentParser(description="Alipay gateway stand-in")
    p.add_argument("--port", type=int, default=5091)
    p.add_argument("--app-id", default="")
    p.add_argument("--app-public-key", default="")
    p.add_argument("--user-id", default="2088000000000001")
    p.add_argument("--nick-name", default="Alipay Tester")
    args = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
