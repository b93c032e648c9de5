#!/usr/bin/env python3
"""Stand-in for the servers the program calls, on 127.0.0.1. Every answer is computed from --data:

  GET /ip                 IP location of the caller's address, from ip-table.tsv
                          (lines "network<TAB>latitude<TAB>longitude[<TAB>city]", e.g. 127.0.0.0/8)
  GET /packs/image.json   catalogue of packs/image/<pack>/<files>
  GET /packs/adhan.json   catalogue of packs/adhan/<pack>/<prayer folder>/<file>
  GET /files/<kind>/<pack>/<path>   a pack's file (Range requests answered, so downloads resume)
  GET /update.json        newest of updates/<name>-<version>.zip: {"version", "url"}
  GET /updates/<name>     that zip

The program's config.json points IpLocationUrl at /ip, PackServerUrl at /packs and UpdateFeedUrl
at /update.json. --rate slows file bodies (bytes a second) so a download can be cancelled by hand.
"""
import argparse, ipaddress, json, os, re, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

args = None


def version_of(name):
    m = re.search(r"-(\d+(?:\.\d+)*)\.zip$", name)
    return tuple(int(p) for p in m.group(1).split(".")) if m else None


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *a):
        sys.stderr.write("stub-server: " + fmt % a + "\n")

    def send_json(self, obj, status=200):
        body = json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        if path == "/ip":
            return self.ip_location()
        m = re.fullmatch(r"/packs/(image|adhan)\.json", path)
        if m:
            return self.catalogue(m.group(1))
        if path.startswith("/files/"):
            return self.send_file(os.path.join(args.data, "packs"), path[len("/files/"):])
        if path == "/update.json":
            return self.update_feed()
        if path.startswith("/updates/"):
            return self.send_file(os.path.join(args.data, "updates"), path[len("/updates/"):])
        self.send_json({"error": "not found"}, 404)

    def ip_location(self):
        address = ipaddress.ip_address(self.client_address[0])
        try:
            with open(os.path.join(args.data, "ip-table.tsv"), encoding="utf-8") as f:
                for line in f:
                    cols = line.rstrip("\n").split("\t")
                    if len(cols) >= 3 and not line.startswith("#") and address in ipaddress.ip_network(cols[0]):
                        city = cols[3] if len(cols) > 3 else None
                        return self.send_json({"success": True, "ip": str(address), "latitude": float(cols[1]),
                                               "longitude": float(cols[2]), "city": city})
        except FileNotFoundError:
            pass
        self.send_json({"success": False, "ip": str(address), "message": "address not in the table"})

    def catalogue(self, kind):
        root = os.path.join(args.data, "packs", kind)
        packs = []
        for pack in sorted(os.listdir(root)) if os.path.isdir(root) else []:
            files = []
            for folder, _, names in sorted(os.walk(os.path.join(root, pack))):
                for name in sorted(names):
                    rel = os.path.relpath(os.path.join(folder, name), root).replace(os.sep, "/")
                    files.append({"path": rel, "url": f"/files/{kind}/{quote(rel)}",
                                  "size": os.path.getsize(os.path.join(folder, name))})
            packs.append({"name": pack, "files": files})
        self.send_json({"packs": packs})

    def update_feed(self):
        folder = os.path.join(args.data, "updates")
        zips = [n for n in os.listdir(folder) if version_of(n)] if os.path.isdir(folder) else []
        if not zips:
            return self.send_json({"error": "no update"}, 404)
        newest = max(zips, key=version_of)
        self.send_json({"version": ".".join(map(str, version_of(newest))), "url": "/updates/" + quote(newest)})

    def send_file(self, root, rel):
        full = os.path.realpath(os.path.join(root, rel))
        if not full.startswith(os.path.realpath(root) + os.sep) or not os.path.isfile(full):
            return self.send_json({"error": "not found"}, 404)
        size = os.path.getsize(full)
        start, end = 0, size - 1
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if m:
            start = int(m.group(1))
            end = min(int(m.group(2)), size - 1) if m.group(2) else size - 1
            if start >= size:
                self.send_response(416)
                self.send_header("Content-Range", f"bytes */{size}")
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            self.send_response(206)
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        else:
            self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        with open(full, "rb") as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                chunk = f.read(min(left, 16384))
                if not chunk:
                    break
                try:
                    self.wfile.write(chunk)
                except (BrokenPipeError, ConnectionResetError):
                    return
                left -= len(chunk)
                if args.rate:
                    time.sleep(len(chunk) / args.rate)


def main():
    global args
    p = argparse.ArgumentParser(description="Stand-in servers for IP location, packs and updates.")
    p.add_argument("--data", required=True, help="data folder")
    p.add_argument("--port", type=int, default=8765, help="0 picks a free port")
    p.add_argument("--rate", type=int, default=0, help="bytes a second for file bodies (0: no limit)")
    args = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
