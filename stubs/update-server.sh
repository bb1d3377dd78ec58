#!/usr/bin/env bash
# Stand-in for the update server: zips each version folder in update-server/ into <version>.zip,
# keeping the run bit, and serves them and versioninfo.txt over HTTP on 127.0.0.1:PORT.
set -eu
port=${1:?usage: stubs/update-server.sh PORT}
src=$(cd "$(dirname "$0")/update-server" && pwd)
out=$(mktemp -d)
cp "$src/versioninfo.txt" "$out/"
for dir in "$src"/*/; do
  (cd "$dir" && python3 -m zipfile -c "$out/$(basename "$dir").zip" *)
done
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out"
