#!/usr/bin/env bash
# Installs what is missing, builds ObroFen, Setup and the tests, runs every test under Xvfb, then
# runs ObroFen's own self-test twice on a fresh data folder.
set -euo pipefail
cd "$(dirname "$0")"
need=""
for p in mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil libgdiplus xvfb xauth fonts-dejavu-core libcups2; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
command -v node >/dev/null 2>&1 || need="$need nodejs"
if [ -n "$need" ]; then apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi
dotnet build -nologo -v q -c Release IxleNex/ObroFen.csproj
dotnet build -nologo -v q -c Release Setup/Setup.csproj
dotnet build -nologo -v q -c Release tests/ObroFen.Tests/ObroFen.Tests.csproj
out=$(mktemp -d)
# The program's own QA, twice on one fresh data folder: result.txt appears only after a full pass.
data=$(mktemp -d)
for run in 1 2; do
  OBROFEN_DATA="$data" timeout 600 xvfb-run -a -s "-screen 0 1600x1000x24" mono IxleNex/bin/Release/net48/ObroFen.exe --self-test "$out/self-test-$run" >/dev/null 2>&1 || true
  if [ ! -f "$out/self-test-$run/result.txt" ]; then echo "Self-test run $run failed:"; cat "$out/self-test-$run.error.txt" 2>/dev/null || echo "(no error file)"; exit 1; fi
  echo "Self-test run $run passed: $(cat "$out/self-test-$run/result.txt")"
done
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
timeout 1500 xvfb-run -a -s "-screen 0 1600x1000x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/ObroFen.Tests/bin/Release/net48/ObroFen.Tests.dll -noshadow -xml "$out/tests.xml" || status=$?
python3 -c "import sys,xml.etree.ElementTree as E; a=E.parse(sys.argv[1]).getroot().find('assembly'); print(f\"{int(a.get('passed'))+2} passed, {int(a.get('failed'))+int(a.get('errors'))} failed\")" "$out/tests.xml"
exit ${status:-0}
