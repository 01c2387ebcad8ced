#!/usr/bin/env bash
# Builds the stand-in content (see server.py) and starts the stand-in server in the foreground.
# usage: bash stubs/serve.sh [PORT]   (default 8765; the program is pointed at it by HostOverride)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8765}
c=$here/content
exe=$here/../src/bin/Debug/net48/PCL一键安装助手.exe
[ -f "$exe" ] || dotnet build "$here/../src" -nologo -v q >&2
rm -rf "$c" && mkdir -p "$c/_build"
mcs -nologo -out:"$c/_build/StandIn.exe" "$here/StandIn.cs"
standin=$c/_build/StandIn.exe
at() { touch -d "$1" "$2"; }   # the servers list newest first

# the author's share (announcement post -> share) with two official packages and the ndp48 installer
share=5f3a9c2e7b10
s=$c/pan.quark.cn/s/$share && mkdir -p "$s"
echo "PCL 作者（替身）" > "$s/_author.txt"
for v in 2.11.2-20260301-a1b2c3d 2.12.0-20260506-c80f87b; do
  python3 -c 'import sys,zipfile; z=zipfile.ZipFile(sys.argv[1],"w"); z.write(sys.argv[2],"Plain Craft Launcher 2.exe"); z.writestr("说明.txt","PCL "+sys.argv[3])' \
    "$s/PCL-$v.zip" "$standin" "$v"
done
cp "$standin" "$s/ndp48-x86-x64-allos-enu.exe"
at "2026-03-01" "$s/PCL-2.11.2-20260301-a1b2c3d.zip"; at "2026-04-01" "$s/ndp48-x86-x64-allos-enu.exe"; at "2026-05-06" "$s/PCL-2.12.0-20260506-c80f87b.zip"
mkdir -p "$c/afdian.com/api/post"
printf '{"ec":200,"data":{"post":{"title":"PCL 下载","content":"最新版下载：https://pan.quark.cn/s/%s （网盘）"}}}' "$share" > "$c/afdian.com/api/post/get-detail"

# community releases on GitHub: two stable, one newer prerelease
rel() { # repo tag date prerelease body file...
  local d=$c/github.com/$1/releases/download/$2 date=$3 src=$6; mkdir -p "$d"
  printf '{"name":"%s","prerelease":%s,"body":"%s"}' "$2" "$4" "$5" > "$d/_release.json"
  shift 6
  for n in "$@"; do cp "$src" "$d/$n"; done
  at "$date" "$d"
}
rel PCL-Community/PCL-CE 2.12.2 2026-04-10 false "运行需要 .NET 10 桌面运行时。" "$standin" PCL2_CE_x64.exe PCL2_CE_ARM64.exe
rel PCL-Community/PCL-CE 2.12.3 2026-05-20 false "修复若干问题。运行需要 .NET 10 桌面运行时。" "$standin" PCL2_CE_x64.exe PCL2_CE_ARM64.exe
rel PCL-Community/PCL-CE 2.13.0-beta.1 2026-06-01 true "测试版，需要 .NET 10 桌面运行时。" "$standin" PCL2_CE_x64.exe PCL2_CE_ARM64.exe
# an update of this program: the built program itself under a newer tag
rel PclInstaller/PclInstaller v2.13 2026-07-01 false "修复若干问题（替身更新）。" "$exe" "PCL一键安装助手.exe"
python3 - "$c/github.com/PclInstaller/PclInstaller/releases/download/v2.13/_release.json" <<'PY'
import json,sys; p=sys.argv[1]; d=json.load(open(p)); d["name"]="v2.13 测试更新"; json.dump(d,open(p,"w"),ensure_ascii=False)
PY

# the .NET desktop runtime installers and the launcher's web site
for a in x64 arm64; do mkdir -p "$c/aka.ms/dotnet/10.0" && cp "$standin" "$c/aka.ms/dotnet/10.0/windowsdesktop-runtime-win-$a.exe"; done
mkdir -p "$c/meloong.com/pcl" && echo '<html><body>PCL（替身页面）</body></html>' > "$c/meloong.com/pcl/index.html"

exec python3 -u "$here/server.py" "$port" "$c"
