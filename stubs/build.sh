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
