#!/usr/bin/env python3
"""Rebuilds the generated files of MemoLex's data folder from its editable sources.

Sources (edit these by hand; UTF-8, one JSON object per line, blank lines allowed):
  dictionary.data       one dictionary entry per line; lowercase keys as DictionaryEntry reads them
                        (word, phonetic, definition, translation, pos, collins, oxford, tag, bnc,
                        frq, exchange, source); collins/oxford/bnc/frq must be JSON strings.
  related.data          one record per line: {"word", "synonyms": [...], "derivatives": [...], "gloss"}.
  chinese.synonyms.tsv  Chinese meaning<TAB>English headwords<TAB>equivalent Chinese wordings
                        (lists comma-separated; lines starting with # are comments).
  mnemonics.json        bundled notes, {"word": [{"Id", "NoteType", "Text", ...}]} (only checked and hashed).

Generated (never edit by hand):
  dictionary.index.tsv  word<TAB>byte offset<TAB>byte length into dictionary.data; the line order gives
                        each word its row id.
  related.index.tsv     the same for related.data.
  similar-words.tsv     lowercase single-word headwords with their frequency rank (the smaller of bnc/frq).
  chinese.postings      "CJX1", int32 LE row count, then for each token the ascending row ids as
                        LEB128 varint deltas.
  chinese.tokens.tsv    token<TAB>offset<TAB>byte length into chinese.postings; tokens are "1:<汉>" for
                        every Han character and "2:<汉汉>" for every adjacent pair inside a sense.
  chinese.synonyms.json {"<normalised Chinese>": {"ids": [row ids], "equivalents": [...]}}.
  chinese.meta.json     {"dictionary_index_sha256": SHA-256 of dictionary.index.tsv}.
  mnemonics.revisions.json  {"Schema": 1, "BundleSha256", "KnownGeneratedNotes"}: hashes of every bundled
                        note text ever shipped (earlier ones are kept), so the app can replace old
                        generated copies in a user's file after a note is revised.

Run after any edit, from anywhere:  python3 build-index.py   (Python 3.8+, standard library only)
"""
import hashlib
import json
import os
import re
import struct
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
HAN = re.compile("[\u3400-\u9fff]")
ANNOTATION = re.compile(r"\[[^\]]*\]|\([^)]*\)|（[^）]*）")
RANK_KEYS = ("collins", "oxford", "bnc", "frq")


def path(name):
    return os.path.join(HERE, name)


def write(name, data):
    with open(path(name), "wb") as stream:
        stream.write(data)


def json_lines(name, check):
    """Returns (word, offset, length, object) for every non-blank line of a JSON-lines file."""
    rows, seen = [], set()
    with open(path(name), "rb") as stream:
        content = stream.read()
    offset = 0
    for number, line in enumerate(content.split(b"\n"), 1):
        start, offset = offset, offset + len(line) + 1
        line = line.rstrip(b"\r")
        if not line.strip():
            continue
        try:
            item = json.loads(line.decode("utf-8"))
        except ValueError as error:
            sys.exit(f"{name}:{number}: not a JSON object: {error}")
        word = item.get("word") if isinstance(item, dict) else None
        if not isinstance(word, str) or not word.strip() or "\t" in word:
            sys.exit(f"{name}:{number}: needs a \"word\" without tabs")
        if word.lower() in seen:
            sys.exit(f"{name}:{number}: \"{word}\" is listed twice (letter case is ignored)")
        seen.add(word.lower())
        check(name, number, item)
        rows.append((word, start, len(line), item))
    return rows


def check_entry(name, number, item):
    for key, value in item.items():
        # The app deserialises every field as a string (lexical_flags as a small number);
        # a number in collins/oxford/bnc/frq would make a lookup fail.
        if key != "lexical_flags" and not isinstance(value, str):
            sys.exit(f"{name}:{number}: \"{key}\" must be a JSON string")


def check_related(name, number, item):
    for key in ("synonyms", "derivatives"):
        if not all(isinstance(value, str) for value in item.get(key, [])):
            sys.exit(f"{name}:{number}: \"{key}\" must be a list of strings")


def index_tsv(rows):
    return "".join(f"{word}\t{offset}\t{length}\n" for word, offset, length, _ in rows).encode("utf-8")


def literal(text):
    return "".join(HAN.findall(text))


def normalize(text):
    # The search drops a trailing 的 when more than two characters remain.
    value = literal(text)
    return value[:-1] if len(value) > 2 and value.endswith("的") else value


def tokens_of(translation):
    """Every Han character, and every Han pair inside one sense, with and without annotations."""
    tokens = {"1:" + character for character in literal(translation)}
    for line in translation.split("\n"):
        for text in (line, ANNOTATION.sub("", line)):
            for clause in re.split("[,，;；]", text):
                han = literal(clause)
                tokens.update("2:" + han[i:i + 2] for i in range(len(han) - 1))
    return tokens


def varint(value):
    out = bytearray()
    while True:
        byte = value & 0x7F
        value >>= 7
        if value:
            out.append(byte | 0x80)
        else:
            out.append(byte)
            return bytes(out)


def frequency_rank(entry):
    ranks = [int(entry[key]) for key in ("bnc", "frq") if entry.get(key, "").strip().isdigit()]
    ranks = [rank for rank in ranks if rank > 0]
    return min(ranks) if ranks else None


def main():
    dictionary = json_lines("dictionary.data", check_entry)
    related = json_lines("related.data", check_related)
    index = index_tsv(dictionary)
    write("dictionary.index.tsv", index)
    write("related.index.tsv", index_tsv(related))

    similar = sorted((word.lower(), rank) for word, _, _, entry in dictionary
                     if re.fullmatch("[A-Za-z]+", word) and (rank := frequency_rank(entry)) is not None)
    write("similar-words.tsv", "".join(f"{word}\t{rank}\n" for word, rank in similar).encode("utf-8"))

    postings = {}
    for row, (_, _, _, entry) in enumerate(dictionary):
        for token in tokens_of(entry.get("translation", "").replace(";", "；")):
            postings.setdefault(token, []).append(row)
    blob = bytearray(b"CJX1" + struct.pack("<i", len(dictionary)))
    lines = []
    for token in sorted(postings):
        start, previous = len(blob), 0
        for row in postings[token]:
            blob += varint(row - previous)
            previous = row
        lines.append(f"{token}\t{start}\t{len(blob) - start}\n")
    write("chinese.postings", bytes(blob))
    write("chinese.tokens.tsv", "".join(lines).encode("utf-8"))

    row_of = {word.lower(): row for row, (word, _, _, _) in enumerate(dictionary)}
    synonyms = {}
    with open(path("chinese.synonyms.tsv"), encoding="utf-8") as stream:
        for number, line in enumerate(stream, 1):
            if not line.strip() or line.startswith("#"):
                continue
            cells = line.rstrip("\r\n").split("\t")
            key = normalize(cells[0]) if cells else ""
            if len(cells) != 3 or not key:
                sys.exit(f"chinese.synonyms.tsv:{number}: needs Chinese<TAB>words<TAB>equivalents")
            words = [word.strip() for word in cells[1].split(",") if word.strip()]
            missing = [word for word in words if word.lower() not in row_of]
            if missing:
                sys.exit(f"chinese.synonyms.tsv:{number}: not in dictionary.data: {', '.join(missing)}")
            target = synonyms.setdefault(key, {"ids": [], "equivalents": []})
            target["ids"] = sorted(set(target["ids"]) | {row_of[word.lower()] for word in words})
            target["equivalents"] += [value.strip() for value in cells[2].split(",")
                                      if value.strip() and value.strip() not in target["equivalents"]]
    write("chinese.synonyms.json", json.dumps(synonyms, ensure_ascii=False, indent=1).encode("utf-8"))
    write("chinese.meta.json", json.dumps(
        {"dictionary_index_sha256": hashlib.sha256(index).hexdigest().upper()}).encode("utf-8"))

    with open(path("mnemonics.json"), "rb") as stream:
        bundle = stream.read()
    notes = json.loads(bundle.decode("utf-8"))
    if len({word.lower() for word in notes}) != len(notes):
        sys.exit("mnemonics.json: a word is listed twice (letter case is ignored)")
    manifest_path = path("mnemonics.revisions.json")
    known = {}
    if os.path.exists(manifest_path):
        with open(manifest_path, encoding="utf-8") as stream:
            known = json.load(stream).get("KnownGeneratedNotes", {})
    for word, items in notes.items():
        hashes = known.setdefault(word.lower(), [])
        for note in items:
            if not all(isinstance(note.get(key), str) and note[key].strip() for key in ("Id", "NoteType", "Text")):
                sys.exit(f"mnemonics.json: \"{word}\" has a note without Id, NoteType or Text")
            digest = hashlib.sha256(f"{word.lower()}\0{note['Id']}\0{note['Text']}".encode("utf-8")).hexdigest().upper()
            if digest not in hashes:
                hashes.append(digest)
    manifest = {"Schema": 1, "BundleSha256": hashlib.sha256(bundle).hexdigest().upper(),
                "KnownGeneratedNotes": dict(sorted(known.items()))}
    write("mnemonics.revisions.json", json.dumps(manifest, indent=1).encode("utf-8"))
    print(f"{len(dictionary)} entries, {len(related)} related records, {len(postings)} Chinese tokens, "
          f"{len(synonyms)} Chinese synonym groups, {len(notes)} words with mnemonics")


if __name__ == "__main__":
    main()
