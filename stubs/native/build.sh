#!/usr/bin/env bash
# Builds the native stand-ins into $1 (default: stubs/native/out): libkernel32.so and libwinmm.so
# (the system's), and the plug-in's native/ files: libvosk.dll over pocketsphinx and the MinGW
# runtime files that VoskNative.Load looks for (empty libraries here).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/out}"
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libkernel32.so" "$here/kernel32.c" -ldl
gcc -shared -fPIC -O2 -o "$out/libwinmm.so" "$here/winmm.c" -lpthread
gcc -shared -fPIC -O2 -Wl,-soname,libvosk.so -o "$out/libvosk.dll" "$here/libvosk.c" \
    $(pkg-config --cflags --libs pocketsphinx)
for f in libwinpthread-1 libgcc_s_seh-1 libstdc++-6; do
    echo "/* stand-in for the MinGW runtime file $f.dll */" | gcc -shared -fPIC -x c -o "$out/$f.dll" -
done
