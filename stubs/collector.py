#!/usr/bin/env python3
# Stand-in for the diagnostics collector: an HTTPS server on 127.0.0.1 with a self-signed
# certificate made by openssl. POST /v1/reports is checked (device id, report hash, and the RSA
# signature over the canonical string that DiagnosticQueue.Send signs), stored in FOLDER/reports
# and answered with a receipt; anything else gets an HTTP error. Prints the certificate's pin.
# Usage: collector.py FOLDER PORT
import base64, hashlib, http.server, json, os, ssl, subprocess, sys
from release import encoded

class Collector(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        h = self.headers
        body = self.rfile.read(int(h.get("Content-Length", 0)))
        try:
            modulus = base64.b64decode(h["X-Jalrolix-Key"])
            canonical = "\n".join(["jalrolix-diagnostics-v1", "POST", "/v1/reports", h["X-Jalrolix-Device"], h["X-Jalrolix-Time"], h["X-Jalrolix-Nonce"], h["X-Jalrolix-Report"]])
            signature = int.from_bytes(base64.b64decode(h["X-Jalrolix-Signature"]), "big")
            valid = (self.path == "/v1/reports" and h["X-Jalrolix-Device"] == hashlib.sha256(modulus).hexdigest()
                     and h["X-Jalrolix-Report"] == hashlib.sha256(body).hexdigest()
                     and pow(signature, 65537, int.from_bytes(modulus, "big")) == encoded(canonical.encode(), len(modulus)))
        except (KeyError, TypeError, ValueError):
            valid = False
        if not valid:
            return self.send_error(400 if self.path == "/v1/reports" else 404)
        with open(os.path.join(sys.argv[1], "reports", h["X-Jalrolix-Report"] + ".json"), "wb") as f:
            f.write(body)
        answer = json.dumps({"accepted": True, "report_id": h["X-Jalrolix-Report"]}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

if __name__ == "__main__":
    folder = sys.argv[1]
    os.makedirs(os.path.join(folder, "reports"), exist_ok=True)
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert, "-days", "2", "-subj", "/CN=127.0.0.1"], check=True, capture_output=True)
    server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[2])), Collector)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(hashlib.sha256(ssl.PEM_cert_to_DER_cert(open(cert).read())).hexdigest(), flush=True)
    server.serve_forever()
