#!/usr/bin/env bash
# Builds the game stand-in's native libraries (stand-ins for GameAssembly.dll, user32.dll and
# winmm.dll) with gcc, under the file names .NET probes on Linux for the mod's DllImport names.
# Prints the output folder.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/native/out"
mkdir -p "$out"
build() { # build <source> <file name>; the soname lets the mod's DllImport find the copy the stand-in loaded
    gcc -shared -fPIC -O2 -Wall -Werror -fvisibility=hidden -Wl,-soname,"$2" -o "$out/$2" "$here/native/$1"
}
build gameassembly.c libGameAssembly.so
build user32.c user32.dll.so
build winmm.c winmm.dll.so
echo "$out"
