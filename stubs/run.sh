#!/usr/bin/env bash
# Builds the program, starts the stand-in server, points the program at it (HostOverride) and starts
# the program, with stubs/bin (the Explorer stand-in) on PATH. FAIL=github.com (or another host, or a
# comma list) makes those hosts answer 503. The server is stopped when the program exits.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8765}
dotnet build "$here/../src" -nologo -v q
out=$here/../src/bin/Debug/net48
bash "$here/serve.sh" "$port" > "${TMPDIR:-/tmp}/pcl-stub-server.log" 2>&1 &
srv=$!
trap 'kill $srv 2>/dev/null' EXIT
for i in $(seq 50); do curl -s -o /dev/null "http://127.0.0.1:$port/" && break; sleep 0.2; done
ini=$out/PCL一键安装助手.ini
touch "$ini" && sed -i '/^HostOverride=/d' "$ini"
echo "HostOverride=http://127.0.0.1:$port${FAIL:+/fail:$FAIL}" >> "$ini"
export PATH=$here/bin:$PATH MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then mono "$out/PCL一键安装助手.exe" "$@"
else xvfb-run -a -s "-screen 0 1280x1024x24" mono "$out/PCL一键安装助手.exe" "$@"; fi
