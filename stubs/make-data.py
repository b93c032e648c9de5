#!/usr/bin/env python3
"""Writes a data folder for server.py: an IP table (loopback at Istanbul), two image packs, one
adhan pack and an update zip (a bundle whose program keeps its run bit).

  make-data.py DIR [--version 1.0.1] [--image-size 600x400]
"""
import argparse, math, os, struct, wave, zipfile, zlib


def png(path, w, h, seed):
    """A colour gradient, uncompressed enough to take a moment to download."""
    rows = []
    for y in range(h):
        row = bytearray([0])
        for x in range(w):
            row += bytes(((x * 255 // w + seed * 40) % 256, (y * 255 // h) % 256, (seed * 70 + (x ^ y)) % 256))
        rows.append(bytes(row))
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)
    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
                + chunk(b"IDAT", zlib.compress(b"".join(rows), 1)) + chunk(b"IEND", b""))


def tone(path, seconds, freq):
    with wave.open(path, "wb") as w:
        w.setnchannels(1)
        w.setsampwidth(2)
        w.setframerate(8000)
        w.writeframes(b"".join(struct.pack("<h", int(8000 * math.sin(2 * math.pi * freq * i / 8000)))
                               for i in range(int(seconds * 8000))))


def main():
    p = argparse.ArgumentParser()
    p.add_argument("dir")
    p.add_argument("--version", default="1.0.1")
    p.add_argument("--image-size", default="600x400")
    a = p.parse_args()
    w, h = map(int, a.image_size.split("x"))
    os.makedirs(a.dir, exist_ok=True)
    with open(os.path.join(a.dir, "ip-table.tsv"), "w", encoding="utf-8") as f:
        f.write("127.0.0.0/8\t41.0082\t28.9784\tİstanbul\n")
    for pack, count in (("Doğa", 4), ("Gece", 3)):
        folder = os.path.join(a.dir, "packs", "image", pack)
        os.makedirs(folder, exist_ok=True)
        for i in range(count):
            png(os.path.join(folder, f"{i + 1}.png"), w, h, i + len(pack))
    for i, prayer in enumerate(("1-Sabah", "2-Ogle", "3-Ikindi", "4-Aksam", "5-Yatsi")):
        folder = os.path.join(a.dir, "packs", "adhan", "Klasik", prayer)
        os.makedirs(folder, exist_ok=True)
        tone(os.path.join(folder, f"klasik-{prayer.split('-')[1].lower()}.wav"), 3, 440 + 60 * i)
    updates = os.path.join(a.dir, "updates")
    os.makedirs(updates, exist_ok=True)
    with zipfile.ZipFile(os.path.join(updates, f"EzanVakti-{a.version}.zip"), "w") as z:
        program = zipfile.ZipInfo("Ezan Vakti.app/Contents/MacOS/EzanVakti")
        program.external_attr = 0o100755 << 16
        z.writestr(program, "#!/bin/sh\necho 'Ezan Vakti %s'\n" % a.version)
        z.writestr("Ezan Vakti.app/Contents/Info.plist",
                   "<plist><dict><key>CFBundleShortVersionString</key><string>%s</string></dict></plist>\n" % a.version)
    print(a.dir)


if __name__ == "__main__":
    main()
