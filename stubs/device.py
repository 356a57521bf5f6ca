"""Stand-in for the device on DataLoader's serial line (not the real device).

python3 stubs/device.py PATH: opens a pseudo-terminal and links its device end at PATH, so that
COM1=PATH points the program at it; prints each chunk it receives as hex and answers it "OK\\r\\n".
"""
import os
import pty
import sys
import tty

path = sys.argv[1]
master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(path):
    os.remove(path)
os.symlink(os.ttyname(slave), path)
while True:
    chunk = os.read(master, 4096)
    print(chunk.hex(), flush=True)
    os.write(master, b"OK\r\n")
