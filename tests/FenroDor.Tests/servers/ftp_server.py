"""FTP server for the upload tests, on a free loopback port that it prints first.

ftp_server.py ROOT             anonymous logon with write access to ROOT
ftp_server.py ROOT CERTFILE    user "user", password "secret", TLS offered with CERTFILE (key and
                               certificate); plain logons are still accepted
"""
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

authorizer = DummyAuthorizer()
if len(sys.argv) > 2:
    authorizer.add_user("user", "secret", sys.argv[1], perm="elradfmw")
    handler = TLS_FTPHandler
    handler.certfile = sys.argv[2]
else:
    authorizer.add_anonymous(sys.argv[1], perm="elradfmw")
    handler = FTPHandler
handler.authorizer = authorizer
server = FTPServer(("127.0.0.1", 0), handler)
print(server.address[1], flush=True)
server.serve_forever()
