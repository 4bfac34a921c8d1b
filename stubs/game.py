#!/usr/bin/env python3
# Stand-in for the game (Euro Truck Simulator 2 with its scs-telemetry plugin) when running here:
# no Windows, no shared memory. It lays out a game folder, profile and mods, runs a process named
# eurotrucks2 and writes the telemetry file the client reads through IXRANO_FAKE_TELEMETRY.
# Usage: python3 stubs/game.py RUNDIR [--leader URL NAME SESSIONID] [--no-workshop]
# Env:   IXRANO_FAKE_TELEMETRY = telemetry file to write (required); HOME = documents folder.
import ctypes, json, math, os, shutil, signal, struct, subprocess, sys, threading, time, urllib.request, zipfile

VIEW_SIZE, LOOP = 4400, 180
HEADING = 0.125                                   # plugin heading, 0..1 turns
DIR = (-math.sin(HEADING * 2 * math.pi), -math.cos(HEADING * 2 * math.pi))
JOBS = {1: dict(cargo="Baustahl", src="Berlin", srcc="Stahlwerk", dst="Hamburg", dstc="Hafen", income=4200, km=290, start=6, end=140),
        2: dict(cargo="Kühlware", src="Hamburg", srcc="Hafen", dst="Bremen", dstc="Lager", income=1800, km=120, start=150, end=210)}
# (start second, label, speed km/h, job, event) – the loop is LOOP seconds long
SEG = [(0, "Stehen, kein Auftrag", 0, 0, None),
       (6, "Auftrag 1 angenommen: Baustahl Berlin/Stahlwerk → Hamburg/Hafen, 80 km/h (Limit 80)", 80, 1, None),
       (20, "Strafe: speeding, 350", 80, 1, "fine"),
       (23, "Auftrag 1, 80 km/h", 80, 1, None),
       (32, "Maut: 45", 0, 1, "toll"),
       (35, "Auftrag 1, 80 km/h", 80, 1, None),
       (44, "Fähre Calais → Dover: 260", 0, 1, "ferry"),
       (47, "Auftrag 1, 80 km/h", 80, 1, None),
       (56, "Zug Calais → Folkestone: 410", 0, 1, "train"),
       (59, "Auftrag 1, 80 km/h", 80, 1, None),
       (68, "Tanken bezahlt: 600 L, Tank voll", 0, 1, "refuel"),
       (71, "Auftrag 1, 80 km/h", 80, 1, None),
       (80, "Zu schnell: 100 km/h bei Limit 80", 100, 1, None),
       (95, "Auftrag 1, 80 km/h", 80, 1, None),
       (124, "Ruhepause (Stehen)", 0, 1, None),
       (130, "Auftrag 1, 80 km/h, Pausenzähler zurückgesetzt", 80, 1, None),
       (140, "Auftrag 1 abgeliefert: Erlös 4350, 291.5 km, Schaden 3 %", 0, 1, "delivered"),
       (144, "Stehen, kein Auftrag", 0, 0, None),
       (150, "Auftrag 2 angenommen: Kühlware Hamburg/Hafen → Bremen/Lager, 80 km/h", 80, 2, None),
       (162, "Auftrag 2 abgebrochen: Strafe 900", 0, 2, "cancelled"),
       (166, "Stehen, kein Auftrag", 0, 0, None),
       (170, "Spiel pausiert", 0, 0, "paused"),
       (176, "Stehen, kein Auftrag", 0, 0, None)]
FLAG = dict(onjob=0, finished=1, cancelled=2, delivered=3, fine=4, toll=5, ferry=6, train=7, refuel=8, refuelpayed=9)


def zip_mod(path, version):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with zipfile.ZipFile(path, "w") as z:
        z.writestr("manifest.sii", 'SiiNunit\n{\nmod_package : .package_name\n{\n    package_version: "%s"\n'
                   '    display_name: "%s"\n    author: "SL-Wide"\n}\n}\n' % (version, os.path.basename(path)))


def setup(rundir, workshop):
    game = os.path.join(rundir, "steamapps", "common", "Euro Truck Simulator 2")
    os.makedirs(os.path.join(game, "bin", "win_x64"), exist_ok=True)
    open(os.path.join(game, "bin", "win_x64", "eurotrucks2.exe"), "wb").close()
    pe = bytearray(512)                           # MZ, e_lfanew = 0x40, "PE\0\0", machine x64, DLL
    pe[0:2] = b"MZ"; pe[0x3C:0x40] = struct.pack("<i", 0x40)
    pe[0x40:0x58] = b"PE\0\0" + struct.pack("<HHIIIHH", 0x8664, 0, 0, 0, 0, 0, 0x2022)
    with open(os.path.join(rundir, "scs-telemetry.dll"), "wb") as f: f.write(pe)
    docs = os.path.join(os.environ["HOME"], "Euro Truck Simulator 2")
    prof = os.path.join(docs, "profiles", "Fahrer Max".encode("utf-8").hex().upper())
    os.makedirs(prof, exist_ok=True)
    with open(os.path.join(prof, "profile.sii"), "w", encoding="utf-8") as f:
        f.write('SiiNunit\n{\nuser_profile : _nameless.profile {\n profile_name: "Fahrer Max"\n company_name: "SL-Wide"\n}\n}\n')
    zip_mod(os.path.join(docs, "mod", "slwide_map.scs"), "1.4")
    zip_mod(os.path.join(docs, "mod", "slwide_traffic.scs"), "1.9")
    ws = os.path.join(rundir, "steamapps", "workshop", "content", "227300", "2890001", "convoy_paint.scs")
    if workshop: zip_mod(ws, "1.0")
    elif os.path.exists(ws): os.remove(ws)
    exe = os.path.join(rundir, "bin", "eurotrucks2")
    os.makedirs(os.path.dirname(exe), exist_ok=True)
    shutil.copyfile("/bin/sleep", exe + ".new"); os.chmod(exe + ".new", 0o755)  # a copy: Mono matches the real name
    os.replace(exe + ".new", exe)                 # replacing works even while an old copy still runs
    return game, exe


def state(t):
    """Everything for second t of the loop except what accumulates (time, minute, position)."""
    seg = [s for s in SEG if s[0] <= t][-1]
    _, label, kmh, job, ev = seg
    j = JOBS.get(job)
    s = dict(label=label, kmh=kmh, paused=ev == "paused", job=job, ev=ev, flags=set(), j=j)
    if job: s["flags"].add("onjob")
    if ev in ("delivered", "cancelled"): s["flags"] |= {"finished", ev}
    elif ev in ("fine", "toll", "ferry", "train", "refuel"): s["flags"].add(ev)
    if ev == "refuel": s["flags"].add("refuelpayed")
    s["progress"] = min(1.0, (t - j["start"]) / (j["end"] - j["start"])) if j else 0
    s["nav_m"] = j["km"] * 1000 * (1 - s["progress"]) if j and "finished" not in s["flags"] else 0.0
    s["fuel"] = 380 - 4 * max(0, t - 6) if t < 68 else 1400 - 1.5 * (t - 68)   # < 15 % from ~49 s until the refuel
    s["rest"] = 110 - t if t < 130 else 790 - t                                # due (<= 0) from 110 s to 130 s
    s["far"] = 96 <= t < 116                                                   # leader 4.5 km ahead
    return s


def frame(s, st):
    b = bytearray(VIEW_SIZE)
    put = lambda fmt, off, v: struct.pack_into("<" + fmt, b, off, v)
    def text(off, v, size=64): b[off:off + size] = v.encode("utf-8")[:size - 1].ljust(size, b"\0")
    j, ev = s["j"], s["ev"]
    put("I", 0, 1); put("I", 4, 1 if s["paused"] else 0); put("Q", 8, st["us"]); put("I", 40, 12)
    put("I", 52, 1); put("I", 64, int(st["minute"])); put("I", 100, j["km"] if j else 0)
    put("i", 500, s["rest"]); put("i", 640, 15000); put("f", 704, 1400.0); put("f", 948, s["kmh"] / 3.6)
    put("f", 1000, s["fuel"]); put("f", 1008, s["fuel"] / 0.35)
    put("f", 1060, s["nav_m"]); put("f", 1064, s["nav_m"] / (75 / 3.6)); put("f", 1068, 80 / 3.6)
    if j: put("f", 1456, 0.03 * s["progress"]); put("f", 1460, (291.5 if s["job"] == 1 else 35.0) * s["progress"])
    if ev == "refuel": put("f", 1464, 600.0)
    put("d", 2200, st["x"]); put("d", 2208, 42.0); put("d", 2216, st["z"]); put("d", 2224, HEADING)
    text(2364, "Scania"); text(2492, "S 730")
    if j:
        text(2620, j["cargo"]); text(2748, j["dst"]); text(2876, j["dstc"]); text(3004, j["src"]); text(3132, j["srcc"])
        put("Q", 4000, j["income"])
    if ev == "fine": text(3436, "speeding", 32); put("q", 4216, 350)
    if ev == "toll": put("q", 4224, 45)
    if ev == "ferry": text(3468, "Calais"); text(3532, "Dover"); put("q", 4232, 260)
    if ev == "train": text(3724, "Calais"); text(3788, "Folkestone"); put("q", 4240, 410)
    if ev == "cancelled": put("q", 4200, 900)
    if ev == "delivered": put("q", 4208, 4350)
    for name in s["flags"]: b[4300 + FLAG[name]] = 1
    return bytes(b)


def leader_loop(url, name, session, shared):
    while True:
        s, st = shared.get("s"), shared.get("st")
        if s:
            d = 4500 if s["far"] else 1500
            body = dict(name=name, sessionId=session, version="2.3.2", clientToken="leader-stand-in",
                        x=round(st["x"] + d * DIR[0], 2), z=round(st["z"] + d * DIR[1], 2), heading=HEADING,
                        speed=s["kmh"], speedLimit=80, truck="Volvo FH16", cargo="Maschinenteile", destination="Hamburg",
                        navKm=round(max(0, s["nav_m"] - d) / 1000, 1) or None, store=False)
            body["navMin"] = round(body["navKm"] / 75 * 60) if body["navKm"] else None
            try:
                req = urllib.request.Request(url.rstrip("/") + "/api/telemetry.php", json.dumps(body).encode("utf-8"),
                                             {"Content-Type": "application/json"})
                urllib.request.urlopen(req, timeout=3).read()
            except Exception:
                pass
        time.sleep(2)


def main():
    args = sys.argv[1:]
    path = os.environ.get("IXRANO_FAKE_TELEMETRY")
    leader = args[args.index("--leader") + 1:args.index("--leader") + 4] if "--leader" in args else None
    if not args or not path or (leader is not None and len(leader) < 3):
        sys.exit("usage: IXRANO_FAKE_TELEMETRY=FILE python3 stubs/game.py RUNDIR [--leader URL NAME SESSIONID] [--no-workshop]")
    rundir = os.path.abspath(args[0])
    game, exe = setup(rundir, "--no-workshop" not in args)
    print(game, flush=True)
    for sig in (signal.SIGTERM, signal.SIGINT, signal.SIGHUP): signal.signal(sig, lambda *a: sys.exit(0))
    libc = ctypes.CDLL(None)                      # PR_SET_PDEATHSIG: the child dies with us even on SIGKILL
    proc = subprocess.Popen([exe, "infinity"], preexec_fn=lambda: libc.prctl(1, signal.SIGTERM))
    os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
    tmp = "%s.%d.tmp" % (path, os.getpid())
    shared, st = {}, dict(us=0, minute=1440 + 8 * 60, x=-5200.0, z=-8700.0)
    if leader:
        threading.Thread(target=leader_loop, args=(*leader, shared), daemon=True).start()
    try:
        start = last = time.monotonic(); label = None
        while True:
            now = time.monotonic(); dt = now - last; last = now
            t = int(now - start) % LOOP
            s = state(t)
            st["us"] = int((now - start) * 1e6) + 1
            if not s["paused"]: st["minute"] += dt
            st["x"] += DIR[0] * s["kmh"] / 3.6 * dt; st["z"] += DIR[1] * s["kmh"] / 3.6 * dt
            extra = [x for x, on in (("Tank unter 15 %", s["fuel"] < 210), ("Pause fällig", s["rest"] <= 0),
                                     ("Leiter 4,5 km voraus", leader and s["far"])) if on]
            text = " | ".join([s["label"]] + extra)
            if text != label: print("[%3ds] %s" % (t, text), flush=True); label = text
            with open(tmp, "wb") as f: f.write(frame(s, st))
            os.replace(tmp, path)
            shared.update(s=s, st=dict(st))
            time.sleep(0.5)
    finally:
        proc.terminate()
        try: proc.wait(3)
        except subprocess.TimeoutExpired: proc.kill()
        for p in (tmp, path):
            if os.path.exists(p): os.remove(p)  # the game's mapping is gone once it quits


if __name__ == "__main__":
    main()
