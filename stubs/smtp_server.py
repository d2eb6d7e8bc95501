# SMTP server for the tests, from Python's standard library (smtpd): it accepts every message and
# writes each one, as received, to a numbered .eml file in the folder given.
# Usage: python3 smtp_server.py PORT FOLDER
import asyncore
import itertools
import os
import smtpd
import sys


class FolderServer(smtpd.SMTPServer):
    numbers = itertools.count()

    def process_message(self, peer, mailfrom, rcpttos, data, **kwargs):
        with open(os.path.join(sys.argv[2], "%d.eml" % next(self.numbers)), "wb") as message:
            message.write(data)


FolderServer(("127.0.0.1", int(sys.argv[1])), None, decode_data=False)
asyncore.loop()
