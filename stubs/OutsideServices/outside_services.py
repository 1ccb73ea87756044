#!/usr/bin/env python3
"""Stand-in for the outside web services that the web app calls, on one loopback port.

It stands in for: Google sign-in (OAuth 2.0 with PKCE, OpenID userinfo), the Google Calendar
and People APIs as the app calls them, an AI service (Ollama's /api/tags, /api/show, /api/pull,
/api/chat, /api/embed, /api/generate and OpenAI's /v1/responses), the NBP exchange-rate API, the
statutory-interest feed, the VAT white list, the MF VAT check and VIES (SOAP), the CEIDG and
CEPiK registry gateways, the error-report receiver, the developer-log receiver and the SMS
gateway (send and credits). Each service keeps the path of the real one, so a setting of the web
app points at http://127.0.0.1:PORT plus that path (the README lists them).

Answers are computed from the request and from what this run sent before, kept in memory: rate
tables, interest rates, calendar events and contacts exist once they are posted to the same API
(as the provider's own clients would add them), models once pulled, SMS credits fall with each
message sent. GET /_log lists what the receivers took (error reports, logs, SMS).

    python3 stubs/OutsideServices/outside_services.py [PORT]   prints the port (0 or none: a free one)
"""
import base64, hashlib, json, re, secrets, sys, threading, time
from datetime import date, datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlencode, urlparse
from xml.etree import ElementTree

lock = threading.Lock()
codes, refresh, access, calendars, events, people = {}, {}, {}, {}, {}, {}
tables, interest, models, sent, sessions = [], {}, {}, [], set()
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
MF = "http://www.mf.gov.pl/uslugiBiznesowe/uslugiDomenowe/AP/WeryfikacjaVAT/2018/03/01"
VIES = "urn:ec.europa.eu:taxud:vies:services:checkVat:types"


def nip_valid(nip):
    weights = [6, 5, 7, 2, 3, 4, 5, 6, 7]
    return re.fullmatch(r"\d{10}", nip or "") is not None and \
        sum(int(d) * w for d, w in zip(nip, weights)) % 11 == int(nip[9])


def words(text):
    return re.findall(r"\w+", text or "")


def reply_text(model, messages):
    """The model's answer: what it was asked, counted, and the sources it was given cited."""
    question = next((m.get("content") or "" for m in reversed(messages) if m.get("role") == "user"), "")
    asked = question.split("\n\nDOKUMENTY SPRAWY:")[0].strip()
    cited = sorted(set(re.findall(r"^\[(\d+)\]", question, re.M)), key=int)
    text = f"{model}: pytanie „{asked[:200]}” ma {len(words(asked))} słów"
    return text + (", źródła " + " ".join(f"[{n}]" for n in cited) if cited else "") + "."


def vector(text, dimensions):
    values, block = [], 0
    while len(values) < dimensions:
        digest = hashlib.sha256(f"{block}:{text}".encode()).digest()
        values += [(b - 127.5) / 127.5 for b in digest]
        block += 1
    norm = sum(v * v for v in values[:dimensions]) ** 0.5
    return [round(v / norm, 6) for v in values[:dimensions]]


def soap(body):
    return ('<?xml version="1.0" encoding="UTF-8"?><s:Envelope xmlns:s="%s"><s:Body>%s</s:Body></s:Envelope>' % (SOAP, body))


def person(contact):
    return {k: v for k, v in contact.items() if not k.startswith("_")}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def answer(self, status, body=b"", kind="application/json; charset=utf-8", headers=()):
        if not isinstance(body, bytes):
            body = (json.dumps(body, ensure_ascii=False) if kind.startswith("application/json") else body).encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def text(self, body, status=200):
        self.answer(status, body, "text/plain; charset=utf-8")

    def error(self, status, message, reason=None):
        self.answer(status, {"error": {"code": status, "message": message, "details": [{"reason": reason or message}]}})

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def json(self):
        return json.loads(self.body() or b"{}")

    def form(self):
        return {k: v[0] for k, v in parse_qs(self.body().decode(), keep_blank_values=True).items()}

    def account(self):
        token = (self.headers.get("Authorization") or "").removeprefix("Bearer ")
        found = access.get(token)
        if found is None or found["expires"] < time.time():
            self.error(401, "Invalid Credentials", "authError")
            return None
        return found

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PATCH(self):
        self.route("PATCH")

    def do_DELETE(self):
        self.route("DELETE")

    def route(self, method):
        url = urlparse(self.path)
        self.query = {k: v[0] for k, v in parse_qs(url.query).items()}
        path = url.path
        with lock:
            for pattern, handler in ROUTES:
                match = re.fullmatch(pattern, method + " " + path)
                if match:
                    try:
                        return handler(self, *match.groups())
                    except (KeyError, ValueError, TypeError, AttributeError, ElementTree.ParseError) as error:
                        return self.answer(400, {"error": f"{method} {path}: {error!r}"})
            self.answer(404, {"error": f"{method} {path}: no such service here"})

    # Google sign-in: the consent page gives a code at once for the client that asked for it.
    def google_auth(self):
        q = self.query
        redirect = urlparse(q.get("redirect_uri", ""))
        if q.get("response_type") != "code" or not q.get("client_id") or redirect.hostname != "127.0.0.1" \
                or q.get("code_challenge_method") != "S256" or not q.get("code_challenge"):
            return self.text("invalid_request", 400)
        code = secrets.token_urlsafe(24)
        codes[code] = dict(q)
        location = q["redirect_uri"] + "?" + urlencode({"state": q.get("state", ""), "code": code, "scope": q.get("scope", "")})
        self.answer(302, b"", "text/plain", [("Location", location)])

    def google_token(self):
        f = self.form()
        if f.get("grant_type") == "authorization_code":
            asked = codes.pop(f.get("code", ""), None)
            verifier = base64.urlsafe_b64encode(hashlib.sha256(f.get("code_verifier", "").encode()).digest()).rstrip(b"=").decode()
            if not asked or asked["client_id"] != f.get("client_id") or asked["redirect_uri"] != f.get("redirect_uri") \
                    or asked["code_challenge"] != verifier or not f.get("client_secret"):
                return self.answer(400, {"error": "invalid_grant"})
            grant = secrets.token_urlsafe(32)
            subject = str(int(hashlib.sha256(asked["client_id"].encode()).hexdigest()[:15], 16))
            refresh[grant] = {"client": asked["client_id"], "secret": f["client_secret"], "scope": asked.get("scope", ""), "sub": subject}
        else:
            grant = f.get("refresh_token", "")
            if refresh.get(grant, {}).get("client") != f.get("client_id") or refresh[grant]["secret"] != f.get("client_secret"):
                return self.answer(400, {"error": "invalid_grant"})
        token = secrets.token_urlsafe(32)
        access[token] = dict(refresh[grant], expires=time.time() + 3599)
        answer = {"access_token": token, "expires_in": 3599, "scope": refresh[grant]["scope"], "token_type": "Bearer"}
        if f.get("grant_type") == "authorization_code":
            answer["refresh_token"] = grant
        self.answer(200, answer)

    def google_userinfo(self):
        if (who := self.account()) is not None:
            self.answer(200, {"sub": who["sub"]})

    # Google Calendar: the account's primary calendar and the events posted to it.
    def own_calendars(self, who):
        return calendars.setdefault(who["sub"], [{"id": f"konto{who['sub']}@gmail.com", "summary": f"Konto {who['sub']}",
                                                   "primary": True, "accessRole": "owner", "timeZone": "Europe/Warsaw"}])

    def calendar_list(self):
        if (who := self.account()) is not None:
            self.answer(200, {"items": self.own_calendars(who)})

    def calendar_events(self, calendar, event=None):
        who = self.account()
        if who is None:
            return
        if calendar not in [c["id"] for c in self.own_calendars(who)]:
            return self.error(404, "Not Found", "notFound")
        stored = events.setdefault(calendar, {})
        if self.command == "POST":
            value = self.json()
            if "start" not in value or "end" not in value:
                return self.error(400, "Missing end time.", "required")
            value.update(id=secrets.token_hex(8), status="confirmed",
                         updated=datetime.now(timezone.utc).isoformat(timespec="milliseconds").replace("+00:00", "Z"))
            stored[value["id"]] = value
            return self.answer(200, value)
        if event is not None:
            if stored.get(event, {}).get("status") != "confirmed":
                return self.error(410 if event in stored else 404, "Resource has been deleted", "deleted")
            stored[event]["status"] = "cancelled"
            return self.answer(204)

        def instant(value):
            text = value.get("dateTime") or value.get("date") + "T00:00:00+00:00"
            return datetime.fromisoformat(text.replace("Z", "+00:00"))
        low, high = (datetime.fromisoformat(self.query[k].replace("Z", "+00:00")) for k in ("timeMin", "timeMax"))
        found = [e for e in stored.values() if e["status"] == "confirmed" and instant(e["end"]) > low and instant(e["start"]) < high]
        start, size = int(self.query.get("pageToken") or 0), int(self.query.get("maxResults") or 250)
        page = {"items": found[start:start + size]}
        if start + size < len(found):
            page["nextPageToken"] = str(start + size)
        self.answer(200, page)

    # Google People: the account's contacts, each change numbered so a sync token reads the rest.
    def own_people(self, who):
        return people.setdefault(who["sub"], {"version": 0, "contacts": {}})

    def people_create(self):
        if (who := self.account()) is None:
            return
        book = self.own_people(who)
        book["version"] += 1
        key = secrets.token_hex(6)
        contact = dict(self.json(), resourceName="people/c" + key, _version=book["version"],
                       metadata={"sources": [{"type": "CONTACT", "id": key, "etag": f"e{book['version']}"}]})
        book["contacts"][contact["resourceName"]] = contact
        self.answer(200, person(contact))

    def people_connections(self):
        if (who := self.account()) is None:
            return
        book, since = self.own_people(who), self.query.get("syncToken")
        if since is not None and not re.fullmatch(r"s\d+", since):
            return self.error(400, "Sync token is expired.", "EXPIRED_SYNC_TOKEN")
        changed = [c for c in book["contacts"].values() if since is None and not c["metadata"].get("deleted")
                   or since is not None and c["_version"] > int(since[1:])]
        start, size = int(self.query.get("pageToken") or 0), int(self.query.get("pageSize") or 100)
        page = {"connections": [person(c) for c in changed[start:start + size]]}
        if start + size < len(changed):
            page["nextPageToken"] = str(start + size)
        else:
            page["nextSyncToken"] = f"s{book['version']}"
        self.answer(200, page)

    def people_get(self, name, update=None):
        if (who := self.account()) is None:
            return
        book = self.own_people(who)
        contact = book["contacts"].get(name)
        if contact is None or contact["metadata"].get("deleted"):
            return self.error(404, "Not Found", "notFound")
        if update:
            value = self.json()
            if value.get("metadata", {}).get("sources", [{}])[0].get("etag") != contact["metadata"]["sources"][0]["etag"]:
                return self.error(400, "The person resource has changed.", "failedPrecondition")
            book["version"] += 1
            for field in self.query.get("updatePersonFields", "").split(","):
                contact[field] = value.get(field, [])
            contact["_version"] = book["version"]
            contact["metadata"]["sources"][0]["etag"] = f"e{book['version']}"
        self.answer(200, person(contact))

    # AI: models exist once pulled; chat, generation and vectors are derived from the request.
    def ollama_pull(self):
        name = self.json().get("model") or ""
        if not name:
            return self.answer(400, {"error": "model is required"})
        models[name] = ["embedding"] if "embed" in name else ["completion", "tools"]
        self.answer(200, {"status": "success"})

    def ollama_tags(self):
        self.answer(200, {"models": [{"name": n, "model": n, "capabilities": c, "details": {"family": n.split(":")[0]}}
                                     for n, c in models.items()]})

    def ollama_model(self, value, capability):
        if capability not in models.get(value.get("model"), []):
            self.answer(404, {"error": f"model '{value.get('model')}' not found"})
            return False
        return True

    def ollama_show(self):
        value = self.json()
        if value.get("model") in models:
            return self.answer(200, {"capabilities": models[value["model"]], "details": {}})
        self.answer(404, {"error": "model not found"})

    def ollama_chat(self):
        value = self.json()
        if self.ollama_model(value, "completion"):
            self.answer(200, {"model": value["model"], "created_at": datetime.now(timezone.utc).isoformat(), "done": True,
                              "done_reason": "stop", "message": {"role": "assistant", "content": reply_text(value["model"], value["messages"])}})

    def ollama_generate(self):
        value = self.json()
        if not self.ollama_model(value, "completion"):
            return
        text = reply_text(value["model"], [{"role": "user", "content": value.get("prompt", "")}])
        if not value.get("stream", True):
            return self.answer(200, {"model": value["model"], "response": text, "done": True})
        lines = [{"response": word + " ", "done": False} for word in text.split(" ")] + [{"response": "", "done": True}]
        self.answer(200, "\n".join(json.dumps(line, ensure_ascii=False) for line in lines).encode(), "application/x-ndjson")

    def ollama_embed(self):
        value = self.json()
        if self.ollama_model(value, "embedding"):
            texts = value["input"] if isinstance(value["input"], list) else [value["input"]]
            self.answer(200, {"model": value["model"], "embeddings": [vector(t, int(value.get("dimensions") or 768)) for t in texts]})

    def openai_responses(self):
        if not (self.headers.get("Authorization") or "").removeprefix("Bearer ").strip():
            return self.answer(401, {"error": {"message": "No API key provided."}})
        value = self.json()
        given = value.get("input")
        messages = [{"role": "user", "content": given}] if isinstance(given, str) else given
        text = reply_text(value.get("model", ""), [m for m in messages if isinstance(m.get("content"), str)])
        self.answer(200, {"id": "resp_" + secrets.token_hex(8), "status": "completed", "model": value.get("model"),
                          "output": [{"type": "message", "role": "assistant", "content": [{"type": "output_text", "text": text}]}]})

    # NBP: tables published here (POST, numbered per year) are the ones read back.
    def nbp_publish(self):
        value = self.json()
        day = date.fromisoformat(value["effectiveDate"])
        number = 1 + sum(1 for t in tables if t["effectiveDate"].startswith(str(day.year)))
        table = {"table": "A", "no": f"{number:03d}/A/NBP/{day.year}", "effectiveDate": day.isoformat(), "rates": value["rates"]}
        tables.append(table)
        self.answer(200, table)

    def nbp_last(self, count):
        found = sorted(tables, key=lambda t: t["effectiveDate"])[-int(count):]
        self.answer(200, found) if found else self.text("404 NotFound - Not Found - Brak danych", 404)

    def nbp_rates(self, table, code, start, end):
        rates = [(t, r) for t in tables if table.upper() == t["table"] and start <= t["effectiveDate"] <= end
                 for r in t["rates"] if r["code"] == code.upper()]
        if not rates:
            return self.text("404 NotFound - Not Found - Brak danych", 404)
        self.answer(200, {"table": table.upper(), "currency": rates[0][1]["currency"], "code": code.upper(),
                          "rates": [{"no": t["no"], "effectiveDate": t["effectiveDate"], "mid": r["mid"]} for t, r in rates]})

    def interest_feed(self):
        if self.command == "POST":
            for row in self.json():
                interest[(int(row["kind"]), row["date"])] = row["rate"]
            return self.answer(200, {"rates": len(interest)})
        rows = "".join(f'<odsetki kind="{k}" date="{d}" rate="{r}"/>' for (k, d), r in sorted(interest.items()))
        self.answer(200, f'<?xml version="1.0" encoding="utf-8"?><stopy>{rows}</stopy>', "application/xml; charset=utf-8")

    # Tax registers: a NIP with a valid check digit belongs to an active taxpayer named after it.
    def vat_status(self):
        nip = self.form().get("nip", "")
        if not re.fullmatch(r"\d{10}", nip):
            return self.answer(400, {"code": "WL-113", "message": "Pole 'nip' ma nieprawidłową długość."})
        active = nip_valid(nip)
        self.answer(200, {"result": {"requestId": secrets.token_hex(4), "subject": {
            "name": f"PODMIOT {nip}", "nip": nip, "statusVat": "Czynny" if active else "Niezarejestrowany",
            "regon": nip[:9], "pesel": None, "krs": None, "residenceAddress": None, "workingAddress": f"UL. PODATKOWA {nip[-2:]}, 00-950 WARSZAWA",
            "registrationLegalDate": "2010-01-01" if active else None, "registrationDenialBasis": None, "registrationDenialDate": None,
            "restorationBasis": None, "restorationDate": None, "removalBasis": None, "removalDate": None, "hasVirtualAccounts": False,
            "accountNumbers": ["%026d" % (int(nip) * 7919)] if active else []}}})

    def vat_check(self):
        request = ElementTree.fromstring(self.body())
        nip = request.findtext(f".//{{{MF}}}NIP") or ""
        code, message = ("C", "Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT czynny") \
            if nip_valid(nip) else ("N", "Podmiot o podanym identyfikatorze podatkowym NIP nie jest zarejestrowany jako podatnik VAT")
        self.answer(200, soap(f'<WynikOperacji xmlns="{MF}"><Kod>{code}</Kod><Komunikat>{message}</Komunikat></WynikOperacji>'),
                    "text/xml; charset=utf-8")

    def vies(self):
        request = ElementTree.fromstring(self.body())
        country, number = request.findtext(f".//{{{VIES}}}countryCode"), request.findtext(f".//{{{VIES}}}vatNumber")
        valid = country != "PL" or nip_valid(number)
        self.answer(200, soap(f'<checkVatResponse xmlns="{VIES}"><countryCode>{country}</countryCode><vatNumber>{number}</vatNumber>'
                              f'<requestDate>{date.today()}</requestDate><valid>{str(valid).lower()}</valid>'
                              f'<name>{"PODMIOT " + country + number if valid else "---"}</name><address>{"UL. UNIJNA " + number[-2:] if valid else "---"}</address>'
                              f'</checkVatResponse>'), "text/xml; charset=utf-8")

    def ceidg(self):
        f = self.form()
        if not f.get("sid") or f["sid"] not in sessions:
            sid = secrets.token_hex(8)
            sessions.add(sid)
            return self.text("sid=" + sid)
        nip = f.get("nip") or ""
        if not nip_valid(nip) and not f.get("regon") and not f.get("krs"):
            return self.text("not found")
        key = nip or f.get("regon") or f.get("krs")
        self.text(f"data=nazwa=PODMIOT {key};nip={nip or key[:10]};regon={(f.get('regon') or key)[:9]};wojewodztwo=MAZOWIECKIE;"
                  f"powiat=Warszawa;gmina=Warszawa;miejscowosc=Warszawa;poczta=Warszawa;kod_pocztowy=00-{key[-3:]};"
                  f"ulica=ul. Rejestrowa;numer_budynku={int(key[-2:]) + 1};numer_lokalu=;")

    def cepik(self):
        f = self.form()
        if not re.fullmatch(r"[A-HJ-NPR-Z0-9]{17}", f.get("vin", "")):
            return self.text("error: niepoprawny VIN")
        self.answer(200, f"data=<pojazd><nrRejestracyjny>{f['rej']}</nrRejestracyjny><vin>{f['vin']}</vin>"
                         f"<dataPierwszejRejestracji>{f['data']}</dataPierwszejRejestracji><rokProdukcji>{f['data'][:4]}</rokProdukcji>"
                         f"</pojazd>", "text/plain; charset=utf-8")

    # Receivers: error reports, developer logs and SMS are kept for GET /_log.
    def error_report(self):
        f = self.form()
        try:
            incident = json.loads(f.get("code", "").split("\n\n")[0]).get("id")
        except ValueError:
            incident = None
        same = sum(1 for s in sent if s["kind"] == "error" and s["hash_id"] == f.get("hash_id"))
        sent.append({"kind": "error", "id": incident, "hash_id": f.get("hash_id"), "message": f.get("oes"), "email": f.get("email")})
        self.text("1" if same else "0")

    def report_status(self):
        known = {s["id"] for s in sent if s["kind"] == "error"}
        self.answer(200, {i: "received" if i in known else "unknown" for i in self.json().get("ids", [])})

    def developer_logs(self):
        text = self.body().decode()
        lines = text.split("\r\n") if text else []
        sent.append({"kind": "logs", "lines": len(lines), "first": lines[:1], "last": lines[-1:]})
        self.text(f"OK {len(lines)}")

    def sms(self):
        f = self.form()
        if not f.get("login") or not f.get("password"):
            return self.text("E:1 Bledny login lub haslo")
        used = sum(s["cost"] for s in sent if s["kind"] == "sms" and s["login"] == f["login"])
        if f.get("cmd") == "credits":
            return self.text(str(100 - used))
        cost = {"sendsms": 1, "sendflashsms": 1, "sendpremiumsms": 2}.get(f.get("cmd"))
        if cost is None or not re.fullmatch(r"48\d{9}", f.get("p1", "")) or not f.get("p2"):
            return self.text("E:2 Bledne parametry")
        if used + cost > 100:
            return self.text("E:3 Brak kredytow")
        number = 1 + sum(1 for s in sent if s["kind"] == "sms")
        sent.append({"kind": "sms", "id": f"sms-{number}", "login": f["login"], "cost": cost, "to": f["p1"], "text": f["p2"], "sender": f.get("p3", "")})
        self.text(f"002;sms-{number}")

    def log(self):
        self.answer(200, sent)


ROUTES = [
    (r"GET /o/oauth2/v2/auth", Handler.google_auth),
    (r"POST /token", Handler.google_token),
    (r"GET /v1/userinfo", Handler.google_userinfo),
    (r"GET /calendar/v3/users/me/calendarList", Handler.calendar_list),
    (r"(?:GET|POST) /calendar/v3/calendars/([^/]+)/events", lambda h, c: h.calendar_events(unquote(c))),
    (r"DELETE /calendar/v3/calendars/([^/]+)/events/([^/]+)", lambda h, c, e: h.calendar_events(unquote(c), unquote(e))),
    (r"POST /v1/people:createContact", Handler.people_create),
    (r"GET /v1/people/me/connections", Handler.people_connections),
    (r"GET /v1/(people/[A-Za-z0-9_-]+)", Handler.people_get),
    (r"PATCH /v1/(people/[A-Za-z0-9_-]+):(updateContact)", Handler.people_get),
    (r"POST /api/pull", Handler.ollama_pull),
    (r"GET /api/tags", Handler.ollama_tags),
    (r"POST /api/show", Handler.ollama_show),
    (r"POST /api/chat", Handler.ollama_chat),
    (r"POST /api/generate", Handler.ollama_generate),
    (r"POST /api/embed", Handler.ollama_embed),
    (r"POST /v1/responses", Handler.openai_responses),
    (r"POST /api/exchangerates/tables/a/?", Handler.nbp_publish),
    (r"GET /api/exchangerates/tables/a/last/(\d+)/?", Handler.nbp_last),
    (r"GET /api/exchangerates/rates/([abAB])/([A-Za-z]{3})/([\d-]{10})/([\d-]{10})/?", Handler.nbp_rates),
    (r"(?:GET|POST) /odsetki\.xml", Handler.interest_feed),
    (r"POST /vat/", Handler.vat_status),
    (r"POST /", Handler.vat_check),
    (r"POST /taxation_customs/vies/services/checkVatService", Handler.vies),
    (r"POST /ceidg/index\.php", Handler.ceidg),
    (r"POST /cepik/index\.php", Handler.cepik),
    (r"POST /api/desktop/errors\.php", Handler.error_report),
    (r"POST /api/desktop/report-status\.php", Handler.report_status),
    (r"POST /api/desktop/logs\.php", Handler.developer_logs),
    (r"POST /smsmaxapi/smsmaxapi\.php", Handler.sms),
    (r"GET /_log", Handler.log),
]

if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
