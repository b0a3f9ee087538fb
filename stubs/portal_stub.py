#!/usr/bin/env python3
"""A local stand-in for the vendor's portal API, for tests and tries on this machine only.

It answers the paths the program's client calls (src/Services/DorreviaPosApiClient.cs,
CatalogSyncService.cs, ...): sign-in is a plain user store kept per licence key, and the licence
server ALWAYS refuses (auth/verify.php answers ok:false, api/license_check.php a 403). Backups,
catalog rows, bill payloads and sync reports are kept under --data.

    python3 stubs/portal_stub.py --port 18080 --data /tmp/portal-data
    BILLINGAPP_PORTAL_URL=http://127.0.0.1:18080   # points the program at it

--port 0 picks a free port. The first line printed is the base URL. Files the stand-in keeps in
--data and reads on every call: schedule.json (the backup schedule), sync_options.json
(allow_replace_server_catalog) and, when present, shop.json (shop_name, shop_address, shop_phone).
Python 3 standard library only.
"""
import argparse, datetime, hashlib, json, os, re, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATA = "."
LOCK = threading.Lock()
TABLE_KEYS = {  # how stored catalog rows are matched, as the client matches them
    "categories": lambda r: str(r.get("category_name", "")).strip().lower(),
    "products": lambda r: str(r.get("barcode") or r.get("product_id", "")).strip(),
    "special_price_types": lambda r: str(r.get("code", "")).strip().lower(),
    "product_special_prices": lambda r: "%s:%s" % (r.get("product_barcode") or r.get("product_id"),
                                                   str(r.get("special_price_type_code", "")).lower()),
}


class Refused(Exception):
    def __init__(self, status, error):
        super().__init__(error)
        self.status, self.error = status, error


def now():
    return datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%d %H:%M:%S")


def path(*parts):
    return os.path.join(DATA, *parts)


def load(name, default):
    try:
        with open(path(name), encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return default


def save(name, value):
    os.makedirs(os.path.dirname(path(name)), exist_ok=True)
    with open(path(name), "w", encoding="utf-8") as f:
        json.dump(value, f, indent=1)


def pw_hash(password):
    return hashlib.sha256(password.encode("utf-8")).hexdigest()


def folder_of(licence):
    return re.sub(r"[^A-Za-z0-9_-]+", "-", licence).strip("-") or "shop"


def safe_name(name):
    name = os.path.basename(name.replace("\\", "/"))
    if name in ("", ".", ".."):
        raise Refused(400, "Bad file name.")
    return name


def multipart_file(handler, body, field):
    """The bytes and file name of one multipart/form-data field, byte for byte."""
    m = re.search(r'boundary="?([^";]+)"?', handler.headers.get("Content-Type", ""))
    if not m:
        raise Refused(400, "Expected multipart/form-data.")
    for part in body.split(b"--" + m.group(1).encode())[1:-1]:
        head, _, content = part[2:].partition(b"\r\n\r\n")
        head = head.decode("utf-8", "replace")
        if re.search(r'\bname="?%s"?(;|\s|$)' % re.escape(field), head):
            fn = re.search(r'filename="?([^";\r\n]+)"?', head)
            return content[:-2], safe_name(fn.group(1) if fn else field)
    raise Refused(400, "Missing file field '%s'." % field)


class Portal:
    """One method per path; each returns the JSON answer (ok:true added) or raises Refused."""

    def __init__(self, handler, body):
        self.h, self.raw = handler, body
        ctype = handler.headers.get("Content-Type", "")
        self.json = json.loads(body or b"{}") if "json" in ctype else {}

    def header(self, name):
        return (self.h.headers.get("X-Dorrevia-" + name) or "").strip()

    def licence(self):
        """The licence of the data calls: key and secret headers must match a registered licence."""
        key, secret = self.header("License"), self.header("Secret")
        lic = load("licences.json", {}).get(key)
        if not key or lic is None or lic["secret"] != secret:
            raise Refused(401, "Unknown licence key or wrong API secret.")
        if self.header("Machine-Id"):
            self.remember_machine(self.header("Machine-Id"), key)
        return key

    @staticmethod
    def remember_machine(machine_id, key):
        machines = load("machines.json", {})
        machines[machine_id] = key
        save("machines.json", machines)

    def user(self, key, username, password):
        lic = load("licences.json", {}).get(key)
        u = lic and lic["users"].get(username)
        if not u or u["password"] != pw_hash(password):
            raise Refused(401, "Invalid licence key, username or password.")
        return u

    # --- sign-in -------------------------------------------------------------------------------
    def auth_register(self):
        key, secret = self.header("License"), self.header("Secret")
        b = self.json
        if not key or not secret:
            raise Refused(400, "Licence key and API secret headers are required.")
        if not b.get("username") or not b.get("password"):
            raise Refused(400, "Username and password are required.")
        licences = load("licences.json", {})
        lic = licences.setdefault(key, {"secret": secret, "users": {}})
        if lic["secret"] != secret:
            raise Refused(401, "API secret does not match this licence key.")
        if b["username"] in lic["users"]:
            raise Refused(409, "Username already exists for this licence.")
        role = b.get("role") or "Admin"
        lic["users"][b["username"]] = {"password": pw_hash(b["password"]), "role": role}
        save("licences.json", licences)
        return {"message": "Registration successful. You can sign in now.", "role_name": role, "is_approved": True}

    def auth_login(self):
        b = self.json
        u = self.user(b.get("license_key", ""), b.get("username", ""), b.get("password", ""))
        if b.get("machine_id"):
            self.remember_machine(b["machine_id"], b["license_key"])
        expires = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(hours=12)
        return {"session_token": secrets.token_hex(16), "expires_at": expires.strftime("%Y-%m-%d %H:%M:%S"),
                "role": u["role"], **load("shop.json", {})}

    def auth_change_password(self):
        b = self.json
        self.user(b.get("license_key", ""), b.get("username", ""), b.get("current_password", ""))
        if not b.get("new_password"):
            raise Refused(400, "New password is required.")
        licences = load("licences.json", {})
        licences[b["license_key"]]["users"][b["username"]]["password"] = pw_hash(b["new_password"])
        save("licences.json", licences)
        return {"message": "Password changed."}

    def auth_recover_installation(self):
        key = load("machines.json", {}).get(self.json.get("machine_id", ""))
        if key is None:
            raise Refused(404, "No installation is registered for this machine.")
        return {"license_key": key, "api_secret": load("licences.json", {})[key]["secret"], **load("shop.json", {})}

    # --- licence server: always refuses ----------------------------------------------------------
    def auth_verify(self):
        raise Refused(401, "Subscription not active: the local portal stand-in refuses every licence check.")

    def api_license_check(self):
        raise Refused(403, "License check refused by the local portal stand-in.")

    # --- backups ---------------------------------------------------------------------------------
    def backup_get_schedule(self):
        key = self.licence()
        return {"installation_id": list(load("licences.json", {})).index(key) + 1,
                "shop_label": load("shop.json", {}).get("shop_name") or key,
                "schedule": load("schedule.json", {})}

    def backup_upload(self):
        folder = folder_of(self.licence())
        data, name = multipart_file(self.h, self.raw, "backup_file")
        os.makedirs(path("backups", folder), exist_ok=True)
        with open(path("backups", folder, name), "wb") as f:
            f.write(data)
        return {"saved_path": "backups/%s/%s" % (folder, name)}

    def backup_list(self):
        folder = folder_of(self.licence())
        d = path("backups", folder)
        names = sorted(os.listdir(d), key=lambda n: -os.path.getmtime(os.path.join(d, n))) if os.path.isdir(d) else []
        files = [{"file_name": n, "relative_path": n, "size_bytes": os.path.getsize(os.path.join(d, n)),
                  "backup_date": datetime.datetime.fromtimestamp(os.path.getmtime(os.path.join(d, n)),
                                                                 datetime.timezone.utc).strftime("%Y-%m-%d %H:%M:%S"),
                  "shop_folder": folder} for n in names]
        return {"files": files, "shop_slug": folder, "backup_folder_name": folder, "searched_dirs": ["backups/" + folder]}

    def backup_download(self):
        folder = folder_of(self.licence())
        if self.json.get("shop_folder", folder) != folder:
            raise Refused(403, "That backup folder belongs to another licence.")
        rel = self.json.get("relative_path", "")
        if safe_name(rel) != rel or not os.path.isfile(path("backups", folder, rel)):
            raise Refused(404, "Backup file not found.")
        with open(path("backups", folder, rel), "rb") as f:
            return f.read()

    # --- bills and sync reports ------------------------------------------------------------------
    def bills_register(self):
        key = self.licence()
        if not self.json.get("invoice_number"):
            raise Refused(400, "invoice_number is required.")
        token = secrets.token_urlsafe(16)
        save(os.path.join("bills", token + ".json"), {"licence": key, "created_at": now(), **self.json})
        return {"token": token}

    def sync_upload_sync_report(self):
        folder = folder_of(self.licence())
        data, name = multipart_file(self.h, self.raw, "report_file")
        os.makedirs(path("sync_reports", folder), exist_ok=True)
        with open(path("sync_reports", folder, name), "wb") as f:
            f.write(data)
        return {"saved_path": "sync_reports/%s/%s" % (folder, name)}

    # --- catalog, kept per category slug ---------------------------------------------------------
    def slug(self):
        slug = str(self.json.get("category_slug", "")).strip()
        if not re.fullmatch(r"[A-Za-z0-9_-]+", slug):
            raise Refused(400, "category_slug is required.")
        return os.path.join("catalog", slug + ".json")

    def sync_get_installation_sync_options(self):
        self.licence()
        return load("sync_options.json", {})

    def sync_get_catalog_changes(self):
        self.licence()
        since = str(self.json.get("updated_since_utc") or "1970-01-01 00:00:00")
        catalog = load(self.slug(), {})
        return {"server_time": now(),
                "tables": {t: [r for r in catalog.get(t, []) if r["last_updated"] >= since] for t in TABLE_KEYS}}

    def sync_upload_catalog(self):
        self.licence()
        name, stamp, tables = self.slug(), now(), self.json.get("tables") or {}
        catalog, applied = load(name, {}), {}
        for t, key in TABLE_KEYS.items():
            rows = {key(r): r for r in catalog.get(t, [])}
            for r in tables.get(t) or []:
                rows[key(r)] = {**r, "last_updated": stamp}
            catalog[t] = list(rows.values())
            applied[t] = len(tables.get(t) or [])
        save(name, catalog)
        return {"applied": applied, "skipped": [], "server_time": stamp}

    def sync_purge_tenant_catalog(self):
        self.licence()
        if load("sync_options.json", {}).get("allow_replace_server_catalog") != 1:
            raise Refused(403, "Replace server catalog is not enabled for this licence.")
        if self.json.get("confirm") is not True:
            raise Refused(400, "confirm must be true.")
        name = self.slug()
        catalog = load(name, {})
        if os.path.exists(path(name)):
            os.remove(path(name))
        return {"deleted": {t: len(catalog.get(t, [])) for t in ("categories", "products", "product_special_prices")}}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers "Expect: 100-continue", which .NET sends with a POST
    quiet = False

    def send(self, status, body, ctype="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                body += self.rfile.read(size)
                self.rfile.readline()
                if size == 0:
                    return body
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        body = self.read_body()
        m = re.fullmatch(r"/(?:.*/)?(auth|api|backup|bills|sync)/(\w+)\.php", urlparse(self.path).path)
        method = getattr(Portal, "%s_%s" % m.groups(), None) if m else None
        if method is None:
            return self.send(404, {"ok": False, "error": "Unknown endpoint " + self.path})
        try:
            with LOCK:
                answer = method(Portal(self, body))
        except Refused as r:
            return self.send(r.status, {"ok": False, "error": r.error})
        except (ValueError, KeyError, TypeError, AttributeError) as e:
            return self.send(400, {"ok": False, "error": "Bad request: %s" % e})
        if isinstance(answer, bytes):
            return self.send(200, answer, "application/octet-stream")
        self.send(200, {"ok": True, **answer})

    def do_GET(self):
        """The bill link the program shares: bills/view.php?token=... shows the stored bill."""
        url = urlparse(self.path)
        token = parse_qs(url.query).get("token", [""])[0]
        bill = load(os.path.join("bills", token + ".json"), None) \
            if url.path.endswith("/bills/view.php") and re.fullmatch(r"[\w-]+", token) else None
        self.send(404, {"ok": False, "error": "Bill not found."}) if bill is None else self.send(200, bill)

    def log_message(self, fmt, *args):
        if not self.quiet:
            super().log_message(fmt, *args)


class Server(ThreadingHTTPServer):
    def handle_error(self, request, client_address):
        if not isinstance(sys.exc_info()[1], ConnectionError):  # a client that hung up is no error
            super().handle_error(request, client_address)


def main():
    global DATA
    p = argparse.ArgumentParser(description="Local stand-in for the vendor's portal API.")
    p.add_argument("--port", type=int, default=18080)
    p.add_argument("--data", required=True, help="folder for the stand-in's JSON state and stored files")
    p.add_argument("--quiet", action="store_true", help="do not log requests")
    a = p.parse_args()
    DATA = os.path.abspath(a.data)
    os.makedirs(DATA, exist_ok=True)
    if not os.path.exists(path("schedule.json")):
        save("schedule.json", {"is_enabled": False, "destination": "local", "frequency": "daily",
                               "run_at_time": "02:00:00", "run_weekday": None,
                               "timezone_name": "Asia/Kolkata", "retention_days": 30})
    if not os.path.exists(path("sync_options.json")):
        save("sync_options.json", {"allow_replace_server_catalog": 0})
    Handler.quiet = a.quiet
    server = Server(("127.0.0.1", a.port), Handler)
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
