"""Scans the installed game's item tables into a read-only content catalogue.

Called by GameContentRefreshClient as
    python -I -S -B refresh_catalogue.py --request <job>/request.json --state <content folder>
It reads the request, converts the product, substance, technology, base-building and English
language tables with the bundled MBINCompiler, writes <job>/catalogue.json and prints one JSON
reply line. Nothing in the game or its saves is changed.
"""
import argparse
import datetime
import hashlib
import json
import os
import re
import subprocess
import sys
import tempfile
import xml.etree.ElementTree as ElementTree

TABLES = "GAMEDATA/METADATA/REALITY/TABLES"
KINDS = (
    ("Product", "NMS_REALITY_GCPRODUCTTABLE.MBIN"),
    ("Substance", "NMS_REALITY_GCSUBSTANCETABLE.MBIN"),
    ("Technology", "NMS_REALITY_GCTECHNOLOGYTABLE.MBIN"),
)
BUILDING = "BASEBUILDINGOBJECTSTABLE.MBIN"
LANGUAGE = "GAMEDATA/LANGUAGE"
IDENTIFIER = re.compile(r"^[A-Z0-9_]{1,64}$")
BUILD_ID = re.compile(r'"buildid"\s+"([0-9]{1,20})"')


class ScanError(Exception):
    pass


def read_json(path):
    with open(path, "rb") as stream:
        return json.loads(stream.read().decode("utf-8"))


def read_request(path):
    request = read_json(path)
    if not isinstance(request, dict) or request.get("schemaVersion") != 1:
        raise ScanError("The scan request has an unsupported version.")
    request_id = request.get("requestId")
    if not isinstance(request_id, str) or not re.match(r"^[0-9a-f]{32}$", request_id):
        raise ScanError("The scan request has no valid id.")
    game = request.get("gameExecutable")
    if not isinstance(game, str) or not os.path.isabs(game) or not os.path.isfile(game):
        raise ScanError("The game executable named by the request does not exist.")
    return request_id, game


def installed_build(game_root):
    # The Steam library holds the app manifest two folders above the game folder.
    manifest = os.path.join(os.path.dirname(os.path.dirname(game_root)), "appmanifest_275850.acf")
    try:
        with open(manifest, encoding="utf-8") as stream:
            match = BUILD_ID.search(stream.read())
    except OSError:
        match = None
    if not match:
        raise ScanError("The installed Steam build could not be read.")
    return match.group(1)


def convert(tables, output):
    """Converts every table with MBINCompiler; returns {file name: MXML path}."""
    compiler = os.path.join(os.path.dirname(os.path.abspath(__file__)), "tools", "MBINCompiler.exe")
    # MBINCompiler is a .NET program: off Windows it runs under mono.
    command = ([] if os.name == "nt" else ["mono"]) + [compiler, "convert", "-y", "-q", "-d", output] + tables
    done = subprocess.run(command, stdout=subprocess.PIPE, stderr=subprocess.PIPE, timeout=120)
    if done.returncode != 0:
        detail = done.stderr.decode("utf-8", "replace").strip()[:300]
        raise ScanError("MBINCompiler could not convert the game tables. " + detail)
    converted = {}
    for table in tables:
        name = os.path.splitext(os.path.basename(table))[0] + ".MXML"
        path = os.path.join(output, name)
        if not os.path.isfile(path):
            raise ScanError("MBINCompiler left no output for " + os.path.basename(table) + ".")
        converted[os.path.basename(table)] = path
    return converted


def rows(mxml):
    """The rows of a table: each child of the root's list property as {name: value}."""
    root = ElementTree.parse(mxml).getroot()
    listing = root.find("Property")
    if listing is None:
        return []
    return [{item.get("name"): item.get("value") or "" for item in row.findall("Property")}
            for row in listing.findall("Property")]


def previous_baseline(state):
    """The identities and build of the saved baseline, or None before the first scan."""
    try:
        previous = read_json(os.path.join(state, "current-catalogue.json"))
    except (OSError, ValueError):
        return None
    entries = previous.get("entries") or []
    if previous.get("snapshotKind") == "installed-current":
        baseline = previous.get("baselineBuildId")
        entries = [entry for entry in entries if not entry.get("isNew")]
    else:
        baseline = previous.get("installedBuildId")
    identities = {entry.get("contentKind", "") + ":" + entry.get("catalogueId", "") for entry in entries}
    return baseline, identities, previous.get("targetBuildId")


def scan(game, state, job):
    game_root = os.path.dirname(os.path.dirname(game))
    build = installed_build(game_root)
    table_folder = os.path.join(game_root, *TABLES.split("/"))
    language_folder = os.path.join(game_root, *LANGUAGE.split("/"))
    tables = [os.path.join(table_folder, name) for _, name in KINDS if os.path.isfile(os.path.join(table_folder, name))]
    if not tables:
        raise ScanError("No item tables were found in the installed game.")
    if os.path.isfile(os.path.join(table_folder, BUILDING)):
        tables.append(os.path.join(table_folder, BUILDING))
    if os.path.isdir(language_folder):
        tables += sorted(os.path.join(language_folder, name) for name in os.listdir(language_folder)
                         if name.upper().endswith("_ENGLISH.MBIN"))
    revision = hashlib.sha256()
    for table in tables:
        with open(table, "rb") as stream:
            revision.update(os.path.basename(table).encode("utf-8") + b"\0" + hashlib.sha256(stream.read()).digest())

    with tempfile.TemporaryDirectory(dir=job) as output:
        converted = convert(tables, output)
        english = {}
        for name, path in converted.items():
            if name.upper().endswith("_ENGLISH.MBIN"):
                english.update({row.get("Id"): row.get("English") for row in rows(path) if row.get("Id")})
        building = {row.get("ID"): row for row in rows(converted[BUILDING])} if BUILDING in converted else {}
        found = []
        for kind, name in KINDS:
            if name in converted:
                found += [(kind, name, row) for row in rows(converted[name])]

    saved = previous_baseline(state)
    baseline_build, baseline, target = saved if saved else (build, None, None)
    entries, seen = [], set()
    for kind, table, row in found:
        identity = row.get("ID", "")
        if not IDENTIFIER.match(identity) or kind + ":" + identity in seen:
            continue
        seen.add(kind + ":" + identity)
        key = row.get("Name", "")
        name = english.get(key, "").strip()
        place = building.get(identity, {})
        sources = [os.path.splitext(table)[0]] + ([os.path.splitext(BUILDING)[0]] if place else [])
        entries.append({
            "catalogueId": identity,
            "name": name[:512] if name else identity,
            "nameResolved": bool(name),
            "nameLocalizationKey": key[:512],
            "categoryLabel": (row.get("Category") or "Uncategorised")[:256],
            "contentKind": kind,
            "description": english.get(row.get("Description", ""), "")[:8192],
            "iconResource": row.get("Icon", "")[:2048],
            "placementScene": place.get("PlacementScene", "")[:2048],
            "corvettePartCategory": place.get("CorvettePartCategory", "")[:128],
            "buildableInShipStructural": place.get("BuildableInShipStructural") == "true",
            "buildableInShipDecorative": place.get("BuildableInShipDecorative") == "true",
            "availability": "Installed current",
            "isNew": baseline is not None and kind + ":" + identity not in baseline,
            "sourceTables": sources,
        })
    if not entries or len(entries) > 20000:
        raise ScanError("The installed game tables held no usable items.")
    new_count = sum(1 for entry in entries if entry["isNew"])
    catalogue = {
        "schemaVersion": 1,
        "snapshotKind": "installed-current",
        "verifiedUpdateAdditions": new_count > 0,
        "createsItems": False,
        "saveWriteAuthorized": False,
        "installedBuildId": build,
        "targetBuildId": target or build,
        "baselineBuildId": baseline_build or build,
        "sourceComplete": True,
        "newLabelsAreBaselineRelative": True,
        "sourceRevisionId": revision.hexdigest(),
        "newEntryCount": new_count,
        "generatedAtUtc": datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
        "sourceNote": "Read from the installed game's item and language tables.",
        "blockedAssets": [],
        "entries": entries,
    }
    path = os.path.join(job, "catalogue.json")
    with open(path, "wb") as stream:
        stream.write(json.dumps(catalogue, ensure_ascii=False, indent=1).encode("utf-8"))
    return {"cataloguePath": os.path.abspath(path), "entryCount": len(entries),
            "newEntryCount": new_count, "installedBuildId": build}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--request", required=True)
    parser.add_argument("--state", required=True)
    arguments = parser.parse_args()
    request_id = ""
    try:
        request_id, game = read_request(arguments.request)
        reply = scan(game, arguments.state, os.path.dirname(os.path.abspath(arguments.request)))
        reply.update({"schemaVersion": 1, "requestId": request_id, "ok": True})
        code = 0
    except (ScanError, OSError, ValueError, ElementTree.ParseError, subprocess.SubprocessError) as error:
        message = str(error) if isinstance(error, ScanError) else "The installed game tables could not be read: " + str(error)
        reply = {"schemaVersion": 1, "requestId": request_id, "ok": False, "message": message[:1000]}
        code = 1
    sys.stdout.write(json.dumps(reply) + "\n")
    return code


if __name__ == "__main__":
    sys.exit(main())
