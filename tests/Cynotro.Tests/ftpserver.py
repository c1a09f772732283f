# FTP server for the tests and for tries by hand: Debian's pyftpdlib on 127.0.0.1 with
# FtpManager's user name and password, serving a folder that holds app/release.
# Usage: /usr/bin/python3 ftpserver.py FOLDER [PORT]
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class BinaryHandler(FTPHandler):
    # Mono's FtpWebRequest asks SIZE without TYPE I first; pyftpdlib answers SIZE in binary mode only
    def on_connect(self):
        self._current_type = "i"


authorizer = DummyAuthorizer()
authorizer.add_user("ftpuser@updates.example", "<FTP_PASSWORD>", sys.argv[1])
BinaryHandler.authorizer = authorizer
FTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 2121), BinaryHandler).serve_forever()
