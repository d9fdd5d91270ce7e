#!/usr/bin/env python3
"""Stand-in for the sunrise/sunset web service that SunriseSunset asks
(/sun/<lat>/<lon>/<day>/<month>/<timezone>/<dst>). Give it to Mono as the HTTP proxy
(http_proxy=http://127.0.0.1:PORT); it computes the day's sunrise and sunset for the place
(NOAA's solar equations) and answers the <sun> XML."""
import datetime, math, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse

def sun_times(lat, lon, day, month, tz):
    year = datetime.date.today().year
    n = datetime.date(year, month, day).timetuple().tm_yday
    g = 2 * math.pi / 365 * (n - 1)
    eqtime = 229.18 * (0.000075 + 0.001868 * math.cos(g) - 0.032077 * math.sin(g)
                       - 0.014615 * math.cos(2 * g) - 0.040849 * math.sin(2 * g))
    decl = (0.006918 - 0.399912 * math.cos(g) + 0.070257 * math.sin(g) - 0.006758 * math.cos(2 * g)
            + 0.000907 * math.sin(2 * g) - 0.002697 * math.cos(3 * g) + 0.00148 * math.sin(3 * g))
    la = math.radians(lat)
    cos_ha = math.cos(math.radians(90.833)) / (math.cos(la) * math.cos(decl)) - math.tan(la) * math.tan(decl)
    ha = math.degrees(math.acos(max(-1.0, min(1.0, cos_ha))))
    noon = 720 - 4 * lon - eqtime + 60 * tz
    return noon - 4 * ha, noon + 4 * ha

def hms(minutes):
    s = int(round(minutes * 60)) % 86400
    return "%02d:%02d:%02d" % (s // 3600, s // 60 % 60, s % 60)

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = urlparse(self.path).path.strip("/").split("/")
        try:
            lat, lon, day, month, tz, dst = parts[1:7]
            rise, sset = sun_times(float(lat), float(lon), int(day), int(month), float(tz) + float(dst))
            body = ("<sun><morning><sunrise>%s</sunrise></morning><evening><sunset>%s</sunset></evening></sun>"
                    % (hms(rise), hms(sset))).encode()
            self.send_response(200)
        except (ValueError, IndexError):
            body = b"bad request"
            self.send_response(400)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

if __name__ == "__main__":
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 8080
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
