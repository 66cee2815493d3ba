#!/usr/bin/env python3
"""Stand-in speech service for Writepad, on loopback only.

It replaces the cloud speech-to-text services that File > Text transcript and File > Voice input
send recordings to: the openai-style endpoint of groq, openai and mistral, azure, deepgram and
elevenlabs, and the upload-then-poll flows of assemblyai, speechmatics and gladia. Each request is
checked for its service's key header; a wrong key gets 401 with an error body shaped like that
service's. No speech is recognized: every stretch of sound between silences in the uploaded WAV
or MP3 becomes one segment, timed from the audio and named "Segment 1.", "Segment 2." and so on.

Start: python3 server.py [--port N] [--key KEY]. Port 0 (the default) takes a free port. The first
line printed is the base address; give it to the program in WRITEPAD_SPEECH_SERVER.
"""
import argparse
import array
import json
import re
import struct
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KEY = "test-key"
STORE = {}  # uploaded audio and jobs, by id


def wav_levels(data):
    """Peak level (0..1) of each 10 ms of a PCM or float WAV, as (start ms, end ms, level)."""
    pos, fmt, body = 12, None, b""
    while pos + 8 <= len(data):
        chunk, size = data[pos:pos + 4], struct.unpack("<I", data[pos + 4:pos + 8])[0]
        if chunk == b"fmt ":
            fmt = struct.unpack("<HHIIHH", data[pos + 8:pos + 24])
        elif chunk == b"data":
            body = data[pos + 8:pos + 8 + size]
            break
        pos += 8 + size + (size & 1)
    if not fmt or fmt[5] not in (8, 16, 32):
        return []
    tag, channels, rate, _, align, bits = fmt
    body = body[:len(body) - len(body) % max(1, align)]
    if bits == 16:
        samples, full = array.array("h", body), 32768.0
    elif bits == 8:
        samples, full = array.array("h", (b - 128 for b in body)), 128.0
    else:
        samples, full = array.array("f" if tag == 3 else "i", body), 1.0 if tag == 3 else 2147483648.0
    step = max(1, rate // 100) * channels
    return [(n // step * 10, n // step * 10 + 10, max(max(samples[n:n + step]), -min(samples[n:n + step])) / full)
            for n in range(0, len(samples) - step + 1, step)]


MP3_RATES = {3: (44100, 48000, 32000), 2: (22050, 24000, 16000), 0: (11025, 12000, 8000)}
MP3_KBPS = {3: (0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320),
            2: (0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160)}


def mp3_levels(data):
    """Coded bits per granule of each MPEG layer III frame, as (start ms, end ms, level): an
    encoder spends (almost) no bits on silence."""
    pos = 10 + sum(b << (7 * (3 - i)) for i, b in enumerate(data[6:10])) if data[:3] == b"ID3" else 0
    levels, clock = [], 0.0
    while pos + 4 <= len(data):
        head = struct.unpack(">I", data[pos:pos + 4])[0]
        version, layer, kbps, rate = head >> 19 & 3, head >> 17 & 3, head >> 12 & 15, head >> 10 & 3
        if head >> 21 != 0x7FF or version == 1 or layer != 1 or kbps in (0, 15) or rate == 3:
            pos += 1
            continue
        mpeg1, mono = version == 3, head >> 6 & 3 == 3
        hz = MP3_RATES[version][rate]
        length = (144 if mpeg1 else 72) * MP3_KBPS[3 if mpeg1 else 2][kbps] * 1000 // hz + (head >> 9 & 1)
        start = pos + 4 + (0 if head >> 16 & 1 else 2)  # a CRC follows the header when the bit is 0
        side = int.from_bytes(data[start:start + 32].ljust(32, b"\0"), "big")
        first = (18 if mono else 20) if mpeg1 else (9 if mono else 10)  # bits before the first granule
        parts = (2 if mpeg1 else 1) * (1 if mono else 2)
        bits = sum(side >> (256 - first - n * (59 if mpeg1 else 63) - 12) & 0xFFF for n in range(parts))
        duration = (1152 if mpeg1 else 576) * 1000.0 / hz
        levels.append((int(clock), int(clock + duration), bits / parts))
        clock += duration
        pos += length
    return levels


def stretches(audio):
    """(start ms, end ms) of each stretch of sound; gaps under 250 ms do not split a stretch."""
    wav = audio[:4] == b"RIFF" and audio[8:12] == b"WAVE"
    levels = wav_levels(audio) if wav else mp3_levels(audio)
    loudest = max([level for _, _, level in levels] or [0])
    floor = max(0.02 if wav else 8, loudest * 0.1)
    found = []
    for start, end, level in levels:
        if level < floor:
            continue
        if found and start - found[-1][1] < 250:
            found[-1][1] = end
        else:
            found.append([start, end])
    return found


def segments(audio):
    """(start s, end s, text) of each stretch of sound."""
    return [(start / 1000.0, end / 1000.0, "Segment %d." % (n + 1)) for n, (start, end) in enumerate(stretches(audio))]


def ms(seconds):
    return int(round(seconds * 1000))


def multipart(content_type, body):
    """Fields of a multipart/form-data body, name -> bytes."""
    boundary = re.search(r'boundary="?([^";]+)', content_type or "")
    fields = {}
    for part in body.split(b"--" + boundary.group(1).encode()) if boundary else []:
        head, _, value = part.partition(b"\r\n\r\n")
        name = re.search(rb'name="([^"]*)"', head)
        if name:
            fields[name.group(1).decode()] = value[:-2] if value.endswith(b"\r\n") else value
    return fields


def words(text, start, end):
    """The word "Segment" and the numbered rest, sharing the stretch's time."""
    first, rest = text.split(" ")
    middle = round((start + end) / 2, 3)
    return [(first, start, middle), (rest, middle, end)]


def remember(value):
    key = uuid.uuid4().hex
    STORE[key] = value
    return key


def job(job_id):
    """A stored job is still running at its first look and done from then on."""
    entry = STORE.get(job_id)
    if entry is None:
        return None, None
    looked = entry.setdefault("looks", 0)
    entry["looks"] = looked + 1
    return entry, looked > 0


class Service:
    def __init__(self, header, prefix, refusal, status=401):
        self.header, self.prefix, self.refusal, self.status = header, prefix, refusal, status

    def allows(self, headers):
        value = headers.get(self.header) or ""
        return value == self.prefix + KEY


SERVICES = {
    "groq": Service("Authorization", "Bearer ", {"error": {"message": "Invalid API Key", "type": "invalid_request_error", "code": "invalid_api_key"}}),
    "openai": Service("Authorization", "Bearer ", {"error": {"message": "Incorrect API key provided.", "type": "invalid_request_error", "param": None, "code": "invalid_api_key"}}),
    "mistral": Service("Authorization", "Bearer ", {"message": "Unauthorized", "request_id": "stand-in"}),
    "azure": Service("Ocp-Apim-Subscription-Key", "", {"error": {"code": "401", "message": "Access denied due to invalid subscription key or wrong API endpoint. Make sure to provide a valid key for an active subscription and use a correct regional API endpoint for your resource."}}),
    "deepgram": Service("Authorization", "Token ", {"err_code": "INVALID_AUTH", "err_msg": "Invalid credentials.", "request_id": "stand-in"}),
    "elevenlabs": Service("xi-api-key", "", {"detail": {"status": "invalid_api_key", "message": "Invalid API key"}}),
    "assemblyai": Service("authorization", "", {"error": "Authentication error, API token missing/invalid"}),
    "speechmatics": Service("Authorization", "Bearer ", {"code": 401, "error": "Permission Denied"}),
    "gladia": Service("x-gladia-key", "", {"statusCode": 401, "message": "Invalid or missing x-gladia-key header"}),
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, value):
        payload = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = self.path.split("?")[0]
        fields = multipart(self.headers.get("Content-Type"), body)
        for verb, pattern, name, answer in ROUTES:
            found = re.fullmatch(pattern, path)
            if verb != method or not found:
                continue
            name = name(self.headers, fields) if callable(name) else name
            if not SERVICES[name].allows(self.headers):
                return self.reply(401, SERVICES[name].refusal)
            try:
                status, value = answer(self, body, fields, *found.groups())
            except (KeyError, ValueError, IndexError, struct.error) as failure:
                status, value = 400, {"error": {"message": "Unreadable request: %r" % (failure,)}}
            return self.reply(status, value)
        self.reply(404, {"error": {"message": "No such endpoint: " + method + " " + path}})

    # openai-style: groq, openai and mistral
    def openai(self, body, fields):
        found = segments(fields["file"])
        return 200, {"text": " ".join(t for _, _, t in found), "language": fields.get("language", b"").decode(),
                     "duration": found[-1][1] if found else 0,
                     "segments": [{"id": n, "start": s, "end": e, "text": " " + t, "avg_logprob": -0.2, "no_speech_prob": 0.01}
                                  for n, (s, e, t) in enumerate(found)]}

    def azure(self, body, fields):
        found = segments(fields["audio"])
        locale = json.loads(fields["definition"].decode())["locales"][0]
        return 200, {"durationMilliseconds": ms(found[-1][1]) if found else 0,
                     "combinedPhrases": [{"text": " ".join(t for _, _, t in found)}],
                     "phrases": [{"offsetMilliseconds": ms(s), "durationMilliseconds": ms(e) - ms(s),
                                  "text": t, "locale": locale, "confidence": 0.9} for s, e, t in found]}

    def deepgram(self, body, fields):
        found = segments(body)
        return 200, {"results": {"channels": [{"alternatives": [{"transcript": " ".join(t for _, _, t in found)}]}],
                                 "utterances": [{"start": s, "end": e, "transcript": t, "channel": 0} for s, e, t in found]}}

    def elevenlabs(self, body, fields):
        found = segments(fields["file"])
        items = []
        for s, e, t in found:
            for word, ws, we in words(t, s, e):
                items += [{"text": " ", "start": ws, "end": ws, "type": "spacing"}] if items else []
                items.append({"text": word, "start": ws, "end": we, "type": "word"})
        return 200, {"language_code": fields.get("language_code", b"").decode(),
                     "text": " ".join(t for _, _, t in found), "words": items}

    def upload(self, body, fields):
        base = "http://%s:%d" % self.server.server_address[:2]
        if "audio" in fields:  # gladia
            return 200, {"audio_url": base + "/files/" + remember({"audio": fields["audio"]})}
        return 200, {"upload_url": base + "/files/" + remember({"audio": body})}

    def audio_of(self, url):
        return STORE[url.rsplit("/", 1)[-1]]["audio"]

    def assemblyai_create(self, body, fields):
        request = json.loads(body.decode())
        found = segments(self.audio_of(request["audio_url"]))
        return 200, {"id": remember({"segments": found}), "status": "queued"}

    def assemblyai_status(self, body, fields, job_id):
        entry, done = job(job_id)
        if entry is None:
            return 404, {"error": "Transcript not found"}
        return 200, {"id": job_id, "status": "completed" if done else "processing",
                     "text": " ".join(t for _, _, t in entry["segments"]) if done else None}

    def assemblyai_sentences(self, body, fields, job_id):
        return 200, {"id": job_id, "sentences": [{"text": t, "start": ms(s), "end": ms(e), "confidence": 0.9}
                                                 for s, e, t in STORE[job_id]["segments"]]}

    def speechmatics_create(self, body, fields):
        config = json.loads(fields["config"].decode())
        return 201, {"id": remember({"segments": segments(fields["data_file"]), "config": config})}

    def speechmatics_status(self, body, fields, job_id):
        entry, done = job(job_id)
        if entry is None:
            return 404, {"code": 404, "error": "Job not found"}
        return 200, {"job": {"id": job_id, "status": "done" if done else "running", "data_name": "audio"}}

    def speechmatics_transcript(self, body, fields, job_id):
        results = []
        for s, e, t in STORE[job_id]["segments"]:
            for word, ws, we in words(t.rstrip("."), s, e):
                results.append({"type": "word", "start_time": ws, "end_time": we, "alternatives": [{"content": word, "confidence": 0.9}]})
            results.append({"type": "punctuation", "attaches_to": "previous", "start_time": e, "end_time": e,
                            "alternatives": [{"content": ".", "confidence": 1.0}]})
        return 200, {"format": "2.9", "job": {"id": job_id}, "metadata": {"transcription_config": STORE[job_id]["config"]["transcription_config"]},
                     "results": results}

    def gladia_create(self, body, fields):
        request = json.loads(body.decode())
        found = segments(self.audio_of(request["audio_url"]))
        job_id = remember({"segments": found})
        return 201, {"id": job_id, "result_url": "http://%s:%d/v2/pre-recorded/%s" % (self.server.server_address[:2] + (job_id,))}

    def gladia_status(self, body, fields, job_id):
        entry, done = job(job_id)
        if entry is None:
            return 404, {"statusCode": 404, "message": "Job not found"}
        found = entry["segments"]
        return 200, {"id": job_id, "status": "done" if done else "processing",
                     "result": {"transcription": {"full_transcript": " ".join(t for _, _, t in found),
                                                  "utterances": [{"start": s, "end": e, "text": t, "channel": 0} for s, e, t in found]}}
                     if done else None}


def by_upload(headers, fields):
    return "gladia" if headers.get("x-gladia-key") is not None else "assemblyai"


def by_fields(headers, fields):
    return "openai" if "response_format" in fields else "mistral"


ROUTES = [
    ("POST", r"/openai/v1/audio/transcriptions", "groq", Handler.openai),
    ("POST", r"/v1/audio/transcriptions", by_fields, Handler.openai),
    ("POST", r"/speechtotext/transcriptions:transcribe", "azure", Handler.azure),
    ("POST", r"/v1/listen", "deepgram", Handler.deepgram),
    ("POST", r"/v1/speech-to-text", "elevenlabs", Handler.elevenlabs),
    ("POST", r"/v2/upload", by_upload, Handler.upload),
    ("POST", r"/v2/transcript", "assemblyai", Handler.assemblyai_create),
    ("GET", r"/v2/transcript/([^/]+)", "assemblyai", Handler.assemblyai_status),
    ("GET", r"/v2/transcript/([^/]+)/sentences", "assemblyai", Handler.assemblyai_sentences),
    ("POST", r"/v2/jobs", "speechmatics", Handler.speechmatics_create),
    ("GET", r"/v2/jobs/([^/]+)", "speechmatics", Handler.speechmatics_status),
    ("GET", r"/v2/jobs/([^/]+)/transcript", "speechmatics", Handler.speechmatics_transcript),
    ("POST", r"/v2/pre-recorded", "gladia", Handler.gladia_create),
    ("GET", r"/v2/pre-recorded/([^/]+)", "gladia", Handler.gladia_status),
]


if __name__ == "__main__":
    options = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    options.add_argument("--port", type=int, default=0)
    options.add_argument("--key", default=KEY)
    arguments = options.parse_args()
    KEY = arguments.key
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler)
    server.daemon_threads = True
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
