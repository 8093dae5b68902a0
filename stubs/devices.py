#!/usr/bin/env python3
# Stand-in for the printers and scanners the tool manages: one process simulates every device
# of the devices file (an SNMPv1 agent on ip:161/udp per network device, a raw PJL port on
# ip:9100/tcp or, for usb/ads devices, on their "cable" 127.0.0.1:port/tcp).
# Usage: python3 devices.py [FILE]   (FILE default: $LSM_STANDINS, else devices.conf beside this file)
import os, re, select, signal, socket, sys, time

MAKER = '1.3.6.1.4.1.2435'
UEL = b'\x1b%-12345X'
TEXT = ('utf-8', 'surrogateescape')  # any bytes survive a text round trip
OIDS = {  # oid -> (devices file key, kind)
    '1.3.6.1.2.1.1.2.0': ('sysoid', 'oid'),
    '1.3.6.1.2.1.1.5.0': ('name', 'str'),
    '1.3.6.1.2.1.1.6.0': ('location', 'str'),
    '1.3.6.1.2.1.1.4.0': ('contact', 'str'),
    '1.3.6.1.2.1.25.3.2.1.3.1': ('model', 'str'),
    MAKER + '.2.3.9.4.2.1.5.5.1.0': ('serial', 'str'),
    MAKER + '.2.4.3.2435.5.100.11.0': ('challenge', 'str'),
    MAKER + '.2.4.3.2435.5.102.3.0': ('asmodel', 'str'),
    MAKER + '.2.4.3.2435.5.102.1.0': ('asversion', 'str'),
    MAKER + '.2.4.3.2435.5.102.2.0': ('asenable', 'int'),
    MAKER + '.2.4.3.2435.5.100.12.0': ('validation', 'hex'),
    MAKER + '.2.3.9.4.2.1.5.5.82.4.0': ('status', 'hex'),
    '1.3.6.1.2.1.2.2.1.6.1': ('mac', 'mac'),
    '1.3.6.1.2.1.2.2.1.6.2': ('mac2', 'mac'),
    '1.3.6.1.4.1.11.2.3.9.1.1.2.14.0': ('busy', 'int'),
    '1.3.6.1.4.1.1240.2.3.4.2.3.0': ('psreset', 'int'),
}
PSRESET, REBOOT = '1.3.6.1.4.1.1240.2.3.4.2.3.0', 21930
DINQUIRE = {'CHALLENGE': 'challenge', 'CLOUDMODELNAME': 'asmodel', 'LSACTIVATIONVERSION': 'asversion',
            'DEVICEVALIDATIONID': 'validation', 'SERIALNUMPRN': 'serial', 'MACADDRESSBR': 'mac',
            'WMACADDRESSBR': 'mac2'}


# ---- BER (SNMPv1) ----
def tlv(tag, body):
    n = len(body)
    if n < 128:
        return bytes([tag, n]) + body
    lb = n.to_bytes((n.bit_length() + 7) // 8, 'big')
    return bytes([tag, 0x80 | len(lb)]) + lb + body


def ber_int(v):
    return tlv(2, v.to_bytes(v.bit_length() // 8 + 1, 'big', signed=True))


def ber_oid(text):
    p = [int(x) for x in text.split('.')]
    out = bytearray([40 * p[0] + p[1]])
    for n in p[2:]:
        chunk = [n & 0x7F]
        while n > 0x7F:
            n >>= 7
            chunk.insert(0, 0x80 | (n & 0x7F))
        out += bytes(chunk)
    return tlv(6, bytes(out))


def ber_items(b):
    out, i = [], 0
    while i < len(b):
        tag, n = b[i], b[i + 1]
        i += 2
        if n & 0x80:
            k = n & 0x7F
            n = int.from_bytes(b[i:i + k], 'big')
            i += k
        if i + n > len(b):
            raise ValueError('truncated')
        out.append((tag, b[i:i + n]))
        i += n
    return out


def oid_text(v):
    parts, n = [v[0] // 40, v[0] % 40], 0
    for c in v[1:]:
        n = (n << 7) | (c & 0x7F)
        if not c & 0x80:
            parts.append(n)
            n = 0
    return '.'.join(map(str, parts))


# ---- a device ----
class Device:
    def __init__(self, fields, restart):
        self.f, self.restart_secs = fields, restart
        self.f.setdefault('psreset', '0')
        self.f['sysoid'] = MAKER + '.2.3.9.1' if fields.get('maker') == '1' else '1.3.6.1.4.1.9999.1'
        self.f['status'] = self.get('status').upper()
        net = fields['kind'] == 'net'
        self.addr = (fields['ip'], 9100) if net else ('127.0.0.1', int(fields['port']))
        self.udp = None
        if net:
            self.udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
            self.udp.bind((fields['ip'], 161))
        self.lsn, self.conns, self.down_until = None, {}, 0.0

    def get(self, key):
        return self.f.get(key, '')

    def listen(self):
        s = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        s.bind(self.addr)
        s.listen(8)
        self.lsn = s

    def restart(self):
        """Silent for restart seconds: listener closed, connections dropped, UDP ignored."""
        self.down_until = time.monotonic() + self.restart_secs
        print('restart', self.get('name'), flush=True)
        self.lsn.close()
        self.lsn = None
        for c in list(self.conns):
            self.drop(c)
        self.f['psreset'] = '0'

    def drop(self, c):
        self.conns.pop(c, None)
        try:
            c.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass
        c.close()

    def lookup(self, oid):
        """(key, kind) of a known OID, None when the device has no such object."""
        entry = OIDS.get(oid)
        if entry is None or (oid.startswith(MAKER + '.') and self.get('maker') != '1'):
            return None
        return entry

    def value_bytes(self, key, kind):
        text = self.get(key)
        try:
            return bytes.fromhex(text.replace('-', '')) if kind in ('hex', 'mac') else text.encode(*TEXT)
        except ValueError:
            return text.encode(*TEXT)

    def store(self, key, kind, text):
        """Stores a set value given as text (hex text, dash MAC, decimal); False when unfit."""
        if kind == 'int' and not re.fullmatch(r'-?\d+', text):
            return False
        self.f[key] = text.upper() if kind == 'hex' else text
        return True

    @staticmethod
    def ber_text(kind, tag, raw):
        if tag == 2:
            return str(int.from_bytes(raw, 'big', signed=True))
        if tag != 4:
            return None
        if kind == 'hex':
            return raw.hex()
        return '-'.join('%02X' % c for c in raw) if kind == 'mac' else raw.decode(*TEXT)

    # ---- SNMP ----
    def snmp(self, packet):
        """The answer to one SNMPv1 message (None: no answer) and whether to restart after it."""
        ver, comm, pdu = ber_items(ber_items(packet)[0][1])
        community = comm[1].decode(*TEXT)
        readers = ('public', 'internal', self.get('password'))
        if ver[1] != b'\x00' or community == '' or community not in readers or pdu[0] not in (0xA0, 0xA3):
            return None, False
        is_set = pdu[0] == 0xA3
        if is_set and community != 'internal':
            return None, False
        reqid, _, _, vbl = ber_items(pdu[1])
        binds = [(oid_text(o[1]), v) for o, v in (ber_items(vb[1]) for vb in ber_items(vbl[1]))]
        err, idx, out, reboot = 0, 0, [], False
        for n, (oid, (tag, raw)) in enumerate(binds, 1):
            entry = self.lookup(oid)
            if entry is None or (is_set and entry[0] == 'sysoid'):
                err, idx = 2, n
                break
            text = self.ber_text(entry[1], tag, raw) if is_set else ''
            if is_set and (text is None or not self.store(entry[0], entry[1], text)):
                err, idx = 3, n
                break
            key, kind = entry
            if kind == 'int':
                val = ber_int(int(self.get(key) or 0))
            elif kind == 'oid':
                val = ber_oid(self.get(key))
            else:
                val = tlv(4, self.value_bytes(key, kind))
            out.append(tlv(0x30, ber_oid(oid) + val))
            reboot = reboot or (is_set and oid == PSRESET and self.get(key) == str(REBOOT))
        if err:
            out = [tlv(0x30, ber_oid(o) + tlv(t, r)) for o, (t, r) in binds]
            reboot = False
        body = tlv(reqid[0], reqid[1]) + ber_int(err) + ber_int(idx) + tlv(0x30, b''.join(out))
        return tlv(0x30, ber_int(0) + tlv(4, comm[1]) + tlv(0xA2, body)), reboot

    # ---- PJL ----
    def pjl(self, line):
        """The reply to one PJL line (or b'') and whether the device restarts."""
        line = line.decode(*TEXT).strip()
        if not line.upper().startswith('@PJL'):
            return b'', False
        cmd = line[4:].strip()
        word = cmd.split(' ', 1)[0].upper()
        arg = cmd[len(word):].strip()
        if word == 'DINQUIRE':
            name = arg.upper()
            if name == 'LSACTIVATIONENABLE':
                value = 'ON' if self.get('asenable') == '1' else 'OFF'
            else:
                value = self.get(DINQUIRE[name]) if name in DINQUIRE else '?'
            return ('@PJL DINQUIRE %s\r\n%s\r\n\f' % (arg, value)).encode(*TEXT), False
        if word == 'INFO':
            value = {'ALLSSW': self.get('status'), 'ID': self.get('model')}.get(arg.upper(), '?')
            return ('@PJL INFO %s\r\n%s\r\n\f' % (arg, value)).encode(*TEXT), False
        if word == 'EXECUTE' and arg.upper() == 'MFCREBOOT':
            return b'', True
        if word == 'SET' and '=' in arg:
            name, value = (x.strip() for x in arg.split('=', 1))
            if name.upper() == 'ALLSSW':
                self.f['status'] = value.upper()
            return b'', False
        if word == 'DMINFO':
            m = re.search(r'ASCIIHEX\s*=\s*"([0-9A-Fa-f]*)"', arg)
            reply = self.dminfo(bytes.fromhex(m.group(1))) if m and len(m.group(1)) % 2 == 0 else None
            if reply is None:
                return b'', False
            return ('@PJL DMINFO ASCIIHEX="%s"\r\n\f' % reply[0].hex().upper()).encode(), reply[1]
        return b'', False

    def dminfo(self, b):
        """DmInfoParam request bytes -> (reply bytes, restart) or None when unreadable."""
        if len(b) < 3 or b[0] not in (0x00, 0x04) or len(b) < 3 + 2 * b[2]:
            return None
        n = b[2]
        comps = [int.from_bytes(b[3 + 2 * i:5 + 2 * i], 'big') for i in range(n)]
        oid = '.'.join([MAKER] + [str(c) for c in comps])
        head = bytes([b[0] | 0x80, 0, n]) + b[3:3 + 2 * n]
        entry = self.lookup(oid)
        if entry is not None and b[0] == 0x04:
            rest = b[3 + 2 * n:]
            if len(rest) < 2:
                return None
            vtype, raw = rest[0], rest[2:2 + rest[1]]
            # 0x04/0x08 integer (big endian), 0x10/0x14 text
            text = str(int.from_bytes(raw, 'big', signed=True)) if vtype in (0x04, 0x08) else raw.decode(*TEXT)
            if not self.store(entry[0], entry[1], text):
                entry = None
        if entry is None:
            return head + b'\x18\x00', False
        key, kind = entry
        if kind == 'int':
            value = bytes([0x08, 4]) + int(self.get(key) or 0).to_bytes(4, 'big', signed=True)
        else:
            text = self.get(key).encode(*TEXT)[:255]
            value = bytes([0x10, len(text)]) + text
        reboot = b[0] == 0x04 and oid == PSRESET and self.get(key) == str(REBOOT)
        return head + value, reboot


def load(path):
    devices, restart = [], 3
    for raw in open(path, encoding='utf-8'):
        line = raw.strip()
        if not line or line.startswith('#'):
            continue
        fields = dict((p.split('=', 1) + [''])[:2] for p in line.split(';'))
        fields = {k.strip(): v.strip() for k, v in fields.items()}
        if 'kind' in fields:
            devices.append(fields)
        elif 'restart' in fields:
            restart = int(fields['restart'])
    return [Device(f, restart) for f in devices]


def serve(devices):
    bufs = {}  # connection -> (device, pending bytes)
    while True:
        now = time.monotonic()
        for d in devices:
            if d.lsn is None and now >= d.down_until:
                try:
                    d.listen()
                except OSError:
                    pass  # retried on the next pass
        owner = {}
        for d in devices:
            for s in [d.udp, d.lsn] + list(d.conns):
                if s is not None:
                    owner[s] = d
        ready, _, _ = select.select(list(owner), [], [], 0.2)
        for s in ready:
            d = owner[s]
            if s is d.udp:
                packet, peer = s.recvfrom(65535)
                if time.monotonic() < d.down_until:
                    continue
                try:
                    answer, reboot = d.snmp(packet)
                except (ValueError, IndexError):
                    continue  # undecodable: no answer
                if answer:
                    s.sendto(answer, peer)
                if reboot:
                    d.restart()
            elif s is d.lsn:
                c, _ = s.accept()
                d.conns[c] = bytearray()
            elif s in d.conns:
                try:
                    data = s.recv(65536)
                except OSError:
                    data = b''
                buf = d.conns[s] + data
                buf = buf.replace(UEL, b'\n')
                if not data:
                    buf += b'\n'
                *lines, rest = buf.split(b'\n')
                d.conns[s] = bytearray(rest)
                for line in lines:
                    reply, reboot = d.pjl(line)
                    try:
                        if reply:
                            s.sendall(reply)
                    except OSError:
                        data = b''
                        break
                    if reboot:
                        d.restart()
                        break
                if not data and s in d.conns:
                    d.drop(s)


def main():
    path = sys.argv[1] if len(sys.argv) > 1 else os.environ.get('LSM_STANDINS') or \
        os.path.join(os.path.dirname(os.path.abspath(__file__)), 'devices.conf')
    for sig in (signal.SIGTERM, signal.SIGINT):
        signal.signal(sig, lambda *_: sys.exit(0))
    devices = load(path)
    for d in devices:
        d.listen()
    print('ready', flush=True)
    serve(devices)


if __name__ == '__main__':
    main()
