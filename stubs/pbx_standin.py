#!/usr/bin/env python3
"""PBX stand-in for Phone Desk. Asterisk commands phones and cannot be had here, so this plain program
plays the three faces of the PBX that Phone Desk talks to, from state it holds in memory:
the Asterisk Manager Interface (AMI) over TCP, the monitor web API (/monitorapi/status.php and
recording.php) and the integration SOAP service (/integration_io.asmx). It is not Asterisk.

    python3 stubs/pbx_standin.py --http 8088 --ami 5038

Calls ring for --ring seconds and then answer; every ended call becomes a call history record.
"""
import argparse
import html
import io
import json
import re
import signal
import socketserver
import threading
import time
import uuid
import wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

lock = threading.RLock()
opts = None
tokens = set()
channels = {}    # channel name -> Channel
mailboxes = {}   # extension -> [new, old]
history = []     # call history records of ended calls
recordings = {}  # uniqueid -> seconds recorded
sessions = []    # logged-in AMI sessions, which get every event
counter = [0]
STATES = {"Down": 0, "Ring": 4, "Ringing": 5, "Up": 6}


def next_number():
    counter[0] += 1
    return counter[0]


class Call:
    """One call from src to dst; it ends, and is recorded, when its first channel hangs up."""

    def __init__(self, src, dst):
        self.src, self.dst, self.clid = src, dst, '"%s" <%s>' % (src, src)
        self.start, self.answered = time.time(), None
        self.uniqueid = "%d.%d" % (self.start, next_number())
        self.result, self.action, self.ended = "NO ANSWER", "call", False


class Channel:
    def __init__(self, ext, number, direction, call):
        self.ext, self.number, self.direction, self.call = ext, number, direction, call
        self.name = "SIP/%s-%08x" % (ext or "trunk", next_number())
        self.state, self.peer, self.spying = "Down", None, None
        channels[self.name] = self


def event(name, **fields):
    text = "Event: %s\r\n" % name + "".join("%s: %s\r\n" % kv for kv in fields.items()) + "\r\n"
    for session in list(sessions):
        session.send(text)


def set_state(channel, state):
    channel.state = state
    event("Newstate", Channel=channel.name, ChannelState=STATES[state], ChannelStateDesc=state,
          CallerIDNum=channel.number, CallerIDName=channel.number, Uniqueid=channel.call.uniqueid)


def bridge(a, b):
    a.peer, b.peer = b, a
    event("Bridge", Bridgestate="Link", Bridgetype="core", Channel1=a.name, Channel2=b.name,
          Uniqueid1=a.call.uniqueid, Uniqueid2=b.call.uniqueid, CallerID1=a.number, CallerID2=b.number)


def end_call(call):
    if call.ended:
        return
    call.ended = True
    seconds = int(time.time() - call.answered) if call.answered else 0
    recorded = call.answered is not None and bool({call.src, call.dst} & opts.record)
    history.append({"calldate": time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(call.start)),
                    "clid": call.clid, "src": call.src, "dst": call.dst, "duration": seconds,
                    "result": call.result, "action": call.action, "recording": recorded,
                    "uniqueid": call.uniqueid})
    if recorded:
        recordings[call.uniqueid] = seconds


def hangup(channel):
    """Hangs up a channel, the party it is connected to and whoever listens in on it."""
    if channels.pop(channel.name, None) is None:
        return
    event("Hangup", Channel=channel.name, Uniqueid=channel.call.uniqueid, CallerIDNum=channel.number,
          Cause=16, **{"Cause-txt": "Normal Clearing"})
    end_call(channel.call)
    peer, channel.peer = channel.peer, None
    if peer:
        peer.peer = None
        hangup(peer)
    for spy in [c for c in channels.values() if c.spying == channel.name]:
        hangup(spy)


def answer(caller, callee):
    with lock:
        if caller.name in channels and callee.name in channels and callee.state == "Ringing":
            set_state(callee, "Up")
            caller.call.answered, caller.call.result = time.time(), "ANSWERED"
            bridge(caller, callee)


def connect(caller, exten, variables):
    """The caller, already up, dials exten: voicemail, a feature code, an extension or outside."""
    call = caller.call
    if exten.startswith("*"):
        mailboxes.setdefault(exten[1:], [0, 0])[0] += 1
        call.answered, call.result, call.action = time.time(), "ANSWERED", "voicemail"
        return hangup(caller)
    if exten in ("5555", "5556", "5557", "5558"):
        spied = next((c for c in channels.values() if c.ext == variables.get("SPYNUM") and c.peer), None)
        if spied is None:
            return hangup(caller)
        call.answered, call.result = time.time(), "ANSWERED"
        call.action = {"5555": "listen", "5556": "whisper", "5557": "barge", "5558": "steal"}[exten]
        if exten != "5558":
            caller.spying = spied.name
            return
        other, spied.peer = spied.peer, None
        other.peer = None
        hangup(spied)
        return bridge(caller, other)
    known = exten in opts.extensions
    if not (known or re.fullmatch(r"\d{7,}", exten)) or exten in opts.unavailable or \
            any(c.ext == exten for c in channels.values()):
        call.result = "BUSY" if known else "FAILED"
        return hangup(caller)
    callee = Channel(exten if known else None, exten, "in", call)
    caller.peer, callee.peer = callee, caller
    set_state(callee, "Ringing")
    timer = threading.Timer(opts.ring, answer, (caller, callee))
    timer.daemon = True
    timer.start()


def ami_action(session, fields, variables):
    name = fields.get("action", "").lower()
    if name == "login":
        if fields.get("username") == opts.ami_user and fields.get("secret") == opts.ami_secret:
            session.logged_in = True
            sessions.append(session)
            return {"Response": "Success", "Message": "Authentication accepted"}
        return {"Response": "Error", "Message": "Authentication failed"}
    if not session.logged_in:
        return {"Response": "Error", "Message": "Permission denied"}
    if name == "logoff":
        session.closing = True
        return {"Response": "Goodbye", "Message": "Thanks for all the fish."}
    if name == "originate":
        m = re.fullmatch(r"SIP/(trunk/)?(\w+)", fields.get("channel", ""))
        if not m or (not m.group(1) and m.group(2) not in opts.extensions):
            return {"Response": "Error", "Message": "Originate failed: no such channel"}
        who = m.group(2)
        caller = Channel(None if m.group(1) else who, who, "out", Call(who, fields.get("exten", "")))
        set_state(caller, "Up")
        connect(caller, fields.get("exten", ""), variables)
        return {"Response": "Success", "Message": "Originate successfully queued"}
    channel = channels.get(fields.get("channel", ""))
    if name == "redirect" and channel:
        old, channel.peer = channel.peer, None
        if old:
            old.peer = None
            hangup(old)
        channel.call, channel.direction = Call(channel.number, fields.get("exten", "")), "out"
        connect(channel, fields.get("exten", ""), {})
        return {"Response": "Success", "Message": "Redirect successful"}
    if name == "hangup" and channel:
        hangup(channel)
        return {"Response": "Success", "Message": "Channel Hungup"}
    if name == "mailboxcount":
        box = fields.get("mailbox", "")
        new, old = mailboxes.get(box.split("@")[0], [0, 0])
        return {"Response": "Success", "Message": "Mailbox Message Count", "Mailbox": box,
                "NewMessages": new, "OldMessages": old}
    if name in ("redirect", "hangup"):
        return {"Response": "Error", "Message": "No such channel"}
    return {"Response": "Error", "Message": "Invalid/unknown command"}


class AmiSession(socketserver.StreamRequestHandler):
    def setup(self):
        super().setup()
        self.write_lock, self.logged_in, self.closing = threading.Lock(), False, False

    def send(self, text):
        with self.write_lock:
            try:
                self.wfile.write(text.encode())
                self.wfile.flush()
            except OSError:
                pass

    def handle(self):
        self.send("Asterisk Call Manager/1.1\r\n")
        fields, variables = {}, {}
        for raw in self.rfile:
            line = raw.decode(errors="replace").strip()
            key, _, value = line.partition(":")
            if line and key.strip().lower() == "variable":
                variable, _, variable_value = value.strip().partition("=")
                variables[variable] = variable_value
            elif line:
                fields[key.strip().lower()] = value.strip()
            elif fields:
                with lock:
                    reply = ami_action(self, fields, variables)
                reply["ActionID"] = fields.get("actionid", "")
                self.send("".join("%s: %s\r\n" % kv for kv in reply.items()) + "\r\n")
                if self.closing:
                    break
                fields, variables = {}, {}
        with lock:
            if self in sessions:
                sessions.remove(self)


def extension_status(extn):
    entry = {"extn": extn, "status": "0", "duration": "0", "callerid": "", "from": "", "to": "",
             "time": "0", "direction": ""}
    mine = [c for c in channels.values() if c.ext == extn]
    if extn not in opts.extensions:
        entry["status"] = "-1"
    elif not mine:
        entry["status"] = "4" if extn in opts.unavailable else "0"
    else:
        call = mine[0].call
        entry.update({"status": "8" if mine[0].state == "Ringing" else "1",
                      "duration": str(int(time.time() - (call.answered or call.start))),
                      "callerid": call.src, "from": call.src, "to": call.dst,
                      "time": str(int(call.start)), "direction": mine[0].direction})
    return entry


def wav(seconds):
    buffer = io.BytesIO()
    with wave.open(buffer, "wb") as out:
        out.setnchannels(1)
        out.setsampwidth(2)
        out.setframerate(8000)
        out.writeframes(b"\0\0" * 8000 * seconds)
    return buffer.getvalue()


def soap_operation(operation, body):
    if operation == "GetToken":
        token = uuid.uuid4().hex
        tokens.add(token)
        return json.dumps({"header": {"status": "1", "count": "1", "error": []}, "responce": {"token": token}})
    if operation == "ExternalAuthentication":
        m = re.search(r"<(?:\w+:)?Token>([^<]*)<", body)
        return "true" if m and html.unescape(m.group(1)) in tokens else "false"
    m = re.search(r"<(?:\w+:)?actionString>(.*?)</", body, re.S)
    request = json.loads(html.unescape(m.group(1))) if m else {}
    header = {"extn": request.get("extn", ""), "process": request.get("process", ""),
              "status": "1", "error": [], "count": 0}
    records = []
    if request.get("token") not in tokens:
        header.update(status="0", error=["Invalid token"])
    elif request.get("process") != "callhistory":
        header.update(status="0", error=["Unknown process"])
    else:
        records = [h for h in history if header["extn"] in (h["src"], h["dst"])]
        header["count"] = len(records)
    return json.dumps({"header": header, "responce": records})


class WebApi(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else body.encode()
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        with lock:
            if url.path == "/monitorapi/status.php":
                header = {"status": "1", "process": "status", "time": str(int(time.time()))}
                entries = []
                if self.headers.get("User-Agent", "").split(":")[0] not in tokens:
                    header.update(status="0", error="Invalid token")
                else:
                    entries = [extension_status(e) for e in query.get("extn", [""])[0].split(",") if e]
                header["count"] = str(len(entries))
                return self.reply(json.dumps({"header": header, "responce": entries}))
            seconds = recordings.get(query.get("uniqueid", [""])[0])
        if url.path == "/monitorapi/recording.php" and seconds is not None:
            return self.reply(wav(seconds), "audio/wav")
        self.send_error(404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        operation = self.headers.get("SOAPAction", "").strip('"').rsplit("/", 1)[-1]
        if self.path != "/integration_io.asmx" or operation not in (
                "GetToken", "ExternalAuthentication", "ProcessClientAction", "ProcessMspApiAction"):
            return self.send_error(404)
        with lock:
            result = soap_operation(operation, body)
        self.reply('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap='
                   '"http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><{0}Response xmlns='
                   '"http://tempuri.org/"><{0}Result>{1}</{0}Result></{0}Response></soap:Body>'
                   '</soap:Envelope>'.format(operation, html.escape(result, quote=False)),
                   "text/xml; charset=utf-8")


def main():
    global opts
    parser = argparse.ArgumentParser(description="PBX stand-in for Phone Desk (AMI, web API, SOAP)")
    parser.add_argument("--http", type=int, default=8088)
    parser.add_argument("--ami", type=int, default=5038)
    parser.add_argument("--extensions", default="101,102,103,104,105")
    parser.add_argument("--unavailable", default="")
    parser.add_argument("--record", default="", help="calls touching these extensions are recorded")
    parser.add_argument("--ami-user", default="admin")
    parser.add_argument("--ami-secret", default="secret")
    parser.add_argument("--ring", type=float, default=3, help="seconds a called phone rings")
    opts = parser.parse_args()
    for name in ("extensions", "unavailable", "record"):
        setattr(opts, name, set(filter(None, getattr(opts, name).split(","))))
    socketserver.TCPServer.allow_reuse_address = True
    web = ThreadingHTTPServer(("127.0.0.1", opts.http), WebApi)
    ami = socketserver.ThreadingTCPServer(("127.0.0.1", opts.ami), AmiSession)
    ami.daemon_threads = True
    for server in (web, ami):
        threading.Thread(target=server.serve_forever, daemon=True).start()
    stop = threading.Event()
    signal.signal(signal.SIGTERM, lambda *args: stop.set())
    signal.signal(signal.SIGINT, lambda *args: stop.set())
    print("PBX stand-in: web API on 127.0.0.1:%d, AMI on 127.0.0.1:%d" % (opts.http, opts.ami), flush=True)
    while not stop.wait(0.5):
        pass
    web.shutdown()
    ami.shutdown()


if __name__ == "__main__":
    main()
