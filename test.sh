#!/usr/bin/env bash
# Builds src/, stubs/ and tests/, then runs the tests under Mono and prints "N passed, N failed".
set -eo pipefail
cd "$(dirname "$0")"
for stub in JiraServer TfsServer; do dotnet build stubs/$stub/$stub.csproj -nologo -v q -clp:ErrorsOnly; done
dotnet build tests/Tests.csproj -nologo -v q -clp:ErrorsOnly
out=tests/bin/Debug/net48
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)
MONO_IOMAP=all mono "$runner/xunit.console.exe" "$out/synchronizer.Tests.dll" -noshadow -xml "$out/results.xml" || true
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
passed, failed, skipped = int(a.get('passed')), int(a.get('failed')) + int(a.get('errors', 0)), int(a.get('skipped'))
print(f"{passed} passed, {failed} failed" + (f", {skipped} skipped" if skipped else ""))
sys.exit(1 if failed or not passed else 0)
PY
