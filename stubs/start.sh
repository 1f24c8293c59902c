#!/usr/bin/env bash
# Starts the app on the stand-in device (stubs/Device) with the stand-in servers (stubs/Servers) behind the app's own
# host names: a throw-away certificate, a hosts file bind-mounted in a private mount namespace (unshare -m, as root)
# and SSL_CERT_FILE point the app's fixed https URLs at 127.0.0.1. Commands are read from stdin (see README).
# Optional: UPDATE_VERSION=N UPDATE_APK=FILE make the update feed offer version N with that file.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN_DIR:-$(mktemp -d)}
mkdir -p "$run"
echo "run folder: $run" >&2
dotnet build "$root/stubs/Servers" -o "$run/servers" -v q -nologo >&2
dotnet build "$root/stubs/Device" -o "$run/device" -v q -nologo >&2
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=stand-in services" \
  -addext "subjectAltName=DNS:api.mapservice.example,DNS:mapservice.example,DNS:api.stats-board.example" \
  -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
update=()
[ -n "${UPDATE_VERSION:-}" ] && update=(--version "$UPDATE_VERSION" --versionName "${UPDATE_NAME:-$UPDATE_VERSION}" --notes "${UPDATE_NOTES:-}" --apk "$UPDATE_APK")
dotnet "$run/servers/Servers.dll" --cert "$run/cert.pem" --key "$run/key.pem" --port 443 "${update[@]}" > "$run/servers.log" 2>&1 &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
printf '127.0.0.1 localhost\n127.0.0.1 api.mapservice.example mapservice.example api.stats-board.example\n' > "$run/hosts"
echo "servers up (log: $run/servers.log); open a printed sign-in URL with: curl --cacert $run/cert.pem --resolve mapservice.example:443:127.0.0.1 URL" >&2
unshare -m sh -c 'mount --bind "$1/hosts" /etc/hosts && SSL_CERT_FILE="$1/cert.pem" exec dotnet "$1/device/LastWar.Device.dll" "$1/data"' sh "$run"
