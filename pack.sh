#!/usr/bin/env bash
# Appends the application's package to the setup: pack.sh Setup.exe app.zip out.exe
# Layout (src/Payload.cs reads it): Setup.exe, the zip, then a fixed ASCII trailer of the zip's
# length in 20 digits, its SHA-256 in hex and the marker.
set -euo pipefail
[ $# -eq 3 ] || { echo "usage: $0 Setup.exe app.zip out.exe" >&2; exit 2; }
cat "$1" "$2" > "$3"
printf '%020d%s%s' "$(stat -c %s "$2")" "$(sha256sum "$2" | cut -c 1-64)" PHOTOPRINT-PKG-1 >> "$3"
