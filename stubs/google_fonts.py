#!/usr/bin/env python3
"""Stand-in for Google Fonts as GoogleFontsService
(004_LedPlayerInfrastructure/.../Services/GoogleFontsService.cs) uses it: the catalog, the css2 API
and the font files, built from the .ttf/.otf files installed on this machine (fonts-dejavu-core and
any other Debian font package under /usr/share/fonts).

  GET /metadata/fonts                      )]}' + {"familyMetadataList":[{family,category,fonts:{"400":{},"700i":{}}}]}
  GET /css2?family=Name:wght@400;700       @font-face blocks (/* subset */ comment, url, unicode-range);
                                           also Name:ital,wght@0,400;1,700; an unknown family or weight is a 400
  GET /s/<path under the font folder>      the font file

  python3 stubs/google_fonts.py [--host 127.0.0.1] [--port 5297] [--fonts /usr/share/fonts]

Family, weight, italic, category and the covered characters are read from each file's name, OS/2,
post and cmap tables.
"""
import argparse, json, os, struct
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, quote, unquote

SUBSETS = [("latin", 0x41, 0x5A), ("latin-ext", 0x100, 0x17F), ("cyrillic", 0x410, 0x44F),
           ("greek", 0x391, 0x3C9), ("vietnamese", 0x1EA0, 0x1EF9), ("hebrew", 0x5D0, 0x5EA),
           ("arabic", 0x627, 0x64A)]
faces = {}   # (family, weight, italic) -> face dict


def tables(data):
    n = struct.unpack(">H", data[4:6])[0]
    return {data[12 + 16 * i:16 + 16 * i].decode("latin-1"):
            struct.unpack(">I", data[20 + 16 * i:24 + 16 * i])[0] for i in range(n)}


def names(data, off):
    _, count, strings = struct.unpack(">HHH", data[off:off + 6])
    out = {}
    for i in range(count):
        plat, enc, lang, nid, ln, so = struct.unpack(">6H", data[off + 6 + 12 * i:off + 18 + 12 * i])
        raw = data[off + strings + so:off + strings + so + ln]
        if plat == 3 and lang == 0x409:
            out[nid] = raw.decode("utf-16-be", "replace")
        elif plat == 1 and lang == 0:
            out.setdefault(nid, raw.decode("mac_roman", "replace"))
    return out


def coverage(data, off):
    """Code point ranges of the best Unicode cmap subtable (format 4 or 12)."""
    n = struct.unpack(">H", data[off + 2:off + 4])[0]
    subs = {}
    for i in range(n):
        plat, enc, so = struct.unpack(">HHI", data[off + 4 + 8 * i:off + 12 + 8 * i])
        subs[(plat, enc)] = off + so
    for key in ((3, 10), (0, 4), (3, 1), (0, 3)):
        if key not in subs:
            continue
        s = subs[key]
        fmt = struct.unpack(">H", data[s:s + 2])[0]
        if fmt == 12:
            groups = struct.unpack(">I", data[s + 12:s + 16])[0]
            return [struct.unpack(">II", data[s + 16 + 12 * g:s + 24 + 12 * g]) for g in range(groups)]
        if fmt == 4:
            seg = struct.unpack(">H", data[s + 6:s + 8])[0] // 2
            ends = struct.unpack(f">{seg}H", data[s + 14:s + 14 + 2 * seg])
            starts = struct.unpack(f">{seg}H", data[s + 16 + 2 * seg:s + 16 + 4 * seg])
            return [(a, b) for a, b in zip(starts, ends) if a != 0xFFFF]
    return []


def read_face(path, rel):
    with open(path, "rb") as f:
        data = f.read()
    if data[:4] not in (b"\x00\x01\x00\x00", b"OTTO", b"true"):
        return None
    t = tables(data)
    if "name" not in t or "OS/2" not in t or "cmap" not in t:
        return None
    nm = names(data, t["name"])
    os2 = t["OS/2"]
    weight, width = struct.unpack(">HH", data[os2 + 4:os2 + 8])
    family_kind, serif_style = data[os2 + 32], data[os2 + 33]
    italic = bool(struct.unpack(">H", data[os2 + 62:os2 + 64])[0] & 1)
    fixed = "post" in t and struct.unpack(">I", data[t["post"] + 12:t["post"] + 16])[0] != 0
    # A narrow or wide cut keeps its own family name (nameID 1) so it does not clash with the normal one.
    family = nm.get(1) if width != 5 else nm.get(16) or nm.get(1)
    if not family:
        return None
    if fixed:
        category = "Monospace"
    elif family_kind == 3:
        category = "Handwriting"
    elif family_kind == 4:
        category = "Display"
    elif family_kind == 2 and 2 <= serif_style <= 10:
        category = "Serif"
    elif family_kind == 2 and serif_style >= 11:
        category = "Sans Serif"
    else:
        category = "Sans Serif" if "Sans" in family else "Serif" if "Serif" in family else "Display"
    ranges = coverage(data, t["cmap"])
    covers = lambda lo, hi: any(a <= lo and hi <= b for a, b in ranges) or \
        sum(1 for c in range(lo, hi + 1) if any(a <= c <= b for a, b in ranges)) > (hi - lo) // 2
    subset = next((s for s, lo, hi in SUBSETS if covers(lo, hi)), "symbols")
    urange = ", ".join(f"U+{a:04X}" if a == b else f"U+{a:04X}-{b:04X}" for a, b in ranges)
    return {"family": family, "category": category, "weight": (weight // 100) * 100 or 400,
            "italic": italic, "rel": rel, "subset": subset, "range": urange}


def scan(root):
    for d, _, files in sorted(os.walk(root)):
        for name in sorted(files):
            if not name.lower().endswith((".ttf", ".otf")):
                continue
            path = os.path.join(d, name)
            try:
                face = read_face(path, os.path.relpath(path, root))
            except (struct.error, IndexError, OSError):
                continue
            if face:
                faces.setdefault((face["family"], face["weight"], face["italic"]), face)


def catalog():
    fams = {}
    for (family, weight, italic), face in sorted(faces.items()):
        f = fams.setdefault(family, {"family": family, "category": face["category"], "fonts": {}})
        f["fonts"][f"{weight}{'i' if italic else ''}"] = {}
    return ")]}'\n" + json.dumps({"familyMetadataList": list(fams.values())})


def css(spec):
    """One css2 'family' parameter (Name[:axes@tuples]) -> @font-face blocks, or None if not served."""
    family, _, axes = spec.partition(":")
    wanted = [(False, 400)]
    if axes:
        names_, _, tuples = axes.partition("@")
        names_ = names_.split(",")
        wanted = []
        for tup in tuples.split(";"):
            vals = dict(zip(names_, tup.split(",")))
            if not all(v.isdigit() for v in vals.values()) or set(vals) - {"ital", "wght"}:
                return None
            wanted.append((vals.get("ital") == "1", int(vals.get("wght", 400))))
    out = []
    for italic, weight in wanted:
        face = faces.get((family, weight, italic))
        if face is None:
            return None
        out.append(f"/* {face['subset']} */\n@font-face {{\n  font-family: '{family}';\n"
                   f"  font-style: {'italic' if italic else 'normal'};\n  font-weight: {weight};\n"
                   f"  font-display: block;\n  src: url(/s/{quote(face['rel'])}) format('"
                   f"{'opentype' if face['rel'].lower().endswith('.otf') else 'truetype'}');\n"
                   f"  unicode-range: {face['range']};\n}}\n")
    return "".join(out)


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, ctype, body):
        data = body if isinstance(body, bytes) else body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/metadata/fonts":
            return self.reply(200, "application/json; charset=utf-8", catalog())
        if url.path == "/css2":
            specs = parse_qs(url.query).get("family", [])
            blocks = [css(s) for s in specs]
            if not specs or None in blocks:
                return self.reply(400, "text/plain", "Bad Request: unknown family or weight")
            return self.reply(200, "text/css; charset=utf-8", "".join(blocks))
        if url.path.startswith("/s/"):
            rel = os.path.normpath(unquote(url.path[3:]))
            if any(f["rel"] == rel for f in faces.values()):
                with open(os.path.join(args.fonts, rel), "rb") as f:
                    return self.reply(200, "font/otf" if rel.endswith(".otf") else "font/ttf", f.read())
        self.reply(404, "text/plain", "Not Found")


if __name__ == "__main__":
    p = argparse.ArgumentParser(description="Google Fonts stand-in")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=5297)
    p.add_argument("--fonts", default="/usr/share/fonts")
    args = p.parse_args()
    scan(args.fonts)
    print(f"Google Fonts stand-in: {len({k[0] for k in faces})} families, {len(faces)} faces from {args.fonts} "
          f"on http://{args.host}:{args.port}", flush=True)
    ThreadingHTTPServer((args.host, args.port), Handler).serve_forever()
