"""Stand-in for the music site, on this machine (the WebView2 stand-in sends every host here).

  /auth?login=NAME   the sign-in page: sets the session cookie for NAME
  /                  the music root
  /api/radio/tracks  the user's personal radio: the next tracks, leaving out ?exclude=ID,ID;
                     401 {"error": "not-authorized"} when not signed in

Usage: python3 music_site.py [--port 5190]
"""
import argparse
import json
import secrets
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse, parse_qs

TRACKS = [str(100000 + 7919 * n) for n in range(40)]
sessions = {}   # cookie value -> user name
positions = {}  # user name -> index of the next track in TRACKS


class Site(BaseHTTPRequestHandler):
    def reply(self, code, body, kind="text/html; charset=utf-8", cookie=None):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        if cookie:
            self.send_header("Set-Cookie", cookie)
        self.end_headers()
        self.wfile.write(data)

    def user(self):
        for pair in self.headers.get("Cookie", "").split(";"):
            name, _, value = pair.strip().partition("=")
            if name == "Session_id" and value in sessions:
                return sessions[value]
        return None

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        if url.path == "/auth":
            login = query.get("login", [""])[0]
            if not login:
                return self.reply(200, "Sign in: open /auth?login=NAME")
            session = secrets.token_hex(16)
            sessions[session] = login
            return self.reply(200, "Signed in as %s. Go to the music root." % login,
                              cookie="Session_id=%s; Domain=.yandex.ru; Path=/; Secure; HttpOnly" % session)
        if url.path == "/api/radio/tracks":
            user = self.user()
            if user is None:
                return self.reply(401, json.dumps({"error": "not-authorized"}), "application/json")
            exclude = set(",".join(query.get("exclude", [])).split(","))
            start = positions.get(user, 0)
            batch = [t for t in (TRACKS[(start + i) % len(TRACKS)] for i in range(8)) if t not in exclude][:5]
            positions[user] = (start + 3) % len(TRACKS)
            return self.reply(200, json.dumps({"tracks": [{"id": t} for t in batch]}), "application/json")
        if url.path == "/":
            user = self.user()
            return self.reply(200, "Music. " + ("Signed in as %s." % user if user else "Not signed in: open https://passport.yandex.ru/auth?login=NAME"))
        self.reply(404, "Not found")


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=5190)
    ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Site).serve_forever()
