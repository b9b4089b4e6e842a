"""Stand-in for the local Zalnera service: answers POST /obs-wave as the station expects.

It is started with the two channel keys; a request with other keys or another Origin gets 403.
Mode "station" makes its source active and "off" inactive; a batch of track ids joins the queue;
every reply is {"count": queued tracks, "active": source live}. While active, one queued track
is played out every --pace seconds, so the queue runs low and the station refills it.

Usage: python3 zalnera_service.py OBS_KEY GUEST_KEY [--port 5180] [--pace 20]
"""
import argparse
import json
import threading
import time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

lock = threading.Lock()
queue = []
state = {"active": False}


class Service(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/obs-wave":
            return self.reply(404, {"error": "not found"})
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if (self.headers.get("Origin") != "http://localhost:%d" % args.port
                or body.get("obs") != args.obs or body.get("guest") != args.guest):
            return self.reply(403, {"error": "forbidden"})
        with lock:
            state["active"] = body.get("mode") == "station"
            queue.extend(str(x) for x in body.get("batch") or [])
            print("mode %s db %s batch %s -> queue %d" % (body.get("mode"), body.get("db"), body.get("batch"), len(queue)), flush=True)
            self.reply(200, {"count": len(queue), "active": state["active"]})

    def reply(self, code, value):
        data = json.dumps(value).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *_):
        pass


def play():
    while True:
        time.sleep(args.pace)
        with lock:
            if state["active"] and queue:
                print("playing %s, %d left" % (queue.pop(0), len(queue)), flush=True)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("obs")
    parser.add_argument("guest")
    parser.add_argument("--port", type=int, default=5180)
    parser.add_argument("--pace", type=float, default=20)
    args = parser.parse_args()
    threading.Thread(target=play, daemon=True).start()
    ThreadingHTTPServer(("127.0.0.1", args.port), Service).serve_forever()
