"""Stand-in for the vision side of the serial cable, part of the serial stand-in (see README).

Usage: python3 vision.py PORT RECORD [ANSWER_HEX ...]
On PORT, its end of the cable's pty pair, it waits for each complete request of 11 bytes
(43 41 4C 2D 45 4E 44, then 03 20 1B 80), records the bytes it receives in hex in RECORD, a line a
request, and answers each request with the next answer given, as it is; with none left it stays
silent. It computes and judges nothing: the program does that.
"""
import os
import sys

REQUEST_LENGTH = 11

port, record, answers = sys.argv[1], sys.argv[2], [bytes.fromhex(a) for a in sys.argv[3:]]
fd = os.open(port, os.O_RDWR | os.O_NOCTTY)
received = 0
with open(record, 'w') as out:
    for data in iter(lambda: os.read(fd, 64), b''):
        for byte in data:
            received += 1
            request_complete = received % REQUEST_LENGTH == 0
            out.write('%02X%s' % (byte, '\n' if request_complete else ' '))
            out.flush()
            if request_complete and answers:
                os.write(fd, answers.pop(0))
