#!/usr/bin/python3
# Stand-in for the decoder's FTP service (firmware upload, syslog and snapshot download), run with Debian's
# python3-pyftpdlib: serves the folder of the stand-in decoder (stubs/libTucson/Device) at the given address, port 21,
# user "phoenix", and checks the password the stand-in decoder last got through FtpSetPassword (its file ftp_password).
# Usage (as root, for port 21): /usr/bin/python3 stubs/decoder_ftp.py 127.0.0.2
# The folder is $TUCSON_STANDIN_DIR/<address> (default: <temp folder>/tucson-standin/<address>), as in StandInDecoder.
import os
import sys
import tempfile

from pyftpdlib.authorizers import AuthenticationFailed, DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

USER = "phoenix"


class DecoderAuthorizer(DummyAuthorizer):
    """Checks the password against the decoder's current one at each login."""

    def validate_authentication(self, username, password, handler):
        try:
            with open(os.path.join(self.get_home_dir(USER), "ftp_password"), encoding="utf-8") as f:
                expected = f.read()
        except OSError:
            expected = None  # no password was ever set: nobody gets in
        if username != USER or expected is None or password != expected:
            raise AuthenticationFailed("Authentication failed.")


def main():
    address = sys.argv[1]
    base = os.environ.get("TUCSON_STANDIN_DIR") or os.path.join(tempfile.gettempdir(), "tucson-standin")
    folder = os.path.abspath(os.path.join(base, address))
    os.makedirs(folder, exist_ok=True)
    authorizer = DecoderAuthorizer()
    authorizer.add_user(USER, "", folder, perm="elradfmwMT")
    FTPHandler.authorizer = authorizer
    FTPHandler.banner = "Decoder FTP service ready."
    server = FTPServer((address, 21), FTPHandler)
    server.serve_forever()


if __name__ == "__main__":
    main()
