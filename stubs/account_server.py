#!/usr/bin/env python3
"""Stand-in for the BRIVIREX account server, for running and testing the client on this machine.

It answers the calls that src/ApiClient.cs makes (JSON POST to /<base>/<name>, replies
{"code": 0, "msg": ..., "data": ...}) from the data in accounts.json beside it: users, nodes,
announcements and the latest version. Tokens and traffic totals live in memory.

Usage: python3 stubs/account_server.py PORT [DATA_FILE]
"""
import json
import os
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA_FILE = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json")
with open(DATA_FILE, encoding="utf-8") as f:
    DATA = json.load(f)
TOKENS = {}  # token -> (username, expiry as a Unix time)
LOCK = threading.Lock()


def user_view(name):
    u = DATA["users"][name]
    return {"username": name, "level": u.get("level", 0),
            "traffic_up": u.get("traffic_up", 0), "traffic_down": u.get("traffic_down", 0)}


def login(args):
    name = str(args.get("username", ""))
    u = DATA["users"].get(name)
    if u is None or u.get("password") != args.get("password"):
        return 401, "账号或密码错误", None
    token = secrets.token_hex(24)
    expiry = time.time() + DATA.get("token_hours", 168) * 3600
    with LOCK:
        TOKENS[token] = (name, expiry)
    return 200, "ok", {"token": token,
                       "expires_at": time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(expiry)),
                       "user": user_view(name)}


def nodes(name, args):
    return {"nodes": DATA["nodes"]}


def bootstrap(name, args):
    return {"user": user_view(name), "nodes": DATA["nodes"]}


def announcements(name, args):
    newest = sorted(DATA["announcements"], key=lambda a: a.get("published_at", ""), reverse=True)
    ordered = sorted(newest, key=lambda a: not a.get("pinned"))  # pinned first, newest first within
    return {"announcements": ordered[:max(0, int(args.get("count", 20)))]}


def version(name, args):
    return {"latest": DATA["latest"]}


def heartbeat(name, args):
    with LOCK:
        u = DATA["users"][name]
        u["traffic_up"] = u.get("traffic_up", 0) + max(0, int(args.get("up", 0)))
        u["traffic_down"] = u.get("traffic_down", 0) + max(0, int(args.get("down", 0)))
    return user_view(name)


CALLS = {"nodes": nodes, "bootstrap": bootstrap, "announcements": announcements,
         "version": version, "heartbeat": heartbeat}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            args = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            return self.reply(400, "请求格式错误", None)
        call = self.path.rstrip("/").rsplit("/", 1)[-1]
        if call == "login":
            return self.reply(*login(args))
        if call not in CALLS:
            return self.reply(404, "接口不存在", None)
        auth = self.headers.get("Authorization", "")
        token = auth[7:] if auth.startswith("Bearer ") else ""
        with LOCK:
            entry = TOKENS.get(token)
            if entry and entry[1] < time.time():
                del TOKENS[token]
                entry = None
        if entry is None:
            return self.reply(401, "令牌无效或已过期，请重新登录", None)
        self.reply(200, "ok", CALLS[call](entry[0], args))

    def reply(self, status, msg, data):
        body = json.dumps({"code": 0 if status == 200 else status, "msg": msg, "data": data},
                          ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("account_server: " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 18080
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
