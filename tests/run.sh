#!/usr/bin/env bash
# The test command: builds the program and the tests, starts the stand-in server on a free port
# (its address goes to the tests as PCL_STUB) and runs every test under Xvfb, in a home and temp
# folder of their own.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
dotnet build "$root/tests" -nologo -v q
tmp=$(mktemp -d)
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
bash "$root/stubs/serve.sh" "$port" > "$tmp/server.log" 2>&1 &
srv=$!
trap 'kill $srv 2>/dev/null; rm -rf "$tmp"' EXIT
for i in $(seq 100); do curl -s -o /dev/null "http://127.0.0.1:$port/" && break; sleep 0.2; done
export PCL_STUB=http://127.0.0.1:$port HOME=$tmp/home/user TMPDIR=$tmp/temp STANDIN_LOG=$tmp/standin.log
export PATH=$root/stubs/bin:$PATH MONO_IOMAP=all
mkdir -p "$HOME" "$TMPDIR"
rc=0
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" "$root/tests/bin/Debug/net48/PclInstaller.Tests.dll" -noshadow -xml "$tmp/result.xml" "$@" || rc=$?
python3 - "$tmp/result.xml" <<'PY' || true
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print('%s passed, %s failed' % (a.get('passed'), a.get('failed')))
PY
exit $rc
