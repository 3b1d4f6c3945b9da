#!/usr/bin/env bash
# Builds the native stand-ins in stubs/native with the machine's gcc into the output folder bin/,
# where the Mono dllmaps of the assemblies' .config files find them.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p bin
for src in stubs/native/*.c; do
    name=$(basename "$src" .c)
    gcc -shared -fPIC -O2 -Wall -o "bin/lib$name.so" "$src" -lm
done
# The device stand-in's TLS certificate for 127.0.0.1 (the client checks the device's certificate
# strictly), made once and trusted for this user in Mono's store.
if [ ! -f bin/device.pfx ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout bin/device.key -out bin/device.crt -days 3650 \
        -subj "/CN=127.0.0.1/O=Jalsarix device stand-in $(date +%s%N)" -addext "subjectAltName=IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" 2>/dev/null
    openssl pkcs12 -export -inkey bin/device.key -in bin/device.crt -out bin/device.pfx -passout pass:device \
        -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
    cert-sync --user bin/device.crt >/dev/null
fi
