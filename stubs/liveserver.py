#!/usr/bin/env python3
# Stand-in for the community's live-map web API (SL-Wide), used when running and testing the
# IxraNo client here. Standard library only, plus the `openssl` command line for update signatures.
# Everything it answers comes from the admins' data file plus the state built from the client's
# posts; that state lives in memory only and is gone when the server stops.
# Usage: python3 stubs/liveserver.py PORT [DATAFILE]   (DATAFILE defaults to liveserver.json here)
import base64, hashlib, json, os, re, secrets, string, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
KEY = os.path.join(HERE, "update-key.pem")
START = int(time.time())
FRESH = 30                  # a position older than this (seconds) is no longer shown
CODE_TTL = 600              # link codes are valid for 10 minutes
OUTDATED = "Diese Version ist veraltet – bitte aktualisieren."

lock = threading.Lock()
positions = {}              # lower-case name -> last telemetry post plus "t"
jobs = []                   # every jobs.php post: body fields plus name and time
events = []                 # every events.php post: body fields plus name and time
earned = {}                 # lower-case name -> {badge id: unix time}
codes = {}                  # link code -> {name, token, until}
sig_cache = {}              # update file path -> ((mtime_ns, size), update dict)
DATA, KEYINFO = {}, {}


class ApiError(Exception):
    def __init__(self, status, text): super().__init__(text); self.status = status


def low(s): return str(s or "").strip().lower()
def b64(b): return base64.b64encode(b).decode("ascii")
def int_b64(i): return b64(i.to_bytes((i.bit_length() + 7) // 8, "big"))
def num(v, default=0.0):
    try: return float(v) if v is not None else default
    except (TypeError, ValueError): return default


def version_tuple(v):
    return [int(p) for p in re.findall(r"\d+", str(v or ""))]


def older(v, minimum):
    a, b = version_tuple(v), version_tuple(minimum)
    n = max(len(a), len(b))
    return a + [0] * (n - len(a)) < b + [0] * (n - len(b))


def load(path):
    with open(path, encoding="utf-8") as f:
        data = json.load(f)

    def walk(o):  # relative times in the data file become unix seconds, once, at start
        if isinstance(o, dict):
            if "startInMinutes" in o: o["start"] = START + int(o["startInMinutes"] * 60)
            if "minutesAgo" in o: o["time"] = START - int(o["minutesAgo"] * 60)
            for v in o.values(): walk(v)
        elif isinstance(o, list):
            for v in o: walk(v)
    walk(data)
    for a in data.get("accounts", []):
        a["wallet"] = num(a.get("wallet"))
        a["verified"] = bool(a.get("verified"))   # true = linked before, e.g. on another PC
        a["token"] = None                          # clientToken the account is linked to now
    return data


def ensure_key():
    if not os.path.exists(KEY):
        subprocess.run(["openssl", "genrsa", "-out", KEY, "2048"], check=True, capture_output=True)
        os.chmod(KEY, 0o600)
    run = lambda *a: subprocess.run(["openssl", "rsa", "-in", KEY, "-noout", *a],
                                    check=True, capture_output=True, text=True).stdout
    n = int(run("-modulus").strip().split("=", 1)[1], 16)
    e = int(re.search(r"(?:publicExponent|Exponent):\s*(\d+)", run("-text")).group(1))
    return {"n": int_b64(n), "e": int_b64(e)}


def account(name):
    return next((a for a in DATA.get("accounts", []) if low(a.get("name")) == low(name)), None)


def company(acc):
    tag = acc and acc.get("company")
    return next((c for c in DATA.get("companies", []) if tag and low(c.get("tag")) == low(tag)), None)


def fresh_position(name):
    p = positions.get(low(name))
    return p if p and time.time() - p["t"] <= FRESH else None


def deliveries(name=None):
    return [j for j in jobs if j.get("type") == "delivered" and (name is None or low(j["name"]) == low(name))]


def badge_met(b, name):
    mine, rule, need = deliveries(name), b.get("rule"), num(b.get("min"), 1)
    if rule == "deliveries": return len(mine) >= need
    if rule == "km": return sum(num(j.get("km")) for j in mine) >= need
    if rule == "clean": return any(j.get("cleanPercent") is not None and num(j["cleanPercent"]) >= need for j in mine)
    if rule == "convoy": return sum(1 for j in mine if j.get("convoy") is True) >= need
    if rule == "nodamage": return sum(1 for j in mine if num(j.get("damage"), 1) < 0.01) >= need
    return False


def badge_out(b): return {"id": b["id"], "title": b.get("title"), "desc": b.get("desc")}


def update_info():
    u = DATA.get("update") or {}
    path = os.path.join(HERE, u.get("file") or "")
    if not u.get("file") or not os.path.isfile(path): return None
    st = os.stat(path)
    stamp = (st.st_mtime_ns, st.st_size)
    cached = sig_cache.get(path)
    if not cached or cached[0] != stamp:
        with open(path, "rb") as f: blob = f.read()
        sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", KEY], input=blob,
                             check=True, capture_output=True).stdout
        cached = (stamp, {"version": u.get("version"), "notes": u.get("notes"), "size": len(blob),
                          "sha256": hashlib.sha256(blob).hexdigest(), "signature": b64(sig),
                          "url": "updates/" + os.path.basename(path)})
        sig_cache[path] = cached
    return cached[1]


# ---------- routes ----------
def get_status(q):
    return {"serverName": DATA.get("serverName"), "sessionID": DATA.get("sessionId"),
            "serverRunning": bool(DATA.get("serverRunning", True)),
            "connectedPlayers": list(DATA.get("connectedPlayers", []))}


def get_positions(q):
    now = time.time()
    return [{k: p.get(k) for k in ("name", "x", "z", "speed", "cargo", "destination")}
            for p in positions.values() if now - p["t"] <= FRESH]


def get_jobs(q):
    name, limit = q.get("name"), int(num(q.get("limit"), 15))
    mine = sorted(deliveries(name) if name else deliveries(), key=lambda j: j["time"])[::-1]  # newest first
    keys = ("cargo", "from", "to", "time", "km", "damage", "cleanPercent", "revenue")
    return {"jobs": [{k: j.get(k) for k in keys} for j in mine[:max(0, limit)]]}


def get_drivers(q):
    if q.get("ranking"):
        now = time.localtime()
        table = {}
        for j in deliveries():
            t = time.localtime(j["time"])
            if (t.tm_year, t.tm_mon) != (now.tm_year, now.tm_mon): continue
            r = table.setdefault(low(j["name"]), {"name": j["name"], "km": 0.0, "jobs": 0})
            r["km"] += num(j.get("km")); r["jobs"] += 1
        rows = sorted(table.values(), key=lambda r: (-r["km"], -r["jobs"]))
        for r in rows: r["km"] = round(r["km"], 1)
        return {"ranking": rows}
    if q.get("name") is None: raise ApiError(400, "Name oder ranking=1 angeben.")
    got = earned.get(low(q["name"]), {})
    return {"achievements": [{"id": i, "time": t} for i, t in got.items()]}


def get_client(q):
    upd = update_info()
    ann = [{k: a.get(k) for k in ("id", "time", "text", "level", "by")} for a in DATA.get("announcements", [])]
    return {"announcements": ann,
            # the id carries the start time: every server start makes new events, so reminders fire again
            "schedule": [{"id": "%s-%d" % (e["id"], e["start"]), "start": e["start"], "title": e.get("title"),
                          "meet": e.get("meet"), "route": e.get("route")} for e in DATA.get("schedule", [])],
            "mods": [{k: m.get(k) for k in ("name", "file", "version", "workshopId") if m.get(k) is not None}
                     for m in DATA.get("mods", [])],
            "modOrder": [{k: m.get(k) for k in ("name", "version", "source")}
                         for m in sorted(DATA.get("modOrder", []), key=lambda m: num(m.get("order")))],
            "update": upd, "updateKey": dict(KEYINFO) if upd else None,
            "achievements": [badge_out(b) for b in DATA.get("badges", [])],
            "discordClientId": DATA.get("discordClientId")}


def post_telemetry(b):
    name = b["name"]
    p = {k: b.get(k) for k in ("x", "z", "heading", "speed", "speedLimit", "truck", "cargo",
                               "destination", "navKm", "navMin", "store")}
    p.update(name=name, t=time.time())
    positions[low(name)] = p
    players = {low(n) for n in DATA.get("connectedPlayers", [])}
    conv = DATA.get("convoy")
    if conv:
        leader = conv.get("leader")
        c = {"leader": leader, "isLeader": low(name) == low(leader), "warnKm": conv.get("warnKm", 3)}
        lp = fresh_position(leader)
        if lp and lp.get("x") is not None and lp.get("z") is not None: c.update(x=lp["x"], z=lp["z"])
        conv = c
    return {"statusApi": True, "onServer": low(name) in players, "convoy": conv}


def post_jobs(b):
    if b.get("type") not in ("delivered", "cancelled"): raise ApiError(400, "Unbekannter Auftragstyp.")
    name, now = b["name"], int(time.time())
    job = {k: v for k, v in b.items() if k not in ("sessionId", "clientToken", "version")}
    job.update(name=name, time=now)
    jobs.append(job)
    mine = earned.setdefault(low(name), {})
    new = []
    for badge in DATA.get("badges", []):
        if badge["id"] not in mine and badge_met(badge, name):
            mine[badge["id"]] = now; new.append(badge_out(badge))
    wallet = fee = None
    acc = account(name)
    if b["type"] == "delivered" and acc and acc["token"] and acc["token"] == b.get("clientToken"):
        comp, revenue = company(acc), num(b.get("revenue"))
        fee = round(revenue * num(comp.get("fee")) / 100, 2) if comp else 0
        wallet = round(revenue - fee, 2)
        acc["wallet"] = round(acc["wallet"] + wallet, 2)
        if comp: comp["balance"] = round(num(comp.get("balance")) + fee, 2)
    return {"achievements": new, "wallet": wallet, "vtcFee": fee}


def post_events(b):
    if b.get("type") not in ("fine", "toll", "ferry", "train", "refuel"):
        raise ApiError(400, "Unbekannter Ereignistyp.")
    ev = {k: v for k, v in b.items() if k not in ("sessionId", "clientToken", "version")}
    ev.update(name=b["name"], time=int(time.time()))
    events.append(ev)
    return {"ok": True}


def post_account(b):
    action, name, token = b.get("action"), b.get("name"), b.get("clientToken")
    acc = account(name)
    if action == "status":
        comp = company(acc)
        vtc, notices = None, []
        if comp:
            member = (comp.get("members") or {}).get(acc["name"], {})
            vtc = {"tag": comp.get("tag"), "name": comp.get("name"), "role": member.get("role"),
                   "rank": member.get("rank"), "myJobs": len(deliveries(name)), "fee": comp.get("fee"),
                   "members": sum(1 for a in DATA.get("accounts", []) if company(a) is comp),
                   "memberLimit": comp.get("memberLimit"), "balance": comp.get("balance"),
                   "truck": member.get("truck", comp.get("truck")),
                   "pendingApplications": comp.get("pendingApplications", 0),
                   "events": [{"id": "%s-%d" % (e["id"], e["start"]), "start": e["start"], "type": e.get("type"),
                               "title": e.get("title"), "meet": e.get("meet"), "route": e.get("route")}
                              for e in comp.get("events", [])]}
            notices = [{k: n.get(k) for k in ("id", "text", "time")} for n in comp.get("notices", [])]
        return {"account": {"exists": acc is not None, "verified": bool(acc and acc["verified"]),
                            "linked": bool(acc and acc["token"] and acc["token"] == token)},
                "wallet": acc["wallet"] if acc else None, "vtc": vtc, "notices": notices}
    if action == "linkcode":
        if not acc: raise ApiError(404, "Kein Konto mit diesem Namen – bitte zuerst auf der Webseite anlegen.")
        if not token: raise ApiError(400, "Das Programm hat kein Client-Token gesendet.")
        now = time.time()
        for c in [c for c, v in codes.items() if v["until"] < now]: del codes[c]
        code = "".join(secrets.choice(string.ascii_uppercase + string.digits) for _ in range(6))
        codes[code] = {"name": acc["name"], "token": token, "until": now + CODE_TTL}
        return {"code": code, "expiresIn": CODE_TTL}
    if action == "link":  # stands for the company web page where the user types the code
        code = re.sub(r"\s+", "", str(b.get("code") or "")).upper()
        entry = codes.get(code)
        if not entry or entry["until"] < time.time():
            raise ApiError(400, "Der Code ist unbekannt oder abgelaufen – bitte im Programm einen neuen anzeigen.")
        del codes[code]
        acc = account(entry["name"])
        acc["token"], acc["verified"] = entry["token"], True
        return {"ok": True, "name": acc["name"]}
    raise ApiError(400, "Unbekannte Aktion.")


GETS = {"status.php": get_status, "positions.php": get_positions, "jobs.php": get_jobs,
        "drivers.php": get_drivers, "client.php": get_client}
POSTS = {"telemetry.php": post_telemetry, "jobs.php": post_jobs, "events.php": post_events,
         "account.php": post_account}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args): pass

    def reply(self, status, obj=None, raw=None):
        body = raw if raw is not None else json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream" if raw is not None
                         else "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD": self.wfile.write(body)
        print("%s %s %d" % (self.command, self.path, status), flush=True)

    def handle_any(self):
        url = urlsplit(self.path)
        try:
            if "/updates/" in url.path and self.command == "GET":
                upd = (DATA.get("update") or {}).get("file")
                path = os.path.join(HERE, upd or "")
                if upd and url.path.rsplit("/", 1)[1] == os.path.basename(path) and os.path.isfile(path):
                    with open(path, "rb") as f: return self.reply(200, raw=f.read())
                raise ApiError(404, "Datei nicht gefunden.")
            route = url.path.rsplit("/api/", 1)[1] if "/api/" in url.path else None
            if self.command == "GET" and route in GETS:
                q = {k: v[0] for k, v in parse_qs(url.query).items()}
                with lock: res = GETS[route](q)
                return self.reply(200, res)
            if self.command == "POST" and route in POSTS:
                try:
                    b = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null")
                except ValueError: b = None
                if not isinstance(b, dict): raise ApiError(400, "Ungültige Anfrage: JSON-Objekt erwartet.")
                if not (route == "account.php" and b.get("action") == "link"):
                    if not str(b.get("name") or "").strip(): raise ApiError(400, "Kein Fahrername angegeben.")
                    if b.get("sessionId") != DATA.get("sessionId"):
                        raise ApiError(403, "Sitzungs-ID ungültig – bitte die aktuelle ID von der Live-Karte eintragen.")
                    if older(b.get("version"), DATA.get("minVersion", "0")): raise ApiError(426, OUTDATED)
                with lock: res = POSTS[route](b)
                return self.reply(200, res)
            if route in GETS or route in POSTS: raise ApiError(405, "Methode nicht erlaubt.")
            raise ApiError(404, "Unbekannte Adresse.")
        except ApiError as e:
            self.reply(e.status, {"error": str(e)})
        except Exception as e:  # keep serving; tell the client what went wrong
            self.reply(500, {"error": "Interner Fehler: %s" % e})

    do_GET = do_POST = do_HEAD = handle_any


def main():
    global DATA, KEYINFO
    if len(sys.argv) < 2 or not sys.argv[1].isdigit():
        sys.exit("Usage: python3 stubs/liveserver.py PORT [DATAFILE]")
    DATA = load(sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "liveserver.json"))
    KEYINFO = ensure_key()
    srv = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("liveserver on http://127.0.0.1:%s/ (sessionId %s)" % (sys.argv[1], DATA.get("sessionId")), flush=True)
    try: srv.serve_forever()
    except KeyboardInterrupt: pass


if __name__ == "__main__":
    main()
