#!/usr/bin/env python3
"""Stand-in for Google's ClientLogin sign-in (POST /accounts/ClientLogin) and the Calendar
own-calendars feed (GET /calendar/feeds/default/owncalendars/full, Atom) that Form1's Authenticate
uses, over HTTPS with a self-signed certificate made with openssl at start.

Usage: googlelogin.py PORT USERSFILE   (listens on 127.0.0.1:PORT; 443 when www.google.com is
mapped to 127.0.0.1 in /etc/hosts). USERSFILE lines: email password calendar-name[,calendar-name].
Email and Passwd are checked against it; a sign-in answers SID, LSID and Auth lines, and the feed
lists the calendars of the user whose Auth token comes in "Authorization: GoogleLogin auth=..."."""
import secrets, shutil, ssl, subprocess, sys, tempfile, urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer
from xml.sax.saxutils import escape

tokens = {}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        email, passwd = form.get("Email", [""])[0], form.get("Passwd", [""])[0]
        if self.path != "/accounts/ClientLogin":
            return self.answer(404, "text/plain", "Error=NotFound\n")
        if email not in USERS or USERS[email][0] != passwd:
            return self.answer(403, "text/plain", "Error=BadAuthentication\n")
        sid, lsid, auth = (secrets.token_hex(32) for _ in range(3))
        tokens[auth] = email
        self.answer(200, "text/plain", f"SID={sid}\nLSID={lsid}\nAuth={auth}\n")

    def do_GET(self):
        email = tokens.get(self.headers.get("Authorization", "").partition("auth=")[2].strip())
        if self.path != "/calendar/feeds/default/owncalendars/full":
            return self.answer(404, "text/plain", "Not found\n")
        if not email:
            return self.answer(401, "text/plain", "Token invalid\n")
        feed = "https://www.google.com/calendar/feeds/default/owncalendars/full"
        entries = "".join(f"<entry><id>{feed}/{urllib.parse.quote(email)}%2F{urllib.parse.quote(n)}</id><title>{escape(n)}</title>"
                          f"<author><email>{escape(email)}</email></author></entry>" for n in USERS[email][1])
        self.answer(200, "application/atom+xml", f"<?xml version='1.0' encoding='UTF-8'?><feed xmlns='http://www.w3.org/2005/Atom'>"
                    f"<id>{feed}</id><title>{escape(email)}'s calendar list</title>{entries}</feed>")

    def answer(self, code, ctype, body):
        b = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype + "; charset=UTF-8")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)


PORT = int(sys.argv[1])
USERS = {l.split()[0]: (l.split()[1], l.split()[2].split(",") if len(l.split()) > 2 else [])
         for l in open(sys.argv[2]) if l.strip()}
d = tempfile.mkdtemp()
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=www.google.com",
                "-keyout", d + "/key.pem", "-out", d + "/cert.pem"], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(d + "/cert.pem", d + "/key.pem")
shutil.rmtree(d)
server = HTTPServer(("127.0.0.1", PORT), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
