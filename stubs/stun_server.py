#!/usr/bin/env python3
"""Stand-in STUN server for NAT discovery on loopback (tests and examples only).

A small STUN server (RFC 5389 Binding, RFC 5780 NAT behaviour discovery). It binds
127.0.0.1 and 127.0.0.2, each on the two ports given on the command line, and answers
every Binding request from what the request holds:
  - the transaction ID echoed, XOR-MAPPED-ADDRESS = the sender's address and port;
  - OTHER-ADDRESS = the other IP on the other port of the socket the request reached;
  - RESPONSE-ORIGIN = the socket the answer leaves from;
  - CHANGE-REQUEST honoured: the answer leaves from the other IP and/or the other port.
Other messages are ignored.

    python3 stubs/stun_server.py PRIMARY_PORT ALTERNATE_PORT

It prints "ready" once all four sockets are bound, then serves until killed.
"""
import select
import socket
import struct
import sys

MAGIC_COOKIE = 0x2112A442
BINDING_REQUEST = 0x0001
BINDING_RESPONSE = 0x0101
XOR_MAPPED_ADDRESS = 0x0020
CHANGE_REQUEST = 0x0003
RESPONSE_ORIGIN = 0x802B
OTHER_ADDRESS = 0x802C
CHANGE_IP = 0x04
CHANGE_PORT = 0x02
ADDRESSES = ('127.0.0.1', '127.0.0.2')


def address_attribute(kind, ip, port, xor):
    addr = struct.unpack('!I', socket.inet_aton(ip))[0]
    if xor:
        port ^= MAGIC_COOKIE >> 16
        addr ^= MAGIC_COOKIE
    return struct.pack('!HHBBHI', kind, 8, 0, 1, port, addr)


def change_flags(attributes):
    offset = 0
    while offset + 4 <= len(attributes):
        kind, length = struct.unpack_from('!HH', attributes, offset)
        if kind == CHANGE_REQUEST and length == 4:
            return struct.unpack_from('!I', attributes, offset + 4)[0]
        offset += 4 + ((length + 3) & ~3)
    return 0


def main():
    ports = (int(sys.argv[1]), int(sys.argv[2]))
    sockets = {}
    for ip in ADDRESSES:
        for port in ports:
            s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
            s.bind((ip, port))
            sockets[(ip, port)] = s
    print('ready', flush=True)

    while True:
        readable, _, _ = select.select(list(sockets.values()), [], [])
        for s in readable:
            data, sender = s.recvfrom(2048)
            if len(data) < 20:
                continue
            kind, length, cookie = struct.unpack_from('!HHI', data)
            if kind != BINDING_REQUEST or cookie != MAGIC_COOKIE or 20 + length > len(data):
                continue
            here_ip, here_port = s.getsockname()
            other_ip = ADDRESSES[1 - ADDRESSES.index(here_ip)]
            other_port = ports[1 - ports.index(here_port)]
            flags = change_flags(data[20:20 + length])
            answer_ip = other_ip if flags & CHANGE_IP else here_ip
            answer_port = other_port if flags & CHANGE_PORT else here_port

            attributes = (address_attribute(XOR_MAPPED_ADDRESS, sender[0], sender[1], True) +
                          address_attribute(OTHER_ADDRESS, other_ip, other_port, False) +
                          address_attribute(RESPONSE_ORIGIN, answer_ip, answer_port, False))
            header = struct.pack('!HHI', BINDING_RESPONSE, len(attributes), MAGIC_COOKIE) + data[8:20]
            sockets[(answer_ip, answer_port)].sendto(header + attributes, sender)


if __name__ == '__main__':
    main()
