#!/usr/bin/env python3
"""Stand-in for the maker's data-exchange web service that GoogleSync.synchronize posts to.

Usage: dataexchange.py PORT DATAFILE   (listens on 127.0.0.1:PORT, any path, form POST
userID/password/request). DATAFILE (JSON) is read and written at each request:
{"logins": {web user: password}, "users": {user ID: {folder name: {uid: event}}}}, an event being
{"subject", "startDate", "endDate", "allDay", "location", "deleted"} (dates in iCalendar form).
For each posted <folder> the answer holds under <add> the events kept here that the calendar lacks
and under <delete> the events marked deleted that the calendar still has; the calendar's other
events are recorded."""
import json, sys, urllib.parse, xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer

FIELDS = ("subject", "startDate", "endDate", "allDay", "location")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers["Content-Length"])).decode())
        get = lambda k: form.get(k, [""])[0]
        with open(DATA) as f:
            data = json.load(f)
        if data["logins"].get(get("userID")) != get("password"):
            return self.answer(401, "<error>login failed</error>")
        request = ET.fromstring(get("request"))
        folders = data["users"].setdefault(request.findtext("userID"), {})
        response = ET.Element("response")
        for folder in request.iter("folder"):
            kept = folders.setdefault(folder.findtext("name"), {})
            sent = {e.findtext("uid"): e for e in folder.iter("event")}
            out = ET.SubElement(response, "folder")
            for k in ("name", "folderID"):
                ET.SubElement(out, k).text = folder.findtext(k)
            add, delete = ET.SubElement(out, "add"), ET.SubElement(out, "delete")
            for uid, ev in kept.items():
                if ev.get("deleted") and uid in sent:
                    ET.SubElement(ET.SubElement(delete, "event"), "dataStoreItemID").text = sent[uid].findtext("dataStoreItemID")
                elif not ev.get("deleted") and uid not in sent:
                    e = ET.SubElement(add, "event")
                    ET.SubElement(e, "uid").text = uid
                    for k in FIELDS:
                        ET.SubElement(e, k).text = str(ev.get(k, ""))
            for uid, e in sent.items():
                if not kept.get(uid, {}).get("deleted"):
                    kept[uid] = {k: e.findtext(k) or "" for k in FIELDS}
        with open(DATA, "w") as f:
            json.dump(data, f, indent=1)
        self.answer(200, ET.tostring(response, encoding="unicode"))

    def answer(self, code, body):
        b = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)


PORT, DATA = int(sys.argv[1]), sys.argv[2]
HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
