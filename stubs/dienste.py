#!/usr/bin/env python3
"""Stand-in for the Bright Sky and Nominatim web services, which can't be reached here.

Listens on 127.0.0.1 only and answers GET /current_weather?lat=..&lon=.. with the station of
wetter.csv nearest to that point, and GET /search?..&postalcode=.. with the places of orte.csv
that have that postcode. Both files are read anew for every request.
Usage: python3 dienste.py [port]   (default 8740)
"""
import csv
import json
import math
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ORDNER = os.path.dirname(os.path.abspath(__file__))


def lesen(name):
    with open(os.path.join(ORDNER, name), encoding="utf-8") as f:
        return list(csv.DictReader(f, delimiter=";"))


def wetter(q):
    lat, lon = float(q["lat"][0]), float(q["lon"][0])
    s = min(lesen("wetter.csv"), key=lambda s: math.hypot(
        float(s["lat"]) - lat, (float(s["lon"]) - lon) * math.cos(math.radians(lat))))
    return {"weather": {"condition": s["condition"] or None, "icon": s["icon"] or None,
                        "cloud_cover": int(s["cloud_cover"]) if s["cloud_cover"] else None},
            "sources": [{"station_name": s["station"]}]}


def suche(q):
    plz = q.get("postalcode", [""])[0].strip()
    orte = [o for o in lesen("orte.csv") if plz and o["plz"] == plz]
    return [{"lat": o["lat"], "lon": o["lon"], "display_name": o["display_name"]}
            for o in orte[:int(q.get("limit", ["10"])[0])]]


class Dienst(BaseHTTPRequestHandler):
    def do_GET(self):
        adresse = urlparse(self.path)
        q = parse_qs(adresse.query)
        try:
            antwort = {"/current_weather": wetter, "/search": suche}[adresse.path](q)
            code = 200
        except KeyError:
            antwort, code = {"error": "not found"}, 404
        except ValueError:
            antwort, code = {"error": "bad request"}, 400
        daten = json.dumps(antwort, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(daten)))
        self.end_headers()
        self.wfile.write(daten)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8740), Dienst).serve_forever()
