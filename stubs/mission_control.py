#!/usr/bin/env python3
"""Mission Control stand-in: the dashboard's HTTP API as MissionControlClient calls it, for tests
and local runs (point FENVANOR_API_BASE at it). Not the dashboard: no UI, no accounts.

Everything lives in the data folder given to it:
  settings.json           {"admin_password": "..."}: provisioning checks it (no file: refused)
  keys.json               tenant_id -> API key, written by provisioning; only these keys are let in
  queue/<tenant>.jsonl    commands to hand out, one JSON object a line {"type": ..., "payload": ...};
                          the next heartbeat of that tenant takes them (ids given then) and empties it
  releases/<channel>/     version.txt plus the release files; release-info describes them (SHA-256
                          computed from each file) and /releases/<channel>/<file> serves them
  heartbeats.jsonl, command_results.jsonl, sync_reports.jsonl, sync_progress.jsonl,
  inventory_updates.jsonl, commands_sent.jsonl
                          every request received, one line each: {"tenant_id", "at", "body"}

Run: /usr/bin/python3 stubs/mission_control.py --port 8787 --data /tmp/mc
"""
import argparse
import hashlib
import json
import os
import secrets
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlparse

LOCK = threading.Lock()
DATA = "."
NEXT_ID = [1]

RECORDS = {
    "/api/heartbeat": "heartbeats.jsonl",
    "/api/agent/command-result": "command_results.jsonl",
    "/api/sync-report": "sync_reports.jsonl",
    "/api/sync-progress": "sync_progress.jsonl",
    "/api/inventory-update": "inventory_updates.jsonl",
}


def path_in(*parts):
    return os.path.join(DATA, *parts)


def read_json(name, default):
    try:
        with open(path_in(name), encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def write_json(name, value):
    with open(path_in(name), "w", encoding="utf-8") as f:
        json.dump(value, f, indent=2)


def append_record(name, tenant, body):
    with open(path_in(name), "a", encoding="utf-8") as f:
        f.write(json.dumps({"tenant_id": tenant, "at": time.strftime("%Y-%m-%d %H:%M:%S"), "body": body}) + "\n")


def take_commands(tenant):
    queue = path_in("queue", tenant + ".jsonl")
    if not os.path.exists(queue):
        return []
    with open(queue, encoding="utf-8") as f:
        lines = [line for line in f.read().splitlines() if line.strip()]
    os.remove(queue)
    commands = []
    for line in lines:
        item = json.loads(line)
        commands.append({"id": NEXT_ID[0], "type": item["type"], "payload": item.get("payload")})
        NEXT_ID[0] += 1
    for cmd in commands:
        append_record("commands_sent.jsonl", tenant, cmd)
    return commands


def sha256_of(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(1 << 20), b""):
            h.update(chunk)
    return h.hexdigest()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def send(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                chunk = self.rfile.read(size + 2)[:size]
                if size == 0:
                    break
                data += chunk
        else:
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        return json.loads(data or b"null")

    def tenant(self):
        key = self.headers.get("X-API-KEY") or ""
        for tenant, issued in read_json("keys.json", {}).items():
            if key and secrets.compare_digest(key, issued):
                return tenant
        return None

    def do_GET(self):
        url = urlparse(self.path)
        with LOCK:
            if url.path == "/api/ping":
                return self.send(200, {"ok": True})
            if url.path == "/api/agents/verify":
                tenant = self.tenant()
                return self.send(200, {"ok": True, "tenant_id": tenant}) if tenant else self.send(401, {"ok": False, "error": "API key invalida"})
            if url.path == "/api/agents/release-info":
                channel = parse_qs(url.query).get("channel", ["stable"])[0]
                return self.send(200, self.release_info(channel))
            if url.path.startswith("/releases/"):
                return self.download(unquote(url.path[len("/releases/"):]))
        self.send(404, {"error": "not found"})

    def do_POST(self):
        url = urlparse(self.path)
        body = self.body()
        with LOCK:
            if url.path == "/api/agents/provision":
                return self.provision(body)
            if url.path not in RECORDS:
                return self.send(404, {"error": "not found"})
            tenant = self.tenant()
            if tenant is None:
                return self.send(401, {"error": "API key invalida"})
            append_record(RECORDS[url.path], tenant, body)
            if url.path == "/api/heartbeat":
                return self.send(200, {"ok": True, "commands": take_commands(tenant)})
            self.send(200, {"ok": True})

    def provision(self, body):
        body = body or {}
        admin = read_json("settings.json", {}).get("admin_password")
        tenant = str(body.get("tenant_id") or "").strip()
        if not admin or not secrets.compare_digest(str(body.get("admin_password") or ""), admin):
            return self.send(403, {"error": "Palavra-passe de administrador invalida"})
        if not tenant:
            return self.send(400, {"error": "tenant_id em falta"})
        keys = read_json("keys.json", {})
        reissued = tenant in keys
        if not reissued:
            keys[tenant] = secrets.token_hex(24)
            write_json("keys.json", keys)
        self.send(200, {"tenant_id": tenant, "api_key": keys[tenant], "reissued": reissued})

    def release_info(self, channel):
        folder = path_in("releases", channel)
        try:
            with open(os.path.join(folder, "version.txt"), encoding="utf-8") as f:
                version = f.read().strip()
            files = sorted(n for n in os.listdir(folder) if n != "version.txt" and os.path.isfile(os.path.join(folder, n)))
        except OSError:
            return {"ready": False}
        if not version or not files:
            return {"ready": False}
        base = "http://" + self.headers.get("Host", "127.0.0.1") + "/releases/" + quote(channel) + "/"
        artifacts = [{"filename": n, "url": base + quote(n), "sha256": sha256_of(os.path.join(folder, n))} for n in files]
        main = next((a for a in artifacts if a["filename"] == "LanveDex.Service.exe"), artifacts[0])
        return {"ready": True, "channel": channel, "version": version, "dotnet_version": version,
                "filename": main["filename"], "url": main["url"], "sha256": main["sha256"], "artifacts": artifacts}

    def download(self, rel):
        parts = rel.split("/")
        if len(parts) != 2 or any(p in ("", ".", "..") for p in parts) or parts[1] == "version.txt":
            return self.send(404, {"error": "not found"})
        file = path_in("releases", *parts)
        if not os.path.isfile(file):
            return self.send(404, {"error": "not found"})
        with open(file, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    global DATA
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data", required=True)
    args = parser.parse_args()
    DATA = os.path.abspath(args.data)
    os.makedirs(path_in("queue"), exist_ok=True)
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print(f"Mission Control stand-in on http://{args.host}:{args.port} data={DATA}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
