#!/usr/bin/env python3
"""
STAND-IN for the LORVIMEX equipment portal (the web system behind https://equipment-portal.example).
It serves only the /api/v1 endpoints that QuickTest's PortalSyncService and the print agent's
PortalClient call: login.php, password-reset-request.php, lots.php, diagnostics.php and
print-agent.php, in JSON with camelCase names; an error is {"error": "..."} with a non-success
status. HTTPS only, because PortalClient refuses http and loopback addresses: setup.sh makes the
certificate for a host name that /etc/hosts points at 127.0.0.1.

The users and the waiting print jobs come from a data file that the tester writes (read again on
every request):
  {"users": [{"id": 7, "username": "tecnico", "email": "tecnico@lorvimex.test", "password": "...",
              "fullName": "...", "role": "tecnico"}],
   "jobs":  [{"id": 1, "kind": "asset" | "defect",
              "label": {"equipmentId": "...", "serialNumber": "...", "manufacturer": "...",
                        "model": "...", "defects": [{"name": "...", "detail": "..."}]}}]}
What it received goes into a state file, rewritten after every change and carried on when the
stand-in starts again: "tokens" (session token -> user), "resetRequests", "diagnostics" (each body
that diagnostics.php accepted), "jobs" (id -> status claimed/completed/failed, station, error) and
"stations" (name -> printers, lastError, lastAction, ...).

  sudo stubs/portal/setup.sh
  python3 stubs/portal/portal.py --data stubs/portal/sample-data.json --state /tmp/portal-state.json \
      --port 8443 --cert stubs/portal/certs/portal.lorvimex.test.crt --key stubs/portal/certs/portal.lorvimex.test.key
"""
import argparse
import json
import os
import secrets
import ssl
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

API = "/api/v1/"


class Portal:
    def __init__(self, data_path, state_path):
        self.data_path = data_path
        self.state_path = state_path
        self.lock = threading.Lock()
        # An existing state file is carried on, so sessions saved by QuickTest outlive a restart.
        self.state = {"tokens": {}, "resetRequests": [], "diagnostics": [], "jobs": {}, "stations": {}}
        if os.path.exists(state_path):
            with open(state_path, encoding="utf-8") as f:
                self.state.update(json.load(f))
        self.save()

    def data(self):
        with open(self.data_path, encoding="utf-8") as f:
            return json.load(f)

    def save(self):
        # Written beside and then renamed, so a reader never sees half a file.
        temporary = self.state_path + ".tmp"
        with open(temporary, "w", encoding="utf-8") as f:
            json.dump(self.state, f, ensure_ascii=False, indent=2)
        os.replace(temporary, self.state_path)

    def user_of(self, authorization):
        token = authorization[7:].strip() if authorization.lower().startswith("bearer ") else ""
        username = self.state["tokens"].get(token, {}).get("username")
        return next((u for u in self.data().get("users", []) if u["username"] == username), None)

    # Each handler answers (status, body) and runs under the lock.
    def login(self, body, _user):
        username, password = str(body.get("username") or "").strip(), body.get("password") or ""
        if not username or not password:
            return 400, {"error": "Informe usuário e senha."}
        user = next((u for u in self.data().get("users", [])
                     if u["username"].lower() == username.lower() and u["password"] == password), None)
        if user is None:
            return 401, {"error": "Usuário ou senha inválidos."}
        token = secrets.token_hex(24)
        self.state["tokens"][token] = {"username": user["username"], "at": now(),
                                       "client": body.get("clientName") or body.get("appName")}
        self.save()
        return 200, {"ok": True, "sessionToken": token,
                     "user": {k: user[k] for k in ("id", "username", "fullName", "role")}}

    def password_reset(self, body, _user):
        identity = str(body.get("identity") or "").strip()
        if not identity:
            return 400, {"error": "Informe o usuário ou e-mail."}
        user = next((u for u in self.data().get("users", [])
                     if identity.lower() in (u["username"].lower(), u.get("email", "").lower())), None)
        self.state["resetRequests"].append({"identity": identity, "username": user and user["username"], "at": now()})
        self.save()
        if user is None:
            return 404, {"error": "Usuário ou e-mail não encontrado."}
        return 200, {"ok": True, "message": "Solicitação registrada. O administrador do portal vai redefinir sua senha."}

    def lots(self, _body, _user):
        return 200, {"ok": True, "lots": self.data().get("lots", [])}

    def diagnostics(self, body, user):
        if not str(body.get("sessionId") or "").strip() or not str(body.get("serialNumber") or "").strip() \
                or not isinstance(body.get("tests"), list):
            return 400, {"error": "Diagnóstico inválido: sessionId, serialNumber e tests são obrigatórios."}
        self.state["diagnostics"].append({"receivedAt": now(), "username": user["username"], "diagnostic": body})
        self.save()
        return 200, {"ok": True, "id": len(self.state["diagnostics"])}

    def print_agent(self, body, user):
        action, station = body.get("action"), str(body.get("stationName") or "").strip()
        if action not in ("claim", "complete", "failed", "heartbeat") or not station:
            return 400, {"error": "Ação ou estação inválida."}
        record = self.state["stations"].setdefault(station, {})
        record.update({k: body[k] for k in ("machineName", "appVersion", "printers", "assetPrinterName", "defectPrinterName",
                                             "printerProfileKey", "supportsRawEpl", "lastError") if k in body})
        record.update({"username": user["username"], "lastAction": action, "lastSeen": now()})
        answer = (200, {"ok": True})
        if action == "claim":
            handed = self.state["jobs"]
            job = next((j for j in self.data().get("jobs", []) if str(j["id"]) not in handed), None)
            if job is not None:
                handed[str(job["id"])] = {"status": "claimed", "station": station, "claimedAt": now()}
            answer = (200, {"ok": True, "job": job, "message": None if job else "Nenhum trabalho na fila."})
        elif action in ("complete", "failed"):
            job = self.state["jobs"].get(str(body.get("jobId")))
            if job is None or job["station"] != station:
                answer = (404, {"error": "Trabalho não encontrado para esta estação."})
            else:
                job.update({"status": "completed" if action == "complete" else "failed",
                            "error": body.get("error"), "finishedAt": now()})
        self.save()
        return answer


def now():
    return datetime.now(timezone.utc).isoformat()


def make_handler(portal):
    routes = {("POST", "login.php"): (portal.login, False),
              ("POST", "password-reset-request.php"): (portal.password_reset, False),
              ("GET", "lots.php"): (portal.lots, True),
              ("POST", "diagnostics.php"): (portal.diagnostics, True),
              ("POST", "print-agent.php"): (portal.print_agent, True)}

    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def answer(self, status, body):
            raw = json.dumps(body, ensure_ascii=False).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(raw)))
            self.end_headers()
            self.wfile.write(raw)

        def read_body(self):
            # .NET's JsonContent has no length of its own, so its body comes chunked.
            if "chunked" not in (self.headers.get("Transfer-Encoding") or "").lower():
                return self.rfile.read(int(self.headers.get("Content-Length") or 0))
            raw = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return raw
                raw += self.rfile.read(size)
                self.rfile.readline()

        def handle_api(self, method):
            path = self.path.split("?", 1)[0]
            route = routes.get((method, path[len(API):])) if path.startswith(API) else None
            raw = self.read_body()
            if route is None:
                return self.answer(404, {"error": "Endpoint não encontrado."})
            try:
                body = json.loads(raw) if raw else {}
                if not isinstance(body, dict):
                    raise ValueError
            except ValueError:
                return self.answer(400, {"error": "JSON inválido."})
            handler, needs_token = route
            with portal.lock:
                user = portal.user_of(self.headers.get("Authorization") or "") if needs_token else None
                if needs_token and user is None:
                    return self.answer(401, {"error": "Sessão inválida ou expirada. Entre novamente."})
                self.answer(*handler(body, user))

        def do_GET(self):
            self.handle_api("GET")

        def do_POST(self):
            self.handle_api("POST")

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the LORVIMEX portal's /api/v1.")
    parser.add_argument("--data", required=True, help="users and waiting jobs (JSON, written by the tester)")
    parser.add_argument("--state", required=True, help="what the portal received (JSON, rewritten on every change)")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    args = parser.parse_args()

    server = ThreadingHTTPServer((args.host, args.port), make_handler(Portal(args.data, args.state)))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    # The handshake runs in the request's own thread, so a slow client can't hold up accept().
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print(f"portal stand-in listening on https://{args.host}:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
