#!/bin/bash
# Stand-in for the update server's release step: publishes a release folder as version N into a
# web root: obj-<HASH>.bin for each file, the index as index-<HASH>.txt and manifest.txt, signed
# with this stand-in's private key (the other half of the key embedded in the updater).
# Top-level .exe and .dll files are runtime files ("R"), every other file an entry of data.zip ("E").
# Usage: publish.sh <release folder> [version, 1] [web root, /var/tmp/update-server/www]
set -e
rel=$1 ver=${2:-1} www=${3:-/var/tmp/update-server/www} key=$(dirname "$0")/private.pem
sha() { sha256sum "$1" | cut -c1-64 | tr a-f A-F; }
mkdir -p "$www"; tmp=$(mktemp); chmod 644 "$tmp"
echo MIVARO-INDEX-2 > "$tmp"
while IFS= read -r f; do
  h=$(sha "$rel/$f"); cp "$rel/$f" "$www/obj-$h.bin"
  case $f in */*) k=E ;; *.exe|*.dll) k=R ;; *) k=E ;; esac
  printf '%s\t%s\t%s\t%s\n' $k "$(printf %s "$f" | base64 -w0)" $(stat -c %s "$rel/$f") $h >> "$tmp"
done < <(cd "$rel" && find . -type f | cut -c3- | LC_ALL=C sort)
h=$(sha "$tmp"); cp "$tmp" "$www/index-$h.txt"
printf 'MIVARO-UPDATE-3\nPRODUCAO\n%s\n%s\n%s\n' "$ver" $(stat -c %s "$tmp") $h > "$tmp"
openssl dgst -sha256 -sign "$key" "$tmp" | base64 -w0 >> "$tmp"; echo >> "$tmp"
mv "$tmp" "$www/manifest.txt"
