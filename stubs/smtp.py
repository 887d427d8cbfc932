# Stand-in for the mail server smtp.live.com used by Community Forex's pages (password recovery, contact, referral).
# SMTP on 127.0.0.1:587 with STARTTLS (self-signed certificate) and AUTH (LOGIN/PLAIN, any login accepted);
# each message is written as a file into the mail folder.
# Usage: /usr/bin/python3 smtp.py CERT KEY MAILDIR [PORT]  (Debian's python3-aiosmtpd; started by stubs/start-smtp)
import logging, os, signal, ssl, sys, threading, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

cert, key, maildir = sys.argv[1:4]
port = int(sys.argv[4]) if len(sys.argv) > 4 else 587
os.makedirs(maildir, exist_ok=True)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)
tls.set_ciphers("DEFAULT:@SECLEVEL=0")  # else OpenSSL refuses the signature algorithms Mono's TLS client offers
counter = iter(range(1, 1 << 30))
logging.getLogger("mail.log").addFilter(lambda r: "login_data" not in r.getMessage())  # aiosmtpd's own AUTH code warns


class Handler:
    async def handle_DATA(self, server, session, envelope):
        name = "%s-%06d-%d.eml" % (time.strftime("%Y%m%d-%H%M%S"), os.getpid() % 1000000, next(counter))
        head = "X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (envelope.mail_from, ", ".join(envelope.rcpt_tos))
        os.makedirs(maildir, exist_ok=True)
        with open(os.path.join(maildir, name + ".tmp"), "wb") as f:
            f.write(head.encode() + envelope.original_content)
        os.rename(os.path.join(maildir, name + ".tmp"), os.path.join(maildir, name))
        print("mail %s to %s" % (name, envelope.rcpt_tos), flush=True)
        return "250 Message accepted"


def accept_any(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=True)


controller = Controller(Handler(), hostname="127.0.0.1", port=port, server_hostname="smtp.live.com",
                        tls_context=tls, require_starttls=False, authenticator=accept_any,
                        auth_required=False, auth_require_tls=True)
controller.start()
print("smtp.live.com stand-in on 127.0.0.1:%d, mail into %s" % (port, maildir), flush=True)
stop = threading.Event()
signal.signal(signal.SIGTERM, lambda *a: stop.set())
signal.signal(signal.SIGINT, lambda *a: stop.set())
stop.wait()
controller.stop()
