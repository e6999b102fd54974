#!/usr/bin/python3
"""Stand-in mail server for MailWrapper: SMTP on 127.0.0.1 with STARTTLS and a login.

Run with Debian's Python (python3-aiosmtpd): /usr/bin/python3 stubs/smtp_server.py PORT USER PASSWORD MAILDIR
It makes a self-signed certificate with openssl at start, allows the old TLS that Mono's client speaks,
refuses a login other than USER/PASSWORD, and writes each accepted message into MAILDIR as a .eml file.
"""
import os
import ssl
import subprocess
import sys
import tempfile
import threading
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

port, user, password, maildir = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
os.makedirs(maildir, exist_ok=True)

certdir = tempfile.mkdtemp()
cert, key = os.path.join(certdir, "cert.pem"), os.path.join(certdir, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                "-days", "1", "-subj", "/CN=localhost"], check=True, capture_output=True)
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.minimum_version = ssl.TLSVersion.TLSv1
context.load_cert_chain(cert, key)


class Handler:
    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(maildir, "%d.eml" % time.time_ns())
        with open(name, "wb") as f:
            f.write(envelope.original_content)
        return "250 Message accepted"


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login == user.encode() \
        and auth_data.password == password.encode()
    return AuthResult(success=ok, handled=False)


controller = Controller(Handler(), hostname="127.0.0.1", port=port, tls_context=context,
                        require_starttls=True, authenticator=authenticator, auth_required=True)
controller.start()
print("ready", flush=True)
threading.Event().wait()
