#!/usr/bin/env bash
# Builds the stand-ins for the macOS native helpers into stubs/.run/native (the program's build
# copies them next to itself). Needs gcc and Debian's libstb-dev.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../.run/native"
mkdir -p "$out"
[ -f /usr/include/stb/stb_image.h ] || { export DEBIAN_FRONTEND=noninteractive; apt-get update -qq && apt-get install -y -qq libstb-dev >/dev/null; }
gcc -shared -fPIC -O2 -o "$out/libQLThumbnailWrapper.dylib" "$here/qlthumbnail.c" -lm
gcc -shared -fPIC -O2 -o "$out/libKeyboardHelper.dylib" "$here/keyboardhelper.c"
