#!/usr/bin/env python3
"""Stand-in for the UCM62XX exchange's HTTPS API, as ClassUMC calls it; not the real exchange.

Serves https://localhost:8089/api with a certificate for localhost that it makes at start, and
gets Mono to trust it (cert-sync --user). Actions: challenge, login (token = md5(challenge +
password)), pmsapi (cookie, token = md5(PMS API password); checkin, checkout, update and wakeup
on its own room table, answering with the room's data) and cdrapi (CSV: the header line of the CDR
file, then its records whose start is at or after startTime).

    python3 ucm_api.py --user fias --password fias --pms-password TEXT [--cdr FILE]
"""
import argparse, hashlib, http.server, json, os, secrets, ssl, subprocess, tempfile

args = argparse.ArgumentParser()
args.add_argument("--user", required=True)
args.add_argument("--password", required=True)
args.add_argument("--pms-password", required=True)
args.add_argument("--cdr")
args.add_argument("--port", type=int, default=8089)
args = args.parse_args()

challenges, cookies, rooms = {}, set(), {}


def md5(text):
    return hashlib.md5(text.encode("utf-8")).hexdigest()


def error(text):
    return {"status": -37, "response": {"error": text}}


def pmsapi(req):
    if req.get("cookie") not in cookies:
        return error("bad cookie")
    if req.get("token") != md5(args.pms_password):
        return error("bad PMS API token")
    (action, data), = req["data"].items()
    room = rooms.setdefault(data["room"], {"room": data["room"], "status": "checked out"})
    if action == "checkout":
        room.clear()
        room.update({"room": data["room"], "status": "checked out"})
    elif action in ("checkin", "update"):
        room.update({k: v for k, v in data.items() if v != "" or action == "checkin"})
        if action == "checkin":
            room["status"] = "checked in"
    elif action == "wakeup":
        room.update({k: v for k, v in data.items() if k.startswith("w_")})
    else:
        return error("unknown pmsapi action " + action)
    return {"status": 0, "response": {"room": room}}


def cdrapi(req):
    if req.get("cookie") not in cookies:
        return error("bad cookie")
    with open(args.cdr, encoding="utf-8") as f:
        lines = f.read().splitlines()
    start = lines[0].split(",").index("start")
    since = str(req.get("startTime", ""))[:19].replace("T", " ")
    return "".join(line + "\n" for line in lines[:1] + [l for l in lines[1:] if l.split(",")[start] >= since])


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api":
            self.send_error(404)
            return
        req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))["request"]
        action = req.get("action")
        if action == "challenge":
            challenges[req.get("user")] = secrets.token_hex(8)
            answer = {"status": 0, "response": {"challenge": challenges[req.get("user")]}}
        elif action == "login":
            challenge = challenges.pop(req.get("user"), None)
            if req.get("user") == args.user and challenge and req.get("token") == md5(challenge + args.password):
                cookie = secrets.token_hex(16)
                cookies.add(cookie)
                answer = {"status": 0, "response": {"cookie": cookie}}
            else:
                answer = error("login failed")
        elif action == "pmsapi":
            answer = pmsapi(req)
        elif action == "cdrapi":
            answer = cdrapi(req)
        else:
            answer = error("unknown action")
        body = (answer if isinstance(answer, str) else json.dumps(answer)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain" if isinstance(answer, str) else "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


folder = tempfile.mkdtemp()
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=localhost/O=UCM62XX stand-in " + secrets.token_hex(4),
                "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server = http.server.HTTPServer(("localhost", args.port), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("ready on https://localhost:%d/api" % args.port, flush=True)
server.serve_forever()
