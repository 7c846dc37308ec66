#!/usr/bin/env bash
# Starts MiveNix under Mono with the stand-ins of stubs/ on this machine (run as root from the repo root):
# builds, starts stubs/server/standin.py as the report, subscription, update servers, the internet hosts and the
# demo subscription's VPN servers, makes the hosts and the test CA trusted (stubs/server/trust.sh), points the
# built program's sources.json at the stand-in (and the public resolvers the code names at this machine), and
# runs the window (under Xvfb where there is no display). Arguments are passed on to the program.
set -euo pipefail
cd "$(dirname "$0")/.."
data=${STANDIN_DATA:-/tmp/mivenix-standin}
out=MiveNix.Win7/bin/Debug/net48

dotnet build MiveNix.sln -v q -nologo
mkdir -p "$data" && cp -rn stubs/server/example/. "$data/"
sh stubs/server/trust.sh "$data"
python3 stubs/server/standin.py --data "$data" --servers 10443-10447 > "$data/standin.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
cat > "$out/sources.json" <<JSON
{
  "reportUrl": "http://127.0.0.1:8080/report",
  "updateUrl": "http://127.0.0.1:8080/update/index.json",
  "addressMap": { "8.8.8.8": "127.0.0.1", "77.88.8.8": "127.0.0.1", "1.1.1.1": "127.0.0.1" }
}
JSON
echo "subscription link to paste: http://127.0.0.1:8080/sub/demo"
echo "reports arrive in $data/reports, the stand-in's log is $data/standin.log"
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then mono "$out/MiveNix-Win7.exe" "$@"; else xvfb-run -a mono "$out/MiveNix-Win7.exe" "$@"; fi
