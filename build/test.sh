#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono with xunit.runner.console.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Program.Tests.csproj -nologo -v q -clp:ErrorsOnly
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mkdir -p tests/bin
set +e
mono "$runner" tests/bin/Debug/net48/Program.Tests.dll -noshadow -parallel none -xml tests/bin/results.xml "$@"
rc=$?
set -e
python3 - <<'PY'
import xml.etree.ElementTree as E
a = E.parse("tests/bin/results.xml").getroot().find("assembly")
t, f, e, s = (int(a.get(k, 0)) for k in ("total", "failed", "errors", "skipped"))
print("Tests: %d passed, %d failed, %d skipped" % (t - f - s, f + e, s))
PY
exit $rc
