#!/usr/bin/env python3
"""Device stand-in: a contactless card lying on vpcd's virtual reader ("Virtual PCD 00 00").

Usage: python3 stubs/card.py UID_HEX   (ending it takes the card off the reader)

vpcd's protocol: each message is a 2-byte big-endian length and that many bytes. A 1-byte
message is a control (0 power off, 1 power on, 2 reset, 4 asks for the ATR); any other is a
command APDU. GET UID (FF CA 00 00 00) answers the UID and 90 00, anything else 6D 00.
"""
import socket
import struct
import sys
import time

ATR = bytes.fromhex("3B80800101")  # T=1, no historical bytes
GET_UID = bytes.fromhex("FFCA000000")


def recv_exact(sock, n):
    data = b""
    while len(data) < n:
        chunk = sock.recv(n - len(data))
        if not chunk:
            raise ConnectionError("vpcd closed the connection")
        data += chunk
    return data


def main():
    uid = bytes.fromhex(sys.argv[1])
    for _ in range(20):
        try:
            sock = socket.create_connection(("127.0.0.1", 35963))
            break
        except OSError:
            time.sleep(0.5)
    else:
        sys.exit("vpcd is not listening on 127.0.0.1:35963 (is pcscd running?)")
    print(f"Card {uid.hex().upper()} on the reader", flush=True)
    while True:
        message = recv_exact(sock, struct.unpack(">H", recv_exact(sock, 2))[0])
        if len(message) == 1:
            answer = ATR if message[0] == 4 else None
        else:
            answer = uid + b"\x90\x00" if message == GET_UID else b"\x6d\x00"
        if answer is not None:
            sock.sendall(struct.pack(">H", len(answer)) + answer)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
