"""Stand-in for an Authenticode timestamp server, for trying and testing the timestamp job on loopback.

python3 stubs/timestamp_server.py PORT TSA-CERT.pem

At start it makes a new RSA key and a self-signed certificate for time stamping, writes that
certificate to TSA-CERT.pem for verifiers to trust, prints its URL and serves on 127.0.0.1 until
stopped (PORT 0 takes any free port). A POST's body is base64 of a DER TimeStampRequest
(SEQUENCE { countersignatureType, SEQUENCE { contentType, [0] EXPLICIT OCTET STRING content } });
the answer is base64 of a DER PKCS#7 SignedData that embeds that content, signed by the server's
key with the signing time among its signed attributes.
"""
import base64
import datetime
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.hazmat.primitives.serialization import pkcs7
from cryptography.x509.oid import ExtendedKeyUsageOID, NameOID


def tlv(data):
    """Splits DER data into the first element's tag, its contents and the bytes after it."""
    length, start = data[1], 2
    if length & 0x80:
        start = 2 + (length & 0x7F)
        length = int.from_bytes(data[2:start], "big")
    return data[0], data[start:start + length], data[start + length:]


def request_content(request):
    """The content octets of a DER TimeStampRequest."""
    _, body, _ = tlv(request)
    _, _, after_type = tlv(body)
    _, content_info, _ = tlv(after_type)
    _, _, after_content_type = tlv(content_info)
    _, explicit, _ = tlv(after_content_type)
    _, content, _ = tlv(explicit)
    return content


def make_authority(cert_path):
    key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "Timestamp Stand-in")])
    now = datetime.datetime.now(datetime.timezone.utc)
    cert = (x509.CertificateBuilder()
            .subject_name(name).issuer_name(name).public_key(key.public_key())
            .serial_number(x509.random_serial_number())
            .not_valid_before(now - datetime.timedelta(days=1)).not_valid_after(now + datetime.timedelta(days=365))
            .add_extension(x509.ExtendedKeyUsage([ExtendedKeyUsageOID.TIME_STAMPING]), critical=True)
            .sign(key, hashes.SHA256()))
    with open(cert_path, "wb") as f:
        f.write(cert.public_bytes(serialization.Encoding.PEM))
    return cert, key


def main(port, cert_path):
    cert, key = make_authority(cert_path)

    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            content = request_content(base64.b64decode(body))
            signed = (pkcs7.PKCS7SignatureBuilder().set_data(content).add_signer(cert, key, hashes.SHA256())
                      .sign(serialization.Encoding.DER, [pkcs7.PKCS7Options.Binary, pkcs7.PKCS7Options.NoCapabilities]))
            answer = base64.b64encode(signed)
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(len(answer)))
            self.end_headers()
            self.wfile.write(answer)

    server = HTTPServer(("127.0.0.1", port), Handler)
    print(f"http://127.0.0.1:{server.server_port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main(int(sys.argv[1]), sys.argv[2])
