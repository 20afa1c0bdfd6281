"""Stand-in for the WSD (Web Services on Devices) scan side of the network printers, a module of
printer.py. Every device of printers.json answers a unicast WS-Discovery Probe on its own address
(UDP 3702) with a ProbeMatch, and serves on its HTTP port 80:
  /wsd/device  WS-Transfer Get: device metadata (model, and a Hosted ScannerServiceType address
               unless the device has "scanner": false, i.e. its scan service is turned off)
  /wsd/scan    the scanner service: WS-Eventing Subscribe / Renew / Unsubscribe (subscription
               manager with an Identifier, a DestinationToken per subscriber), GetScannerElements
               (description, configuration with platen and ADF, status, DefaultScanTicket),
               CreateScanJob (JobId / JobToken for the ScanIdentifier of a posted event) and
               RetrieveImage (multipart reply with a JPEG page drawn here at the ticket's size,
               resolution and colour, ClientErrorNoImagesAvailable after the last page).
Control commands (POST http://127.0.0.1:5398/<name>?ip=<device ip>):
  scan?source=Platen|ADF&pages=N[&to=<display name>]  the scan button: loads the pages and posts
               ScanAvailableEvent to the notify address of the chosen (default: newest) subscriber
  wsd          lists the current subscribers (display name, notify address, expiry)
"""
import http.client, re, socket, threading, time, urllib.parse, uuid

SOAP = "http://www.w3.org/2003/05/soap-envelope"
ADDR = "http://schemas.xmlsoap.org/ws/2004/08/addressing"
EVT = "http://schemas.xmlsoap.org/ws/2004/08/eventing"
DISC = "http://schemas.xmlsoap.org/ws/2005/04/discovery"
SCAN = "http://schemas.microsoft.com/windows/2006/08/wdp/scan"
DPWS = "http://schemas.xmlsoap.org/ws/2006/02/devprof"
MEX = "http://schemas.xmlsoap.org/ws/2004/09/mex"
ANON = ADDR + "/role/anonymous"
LOCK = threading.RLock()


def tag(xml, local):
    """Text of the first element with this local name under any prefix ('' when absent)."""
    m = re.search(r"<(?:[\w-]+:)?%s(?:\s[^>]*)?>([^<]*)</(?:[\w-]+:)?%s>" % (local, local), xml)
    return m.group(1).strip().replace("&lt;", "<").replace("&gt;", ">").replace("&quot;", '"').replace("&amp;", "&") if m else ""


def esc(s):
    return str(s).replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;")


def envelope(action, body, to=ANON, relates=None, header=""):
    return ('<?xml version="1.0" encoding="UTF-8"?><soap:Envelope xmlns:soap="%s" xmlns:wsa="%s" xmlns:wse="%s" '
            'xmlns:wsd="%s" xmlns:sca="%s" xmlns:wsdp="%s" xmlns:mex="%s"><soap:Header><wsa:To>%s</wsa:To><wsa:Action>%s</wsa:Action>'
            '<wsa:MessageID>urn:uuid:%s</wsa:MessageID>%s%s</soap:Header><soap:Body>%s</soap:Body></soap:Envelope>'
            % (SOAP, ADDR, EVT, DISC, SCAN, DPWS, MEX, esc(to), action, uuid.uuid4(),
               "<wsa:RelatesTo>%s</wsa:RelatesTo>" % esc(relates) if relates else "", header, body)).encode("utf-8")


def fault(code, subcode, text, status=400):
    body = ('<soap:Fault><soap:Code><soap:Value>soap:%s</soap:Value><soap:Subcode><soap:Value>%s</soap:Value></soap:Subcode></soap:Code>'
            '<soap:Reason><soap:Text xml:lang="en">%s</soap:Text></soap:Reason></soap:Fault>' % (code, subcode, esc(text)))
    return status, envelope(ADDR + "/fault", body), "application/soap+xml; charset=utf-8"


def reply(request, action, body):
    return 200, envelope(action, body, relates=tag(request.text, "MessageID")), "application/soap+xml; charset=utf-8"


def duration(text, limit=3600):
    """Seconds of an xs:duration like PT1H / PT30M / PT90S (absent or odd: the limit), at most limit."""
    m = re.match(r"^P(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$", text or "")
    if not m or not text.strip("PT"):
        return limit
    d, h, mi, s = (int(x or 0) for x in m.groups())
    return max(1, min(limit, ((d * 24 + h) * 60 + mi) * 60 + s))


def state(device):
    with LOCK:
        return device.setdefault("wsd", {"uuid": str(uuid.uuid5(uuid.NAMESPACE_DNS, device["ip"])), "subs": {},
                                         "scans": {}, "jobs": {}, "next_job": 1})


def live_subs(device):
    st = state(device)
    now = time.time()
    with LOCK:
        for sid in [k for k, v in st["subs"].items() if v["expires"] < now]:
            del st["subs"][sid]
        return dict(st["subs"])


# ---------- WS-Discovery (UDP 3702) ----------

def serve_discovery(device):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    # Shared with the tray's own Hello listener on 0.0.0.0:3702; unicast to this address comes here.
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind((device["ip"], 3702))
    types = "wsdp:Device wscn:ScanDeviceType wprt:PrintDeviceType"
    while True:
        data, peer = sock.recvfrom(65536)
        text = data.decode("utf-8", "replace")
        if "/discovery/Probe" not in text:
            continue
        wanted = [t.split(":")[-1] for t in tag(text, "Types").split()]
        if any(w not in [t.split(":")[-1] for t in types.split()] for w in wanted):
            continue
        body = ('<wsd:ProbeMatches><wsd:ProbeMatch><wsa:EndpointReference><wsa:Address>urn:uuid:%s</wsa:Address></wsa:EndpointReference>'
                '<wsd:Types xmlns:wscn="%s" xmlns:wprt="http://schemas.microsoft.com/windows/2006/08/wdp/print">%s</wsd:Types>'
                '<wsd:XAddrs>http://%s:80/wsd/device</wsd:XAddrs><wsd:MetadataVersion>1</wsd:MetadataVersion></wsd:ProbeMatch></wsd:ProbeMatches>'
                % (state(device)["uuid"], SCAN, types, device["ip"]))
        sock.sendto(envelope(DISC + "/ProbeMatches", body, relates=tag(text, "MessageID")), peer)


# ---------- device metadata ----------

def device_service(device, request):
    request.text = request.body.decode("utf-8", "replace")
    if "/transfer/Get" not in tag(request.text, "Action"):
        return fault("Sender", "wsa:ActionNotSupported", "only Get")
    to = tag(request.text, "To")
    if to not in ("urn:uuid:" + state(device)["uuid"], "http://%s:80/wsd/device" % device["ip"], "http://%s/wsd/device" % device["ip"]):
        return fault("Sender", "wsa:DestinationUnreachable", "unknown endpoint " + to)
    hosted = ('<wsdp:Hosted><wsa:EndpointReference><wsa:Address>http://%s:80/wsd/print</wsa:Address></wsa:EndpointReference>'
              '<wsdp:Types>wprt:PrinterServiceType</wsdp:Types><wsdp:ServiceId>uri:print</wsdp:ServiceId></wsdp:Hosted>' % device["ip"])
    if device.get("scanner", True):
        hosted += ('<wsdp:Hosted><wsa:EndpointReference><wsa:Address>http://%s:80/wsd/scan</wsa:Address></wsa:EndpointReference>'
                   '<wsdp:Types>wscn:ScannerServiceType</wsdp:Types><wsdp:ServiceId>uri:scan</wsdp:ServiceId></wsdp:Hosted>' % device["ip"])
    maker = device["model"].split()[0]
    body = ('<mex:Metadata xmlns:wscn="%s" xmlns:wprt="http://schemas.microsoft.com/windows/2006/08/wdp/print">'
            '<mex:MetadataSection Dialect="%s/ThisModel"><wsdp:ThisModel><wsdp:Manufacturer>%s</wsdp:Manufacturer>'
            '<wsdp:ModelName>%s</wsdp:ModelName></wsdp:ThisModel></mex:MetadataSection>'
            '<mex:MetadataSection Dialect="%s/ThisDevice"><wsdp:ThisDevice><wsdp:FriendlyName>%s (%s)</wsdp:FriendlyName>'
            '<wsdp:SerialNumber>%s</wsdp:SerialNumber></wsdp:ThisDevice></mex:MetadataSection>'
            '<mex:MetadataSection Dialect="%s/Relationship"><wsdp:Relationship Type="%s/host"><wsdp:Host><wsa:EndpointReference>'
            '<wsa:Address>urn:uuid:%s</wsa:Address></wsa:EndpointReference><wsdp:Types>wsdp:Device</wsdp:Types></wsdp:Host>%s'
            '</wsdp:Relationship></mex:MetadataSection></mex:Metadata>'
            % (SCAN, DPWS, esc(maker), esc(device["model"]), DPWS, esc(device["model"]), device["ip"],
               device.get("mac", "").replace(":", ""), DPWS, DPWS, state(device)["uuid"], hosted))
    return reply(request, "http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse", body)


# ---------- scanner service ----------

def elements(device):
    res = "".join("<sca:Width>%d</sca:Width>" % r for r in (75, 150, 200, 300, 600))
    res_h = res.replace("Width", "Height")
    colors = "<sca:ColorEntry>RGB24</sca:ColorEntry><sca:ColorEntry>Grayscale8</sca:ColorEntry>"
    adf = ('<sca:ADF><sca:ADFSupportsDuplex>false</sca:ADFSupportsDuplex><sca:ADFFront><sca:ADFColor>%s</sca:ADFColor>'
           '<sca:ADFMinimumSize><sca:Width>2000</sca:Width><sca:Height>2800</sca:Height></sca:ADFMinimumSize>'
           '<sca:ADFMaximumSize><sca:Width>8500</sca:Width><sca:Height>14000</sca:Height></sca:ADFMaximumSize>'
           '<sca:ADFResolutions><sca:Widths>%s</sca:Widths><sca:Heights>%s</sca:Heights></sca:ADFResolutions></sca:ADFFront></sca:ADF>'
           % (colors, res, res_h)) if device.get("adf", True) else ""
    return ('<sca:ElementData Name="sca:ScannerDescription" Valid="true"><sca:ScannerDescription><sca:ScannerName>%s</sca:ScannerName>'
            '<sca:ScannerInfo>%s</sca:ScannerInfo></sca:ScannerDescription></sca:ElementData>'
            '<sca:ElementData Name="sca:ScannerConfiguration" Valid="true"><sca:ScannerConfiguration><sca:DeviceSettings>'
            '<sca:FormatsSupported><sca:FormatValue>jfif</sca:FormatValue><sca:FormatValue>exif</sca:FormatValue></sca:FormatsSupported>'
            '<sca:ContentTypesSupported><sca:ContentTypeValue>Auto</sca:ContentTypeValue></sca:ContentTypesSupported></sca:DeviceSettings>'
            '<sca:Platen><sca:PlatenColor>%s</sca:PlatenColor><sca:PlatenMinimumSize><sca:Width>500</sca:Width><sca:Height>500</sca:Height></sca:PlatenMinimumSize>'
            '<sca:PlatenMaximumSize><sca:Width>8500</sca:Width><sca:Height>11690</sca:Height></sca:PlatenMaximumSize>'
            '<sca:PlatenResolutions><sca:Widths>%s</sca:Widths><sca:Heights>%s</sca:Heights></sca:PlatenResolutions></sca:Platen>%s'
            '</sca:ScannerConfiguration></sca:ElementData>'
            '<sca:ElementData Name="sca:ScannerStatus" Valid="true"><sca:ScannerStatus><sca:ScannerState>Idle</sca:ScannerState></sca:ScannerStatus></sca:ElementData>'
            '<sca:ElementData Name="sca:DefaultScanTicket" Valid="true"><sca:DefaultScanTicket><sca:JobDescription><sca:JobName>Scan</sca:JobName>'
            '<sca:JobOriginatingUserName>panel</sca:JobOriginatingUserName></sca:JobDescription><sca:DocumentParameters>'
            '<sca:Format>jfif</sca:Format><sca:CompressionQualityFactor>85</sca:CompressionQualityFactor><sca:ImagesToTransfer>1</sca:ImagesToTransfer>'
            '<sca:InputSource>Platen</sca:InputSource><sca:ContentType>Auto</sca:ContentType><sca:Exposure><sca:AutoExposure>true</sca:AutoExposure></sca:Exposure>'
            '<sca:Scaling><sca:ScalingWidth>100</sca:ScalingWidth><sca:ScalingHeight>100</sca:ScalingHeight></sca:Scaling><sca:Rotation>0</sca:Rotation>'
            '<sca:MediaSides><sca:MediaFront><sca:ColorProcessing>RGB24</sca:ColorProcessing><sca:Resolution><sca:Width>200</sca:Width><sca:Height>200</sca:Height></sca:Resolution>'
            '</sca:MediaFront></sca:MediaSides></sca:DocumentParameters></sca:DefaultScanTicket></sca:ElementData>'
            % (esc(device["model"]), device["ip"], colors, res, res_h, adf))


def scan_service(device, request):
    request.text = text = request.body.decode("utf-8", "replace")
    action = tag(text, "Action")
    name = action.rsplit("/", 1)[-1]
    st = state(device)
    if not device.get("scanner", True):
        return fault("Sender", "wsa:DestinationUnreachable", "scan service off")
    if action == EVT + "/Subscribe":
        notify = tag(re.search(r"NotifyTo>(.*?)</[^>]*NotifyTo>", text, re.S).group(1), "Address") if "NotifyTo>" in text else ""
        if not notify.startswith("http"):
            return fault("Sender", "wse:DeliveryModeRequestedUnavailable", "no NotifyTo address")
        if "ScanAvailableEvent" not in tag(text, "Filter"):
            return fault("Sender", "wse:FilteringRequestedUnavailable", "only ScanAvailableEvent")
        sid, token, seconds = "urn:uuid:%s" % uuid.uuid4(), "tok-%s" % uuid.uuid4().hex[:12], duration(tag(text, "Expires"))
        with LOCK:
            st["subs"][sid] = {"notify": notify, "name": tag(text, "ClientDisplayName"), "context": tag(text, "ClientContext"),
                               "token": token, "expires": time.time() + seconds}
        return reply(request, EVT + "/SubscribeResponse",
                     '<wse:SubscribeResponse><wse:SubscriptionManager><wsa:Address>http://%s:80/wsd/scan</wsa:Address><wsa:ReferenceParameters>'
                     '<wse:Identifier>%s</wse:Identifier></wsa:ReferenceParameters></wse:SubscriptionManager><wse:Expires>PT%dS</wse:Expires>'
                     '<sca:DestinationResponses><sca:DestinationResponse><sca:ClientContext>%s</sca:ClientContext><sca:DestinationToken>%s</sca:DestinationToken>'
                     '</sca:DestinationResponse></sca:DestinationResponses></wse:SubscribeResponse>'
                     % (device["ip"], sid, seconds, esc(tag(text, "ClientContext")), token))
    if action in (EVT + "/Renew", EVT + "/Unsubscribe", EVT + "/GetStatus"):
        sid = tag(text, "Identifier")
        if sid not in live_subs(device):
            return fault("Receiver", "wse:InvalidMessage" if name != "Renew" else "wse:UnableToRenew", "unknown subscription " + sid)
        with LOCK:
            if name == "Unsubscribe":
                del st["subs"][sid]
                return reply(request, EVT + "/UnsubscribeResponse", "")
            if name == "Renew":
                st["subs"][sid]["expires"] = time.time() + duration(tag(text, "Expires"))
            left = int(st["subs"][sid]["expires"] - time.time())
        return reply(request, action + "Response", "<wse:%sResponse><wse:Expires>PT%dS</wse:Expires></wse:%sResponse>" % (name, left, name))
    if action == SCAN + "/GetScannerElements":
        return reply(request, SCAN + "/GetScannerElementsResponse",
                     "<sca:GetScannerElementsResponse><sca:ScannerElements>%s</sca:ScannerElements></sca:GetScannerElementsResponse>" % elements(device))
    if action == SCAN + "/CreateScanJob":
        scan_id, dest = tag(text, "ScanIdentifier"), tag(text, "DestinationToken")
        with LOCK:
            scan = st["scans"].get(scan_id)
            if scan is None:
                return fault("Sender", "wscn:ClientErrorInvalidScanIdentifier", "no scan " + scan_id)
            if dest != scan["token"]:
                return fault("Sender", "wscn:ClientErrorInvalidDestinationToken", "wrong destination token")
            source = tag(text, "InputSource") or "Platen"
            if tag(text, "Format") not in ("jfif", "exif"):
                return fault("Sender", "wscn:ClientErrorFormatNotSupported", "format " + tag(text, "Format"))
            pages = scan["pages"] if source == scan["source"] else 0
            wanted = int(tag(text, "ImagesToTransfer") or 0)
            if wanted > 0:
                pages = min(pages, wanted)
            res = re.search(r":Resolution>\s*<\w+:Width>(\d+)<", text)
            dpi = int(res.group(1)) if res else 200
            size = re.search(r":InputMediaSize>\s*<\w+:Width>(\d+)</\w+:Width>\s*<\w+:Height>(\d+)<", text)
            w, h = (int(size.group(1)), int(size.group(2))) if size else (8500, 11000)
            job_id = str(st["next_job"])
            st["next_job"] += 1
            st["jobs"][job_id] = {"token": "job-%s" % uuid.uuid4().hex[:10], "left": pages, "pages": pages, "dpi": dpi,
                                  "px": (w * dpi // 1000, h * dpi // 1000), "gray": tag(text, "ColorProcessing") == "Grayscale8",
                                  "source": source}
            del st["scans"][scan_id]
            job = st["jobs"][job_id]
        return reply(request, SCAN + "/CreateScanJobResponse",
                     '<sca:CreateScanJobResponse><sca:JobId>%s</sca:JobId><sca:JobToken>%s</sca:JobToken><sca:ImageInformation><sca:MediaFrontImageInfo>'
                     '<sca:PixelsPerLine>%d</sca:PixelsPerLine><sca:NumberOfLines>%d</sca:NumberOfLines><sca:BytesPerLine>%d</sca:BytesPerLine>'
                     '</sca:MediaFrontImageInfo></sca:ImageInformation></sca:CreateScanJobResponse>'
                     % (job_id, job["token"], job["px"][0], job["px"][1], job["px"][0] * (1 if job["gray"] else 3)))
    if action == SCAN + "/RetrieveImage":
        job_id = tag(text, "JobId")
        with LOCK:
            job = st["jobs"].get(job_id)
            if job is None:
                return fault("Sender", "wscn:ClientErrorInvalidJobId", "no job " + job_id)
            if tag(text, "JobToken") != job["token"]:
                return fault("Sender", "wscn:ClientErrorInvalidJobToken", "wrong job token")
            if job["left"] <= 0:
                del st["jobs"][job_id]
                return fault("Sender", "wscn:ClientErrorNoImagesAvailable", "No images available")
            page = job["pages"] - job["left"] + 1
            job["left"] -= 1
        image = page_jpeg(job["px"], job["dpi"], job["gray"], "%s %d/%d" % ("ADF" if job["source"] == "ADF" else "PLATEN", page, job["pages"]))
        boundary = "uuid:" + str(uuid.uuid4())
        soap = envelope(SCAN + "/RetrieveImageResponse",
                        '<sca:RetrieveImageResponse><sca:ScanData><xop:Include xmlns:xop="http://www.w3.org/2004/08/xop/include" href="cid:image"/>'
                        '</sca:ScanData></sca:RetrieveImageResponse>', relates=tag(text, "MessageID"))
        body = (("--%s\r\nContent-Type: application/xop+xml; charset=UTF-8; type=\"application/soap+xml\"\r\nContent-ID: <soap>\r\n\r\n" % boundary).encode()
                + soap + ("\r\n--%s\r\nContent-Type: application/binary\r\nContent-ID: <image>\r\n\r\n" % boundary).encode()
                + image + ("\r\n--%s--\r\n" % boundary).encode())
        return 200, body, 'multipart/related; type="application/xop+xml"; start="<soap>"; start-info="application/soap+xml"; boundary="%s"' % boundary
    return fault("Sender", "wsa:ActionNotSupported", "unknown action " + action)


# ---------- the scan button ----------

def scan_button(device, query):
    """Loads the pages on the platen (one) or into the ADF (pages=N) and posts ScanAvailableEvent
    to the chosen subscriber, as the panel's 'scan to computer' does."""
    source = query.get("source", "Platen")
    pages = 1 if source == "Platen" else int(query.get("pages", "1"))
    subs = live_subs(device)
    chosen = [(k, v) for k, v in subs.items() if v["name"] == query["to"]] if "to" in query else list(subs.items())[-1:]
    if not chosen:
        return {"error": "no subscriber" + (" named " + query["to"] if "to" in query else "")}
    sid, sub = chosen[0]
    scan_id = "scan-%s" % uuid.uuid4().hex[:8]
    with LOCK:
        state(device)["scans"][scan_id] = {"token": sub["token"], "source": source, "pages": pages}
    body = ("<sca:ScanAvailableEvent><sca:ClientContext>%s</sca:ClientContext><sca:ScanIdentifier>%s</sca:ScanIdentifier>"
            "<sca:InputSource>%s</sca:InputSource></sca:ScanAvailableEvent>" % (esc(sub["context"]), scan_id, source))
    url = urllib.parse.urlsplit(sub["notify"])
    conn = http.client.HTTPConnection(url.hostname, url.port or 80, timeout=10, source_address=(device["ip"], 0))
    conn.request("POST", url.path or "/", envelope(SCAN + "/ScanAvailableEvent", body, to=sub["notify"],
                                                   header="<wse:Identifier>%s</wse:Identifier>" % sid),
                 {"Content-Type": "application/soap+xml; charset=utf-8"})
    status = conn.getresponse().status
    conn.close()
    return {"posted": sub["notify"], "to": sub["name"], "status": status, "scanIdentifier": scan_id, "source": source, "pages": pages}


def list_subs(device, query):
    return [{"name": v["name"], "notify": v["notify"], "expires": int(v["expires"] - time.time())} for v in live_subs(device).values()]


# ---------- a small baseline JPEG encoder (every 8x8 block one flat colour: DC terms only) ----------

FONT = {"0": [14, 17, 19, 21, 25, 17, 14], "1": [4, 12, 4, 4, 4, 4, 14], "2": [14, 17, 1, 2, 4, 8, 31],
        "3": [31, 2, 4, 2, 1, 17, 14], "4": [2, 6, 10, 18, 31, 2, 2], "5": [31, 16, 30, 1, 1, 17, 14],
        "6": [6, 8, 16, 30, 17, 17, 14], "7": [31, 1, 2, 4, 8, 8, 8], "8": [14, 17, 17, 14, 17, 17, 14],
        "9": [14, 17, 17, 15, 1, 2, 12], "/": [1, 1, 2, 4, 8, 16, 16], "A": [14, 17, 17, 31, 17, 17, 17],
        "D": [30, 17, 17, 17, 17, 17, 30], "E": [31, 16, 16, 30, 16, 16, 31], "F": [31, 16, 16, 30, 16, 16, 16],
        "L": [16, 16, 16, 16, 16, 16, 31], "N": [17, 25, 21, 19, 17, 17, 17], "P": [30, 17, 17, 30, 16, 16, 16],
        "T": [31, 4, 4, 4, 4, 4, 4], " ": [0] * 7}   # 5x7 glyphs, one 5-bit row each
DC_BITS = [0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0]
DC_VALS = list(range(12))


def glyph_rows(ch):
    return [[row >> (4 - x) & 1 for x in range(5)] for row in FONT.get(ch, FONT[" "])]


def huffman(bits, vals):
    codes, code, k = {}, 0, 0
    for length in range(1, 17):
        for _ in range(bits[length - 1]):
            codes[vals[k]] = format(code, "0%db" % length)
            code, k = code + 1, k + 1
        code <<= 1
    return codes


def page_jpeg(size, dpi, gray, label):
    width, height = max(size[0], 16), max(size[1], 16)
    bw, bh = (width + 7) // 8, (height + 7) // 8
    white, ink, band = (255, 255, 255), (20, 20, 20), (40, 90, 200)
    grid = [[white] * bw for _ in range(bh)]
    for y in range(max(1, bh // 14)):
        grid[y] = [band] * bw
    cell = max(1, bw // (len(label) * 6 + 2))
    for i, ch in enumerate(label):
        for gy, row in enumerate(glyph_rows(ch)):
            for gx, on in enumerate(row):
                if on:
                    for y in range(bh // 4 + gy * cell, bh // 4 + (gy + 1) * cell):
                        for x in range(cell + (i * 6 + gx) * cell, cell + (i * 6 + gx + 1) * cell):
                            if y < bh and x < bw:
                                grid[y][x] = ink
    comps = 1 if gray else 3
    dc, eob = huffman(DC_BITS, DC_VALS), "00"
    prev, out, cache = [0] * comps, [], {}

    def ycc(c):
        r, g, b = c
        y = 0.299 * r + 0.587 * g + 0.114 * b
        return [y] if gray else [y, 128 - 0.168736 * r - 0.331264 * g + 0.5 * b, 128 + 0.5 * r - 0.418688 * g - 0.081312 * b]

    for row in grid:
        for c in row:
            for k, v in enumerate(ycc(c)):
                q = int(round(v - 128))          # DC = 8*(v-128), quantised by 8
                diff, prev[k] = q - prev[k], q
                bits = cache.get(diff)
                if bits is None:
                    n = abs(diff).bit_length()
                    extra = format(diff if diff >= 0 else diff + (1 << n) - 1, "0%db" % n) if n else ""
                    bits = cache[diff] = dc[n] + extra + eob
                out.append(bits)
    stream = "".join(out)
    stream += "1" * (-len(stream) % 8)
    data = int(stream, 2).to_bytes(len(stream) // 8, "big").replace(b"\xff", b"\xff\x00")

    def seg(marker, payload):
        return bytes([0xFF, marker]) + (len(payload) + 2).to_bytes(2, "big") + payload

    dht = bytes([0x00]) + bytes(DC_BITS) + bytes(DC_VALS) + bytes([0x10]) + bytes([0, 1] + [0] * 14) + bytes([0x00])
    sof = bytes([8]) + height.to_bytes(2, "big") + width.to_bytes(2, "big") + bytes([comps]) + b"".join(bytes([i + 1, 0x11, 0]) for i in range(comps))
    sos = bytes([comps]) + b"".join(bytes([i + 1, 0x00]) for i in range(comps)) + bytes([0, 63, 0])
    return (b"\xff\xd8" + seg(0xE0, b"JFIF\x00\x01\x01\x01" + dpi.to_bytes(2, "big") * 2 + b"\x00\x00")
            + seg(0xDB, bytes([0]) + bytes([8] * 64)) + seg(0xC0, sof) + seg(0xC4, dht) + seg(0xDA, sos) + data + b"\xff\xd9")


def register(control):
    control("scan", scan_button)
    control("wsd", list_subs)


def start(device, web):
    web.add("/wsd/device", device_service)
    web.add("/wsd/scan", scan_service)
    threading.Thread(target=serve_discovery, args=(device,), daemon=True).start()
