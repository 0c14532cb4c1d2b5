#!/usr/bin/env python3
"""Stand-in for the management cloud and update server QuietGuard talks to (standard library only, 127.0.0.1 only,
state in memory).

Agent side:   POST /api/register, POST /api/heartbeat, POST /api/revoke, GET /release.json, GET /QuietGuard-Remote.exe
Console side: POST /console/codes {account}, POST /console/features {deviceId, features},
              POST /console/approval {deviceId, allowed}, POST /console/sessions {deviceId}, GET /console/devices

Usage: server.py [--port N] [--releases FOLDER]   (prints "listening http://127.0.0.1:PORT" once ready)
"""
import argparse, base64, hashlib, hmac, json, os, secrets, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()
codes = {}      # code -> {"account", "used"}
devices = {}    # deviceId -> registration, heartbeat and log bookkeeping
sessions = {}   # session id -> {"deviceId", "state": requested | active | denied | ended}
releases = None


def fingerprint(device_id, key):
    credential = device_id + key
    return base64.b64encode(hashlib.sha256(("QuietGuard:diagnostics:v1:" + credential).encode()).digest()).decode()


def register(body):
    code, support = str(body.get("code", "")), bool(body.get("support"))
    name = str(body.get("name", "")).strip()
    entry = codes.get(code)
    if entry is None or entry["used"]:
        return 400, {"message": "등록 코드가 올바르지 않거나 이미 사용됐습니다."}
    if not name:
        return 400, {"message": "PC 이름이 없습니다."}
    entry["used"] = True
    device_id, key = str(uuid.uuid4()), secrets.token_hex(32)
    devices[device_id] = {"deviceId": device_id, "key": key, "name": name, "account": entry["account"], "support": support,
                          "authorized": True, "revoked": False, "heartbeats": 0, "lastHeartbeat": None, "logs": {},
                          "features": None, "appliedRevision": 0}
    return 200, {"deviceId": device_id, "deviceKey": key, "label": name, "account": entry["account"]}


def device_for(body):
    device = devices.get(str(body.get("deviceId", "")))
    if device is None or device["revoked"] or not hmac.compare_digest(device["key"], str(body.get("deviceKey", ""))):
        return None
    return device


def heartbeat(body):
    device = device_for(body)
    if device is None:
        return 401, {"message": "unknown device"}
    device["heartbeats"] += 1
    device["lastHeartbeat"] = time.time()
    device["appliedRevision"] = int(body.get("featuresAppliedRevision") or 0)
    refused = body.get("sessionDenied")
    if refused in sessions and sessions[refused]["deviceId"] == device["deviceId"]:
        sessions[refused]["state"] = "denied"
    remote = body.get("remote") or {}
    for sid, session in sessions.items():
        if session["deviceId"] != device["deviceId"]:
            continue
        if remote.get("session") == sid and remote.get("active"):
            session["state"] = "active"
        elif session["state"] == "active":
            session["state"] = "ended"
    ack = []
    logs = body.get("logs") or []
    if logs and hmac.compare_digest(str(body.get("logFingerprint", "")), fingerprint(device["deviceId"], device["key"])):
        for item in logs:
            if isinstance(item, dict) and item.get("eid"):
                device["logs"][item["eid"]] = item
                ack.append(item["eid"])
    reply = {"authorized": device["authorized"], "logAck": ack}
    if device["authorized"]:
        features = device["features"]
        if features and not device["support"] and features["revision"] > device["appliedRevision"]:
            reply["featureUpdate"] = features
        for sid, session in sessions.items():
            if session["deviceId"] == device["deviceId"] and session["state"] == "requested":
                reply["session"] = {"id": sid}
                break
    return 200, reply


def console(path, body):
    if path == "/console/codes":
        code = "%06d" % secrets.randbelow(1000000)
        while code in codes:
            code = "%06d" % secrets.randbelow(1000000)
        codes[code] = {"account": str(body.get("account") or "technician"), "used": False}
        return 200, {"code": code}
    device = devices.get(str(body.get("deviceId", "")))
    if device is None:
        return 404, {"message": "unknown device"}
    if path == "/console/features":
        revision = (device["features"] or {"revision": 0})["revision"] + 1
        device["features"] = {"revision": revision, "features": body.get("features") or {}}
        return 200, {"revision": revision}
    if path == "/console/approval":
        device["authorized"] = bool(body.get("allowed"))
        return 200, {"authorized": device["authorized"]}
    if path == "/console/sessions":
        sid = str(uuid.uuid4())
        sessions[sid] = {"deviceId": device["deviceId"], "state": "requested"}
        return 200, {"id": sid}
    return 404, {"message": "not found"}


def listing():
    result = []
    for device in devices.values():
        view = {k: v for k, v in device.items() if k not in ("key", "logs")}
        view["logsReceived"] = len(device["logs"])
        view["logEvents"] = sorted({item.get("event") for item in device["logs"].values()})
        view["sessions"] = {sid: s["state"] for sid, s in sessions.items() if s["deviceId"] == device["deviceId"]}
        result.append(view)
    return result


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def send(self, status, data, kind="application/json"):
        payload = data if isinstance(data, bytes) else json.dumps(data, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def do_GET(self):
        if self.path == "/console/devices":
            with lock:
                return self.send(200, listing())
        name = {"/release.json": "release.json", "/QuietGuard-Remote.exe": "QuietGuard-Remote.exe"}.get(self.path)
        if name and releases and os.path.isfile(os.path.join(releases, name)):
            with open(os.path.join(releases, name), "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        self.send(404, {"message": "not found"})

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            if not isinstance(body, dict):
                raise ValueError
        except ValueError:
            return self.send(400, {"message": "bad request"})
        with lock:
            if self.path == "/api/register":
                status, reply = register(body)
            elif self.path == "/api/heartbeat":
                status, reply = heartbeat(body)
            elif self.path == "/api/revoke":
                device = device_for(body)
                status, reply = (401, {"message": "unknown device"}) if device is None else (200, {})
                if device is not None:
                    device["revoked"] = True
            elif self.path.startswith("/console/"):
                status, reply = console(self.path, body)
            else:
                status, reply = 404, {"message": "not found"}
        self.send(status, reply)


def main():
    global releases
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--releases")
    args = parser.parse_args()
    releases = args.releases
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
