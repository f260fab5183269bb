#!/usr/bin/env python3
"""NAS FTP stand-in on Debian's python3-pyftpdlib: one folder, one user, on 127.0.0.1 and the port
given. As NAS FTP servers do, a listing (MLSD) of a missing folder is answered 550, so rclone can
create folders and sync into new ones (pyftpdlib alone answers 501).

Run: /usr/bin/python3 stubs/nas_ftp.py --root /tmp/nas --user backups --password secret --port 2121
"""
import argparse
import logging
import os

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class NasHandler(FTPHandler):
    def ftp_MLSD(self, path):
        if not self.fs.isdir(path):
            self.respond("550 No such directory.")
            return None
        return super().ftp_MLSD(path)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--root", required=True)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    args = parser.parse_args()
    logging.basicConfig(level=logging.WARNING)
    os.makedirs(args.root, exist_ok=True)
    authorizer = DummyAuthorizer()
    authorizer.add_user(args.user, args.password, os.path.abspath(args.root), perm="elradfmwMT")
    NasHandler.authorizer = authorizer
    NasHandler.banner = "NAS FTP stand-in ready."
    server = FTPServer((args.host, args.port), NasHandler)
    server.serve_forever()


if __name__ == "__main__":
    main()
