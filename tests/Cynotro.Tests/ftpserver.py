# FTP server for the tests and for tries by hand: Debian's pyftpdlib on 127.0.0.1 with the
# account given, else the one in MelriVan/App.config, serving a folder that holds app/release.
# Usage: /usr/bin/python3 ftpserver.py FOLDER [PORT [USER PASSWORD]]
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import DTPHandler, FTPHandler
from pyftpdlib.servers import FTPServer


class BinaryHandler(FTPHandler):
    # Mono's FtpWebRequest asks SIZE without TYPE I first; pyftpdlib answers SIZE in binary mode only
    def on_connect(self):
        self._current_type = "i"


class SlowCloseHandler(DTPHandler):
    # Holds a downloaded file's data connection open a second after its last byte, as a slow link
    # does, so that a client which takes the last byte for the end of the file is caught
    held = False

    def handle_close(self):
        if self.receive or self.file_obj is None or self.file_obj.name.endswith(".json") or self.held:
            return DTPHandler.handle_close(self)
        self.held = True
        self.modify_ioloop_events(self.ioloop.READ)
        self.ioloop.call_later(1, DTPHandler.handle_close, self)


authorizer = DummyAuthorizer()
user, password = sys.argv[3:5] if len(sys.argv) > 4 else ("ftpuser@updates.example", "<FTP_PASSWORD>")
authorizer.add_user(user, password, sys.argv[1])
BinaryHandler.authorizer = authorizer
BinaryHandler.dtp_handler = SlowCloseHandler
FTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 2121), BinaryHandler).serve_forever()
