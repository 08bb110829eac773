#!/usr/bin/env bash
# Stand-in for the private MinIO bucket, for the tests and for trying the program here:
# s3rver (a fake S3 server from npm) on 127.0.0.1:4568 with bucket "kiosk", keys S3RVER/S3RVER.
# It serves objects and checks the access key, not the V4 signature. The sample installers,
# the APK and manifest.json (with their real sizes and SHA-256) are made on the spot.
# Returns once the server answers; may be run again (it reuses a running server and re-uploads).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=4568
url="http://127.0.0.1:$port"
work="${TMPDIR:-/tmp}/kiosk-s3"

if [ ! -x "$here/node_modules/.bin/s3rver" ]; then
  npm install --prefix "$here" --no-save --no-package-lock --no-audit --no-fund s3rver@3.7.1 >/dev/null
fi

if ! curl -s -o /dev/null "$url/"; then
  mkdir -p "$work/data"
  setsid nohup "$here/node_modules/.bin/s3rver" -d "$work/data" -a 127.0.0.1 -p "$port" \
    --configure-bucket kiosk >"$work/s3rver.log" 2>&1 < /dev/null &
  for _ in $(seq 1 60); do
    curl -s -o /dev/null "$url/" && break
    sleep 0.5
  done
  curl -s -o /dev/null "$url/" || { cat "$work/s3rver.log" >&2; exit 1; }
fi

files="$work/files"
rm -rf "$files"
mkdir -p "$files/kiosk/2.4.0" "$files/kiosk/2.3.0" "$files/android/2.4.0" "$files/demo"
make_file() { # path, size in KiB: a stand-in file with its own name in every line
  yes "$1" | head -c $(($2 * 1024)) > "$files/$1"
}
make_file kiosk/2.4.0/KioskSetup-2.4.0-8.9.exe 1536
make_file kiosk/2.4.0/KioskSetup-2.4.0-9.1.exe 1024
make_file kiosk/2.3.0/KioskSetup-2.3.0-8.9.exe 512
make_file android/2.4.0/kiosk.apk 256
make_file demo/KioskDemo-2.4.0.exe 300

installer() { # version, frontApi, path
  printf '{ "version": "%s", %s"fileName": "%s", "path": "%s", "size": %s, "sha256": "%s" }' \
    "$1" "${2:+\"frontApi\": \"$2\", }" "$(basename "$3")" "$3" "$(stat -c %s "$files/$3")" "$(sha256sum "$files/$3" | cut -d' ' -f1)"
}
checksum=$(openssl dgst -sha256 -binary "$files/android/2.4.0/kiosk.apk" | base64 | tr '+/' '-_' | tr -d '=')
cat > "$files/manifest.json" <<JSON
{ "versions": [
    { "version": "2.4.0",
      "installers": [ $(installer 2.4.0 8.9 kiosk/2.4.0/KioskSetup-2.4.0-8.9.exe),
                      $(installer 2.4.0 9.1 kiosk/2.4.0/KioskSetup-2.4.0-9.1.exe) ],
      "android": { "path": "android/2.4.0/kiosk.apk", "signatureChecksum": "$checksum" } },
    { "version": "2.3.0",
      "installers": [ $(installer 2.3.0 8.9 kiosk/2.3.0/KioskSetup-2.3.0-8.9.exe) ] } ],
  "demo": $(installer 2.4.0 "" demo/KioskDemo-2.4.0.exe) }
JSON

(cd "$files" && find . -type f | sed 's|^\./||') | while read -r key; do
  curl -sf -T "$files/$key" "$url/kiosk/$key" >/dev/null
done
echo "MinIO stand-in on $url, bucket kiosk"
