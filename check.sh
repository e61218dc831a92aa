#!/usr/bin/env bash
# Installs what is missing, builds ObroFen, Setup and the tests, and runs every test under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
need=""
for p in mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil libgdiplus xvfb xauth fonts-dejavu-core libcups2; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi
dotnet build -nologo -v q -c Release 001_IxleNex/ObroFen.csproj
dotnet build -nologo -v q -c Release 002_part/Setup.csproj
dotnet build -nologo -v q -c Release tests/ObroFen.Tests/ObroFen.Tests.csproj
out=$(mktemp -d)
xvfb-run -a -s "-screen 0 1600x1000x24" mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/ObroFen.Tests/bin/Release/net48/ObroFen.Tests.dll -noshadow -xml "$out/tests.xml" || status=$?
python3 -c "import sys,xml.etree.ElementTree as E; a=E.parse(sys.argv[1]).getroot().find('assembly'); print(f\"{int(a.get('passed'))} passed, {int(a.get('failed'))+int(a.get('errors'))} failed\")" "$out/tests.xml"
exit ${status:-0}
