#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono. On a clean Debian machine it first installs
# what the run needs (Mono, gcc, openssl), and starts the stand-ins for the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
SUDO=; [ "$(id -u)" = 0 ] || SUDO=sudo
need=()
command -v mono >/dev/null || need+=(mono-devel ca-certificates-mono)
command -v cert-sync >/dev/null || need+=(ca-certificates-mono)
command -v gcc >/dev/null || need+=(gcc)
command -v openssl >/dev/null || need+=(openssl)
if [ ${#need[@]} -gt 0 ]; then
  $SUDO apt-get update -qq
  $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
# The native stand-ins (stubs/nlp, stubs/tts_engine) for this machine; the build puts them beside the assemblies.
for lib in nlp tts_engine; do
  mkdir -p stubs/$lib/build && gcc -O2 -shared -fPIC -o stubs/$lib/build/lib$lib.so stubs/$lib/$lib.c
done
dotnet build AppWriter.sln
trap 'scripts/stand-ins.sh stop' EXIT
scripts/stand-ins.sh start
dotnet test tests/AppWriter.Tests --no-build
