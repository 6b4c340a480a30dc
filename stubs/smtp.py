#!/usr/bin/env python3
"""Mail server for running ElasticHealthReporter where none can be had: Debian's aiosmtpd, asking for STARTTLS.

/usr/bin/python3 stubs/smtp.py DIR [PORT] [USER] [PASSWORD]   (defaults: 2525, and the empty user and password of App.config)

It serves on localhost and prints every mail it receives, as `python3 -m aiosmtpd` does. It refuses mail before
STARTTLS, and logins other than USER with PASSWORD. At start it makes a certificate for localhost in DIR and adds it
to the trust store that Mono programs use when run with XDG_CONFIG_HOME=DIR. It allows TLS 1.0, the only version
that Mono's SmtpClient offers.
"""
import os, ssl, subprocess, sys, threading
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Debugging
from aiosmtpd.smtp import AuthResult

DIR = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 2525
LOGIN = [arg.encode() for arg in (sys.argv[3:5] + ["", ""])[:2]]


def authenticate(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=[auth_data.login, auth_data.password] == LOGIN, handled=False)


if __name__ == "__main__":
    cert, key = os.path.join(DIR, "smtp.pem"), os.path.join(DIR, "smtp.key")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes", "-days", "1",
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True, env=dict(os.environ, XDG_CONFIG_HOME=DIR))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.MINIMUM_SUPPORTED
    context.set_ciphers("DEFAULT:@SECLEVEL=0")
    context.load_cert_chain(cert, key)
    Controller(Debugging(sys.stdout), hostname="localhost", port=PORT, tls_context=context, require_starttls=True,
               authenticator=authenticate).start()
    threading.Event().wait()
