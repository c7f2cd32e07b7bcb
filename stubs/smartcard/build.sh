#!/usr/bin/env bash
# Builds the smart card stand-in (see smartcard.c) as the three libraries Mono loads for
# Winscard.dll, advapi32.dll and crypt32.dll, then sets up its readers, cards and keys (setup.sh).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$here/out/lib"
for name in Winscard advapi32 crypt32; do
  gcc -shared -fPIC -O2 -Wall -o "$here/out/lib/lib$name.so" "$here/smartcard.c"
done
bash "$here/setup.sh"
