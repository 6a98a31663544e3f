#!/usr/bin/env bash
# Builds everything (product, stubs, tests) and runs the tests under Mono with xunit's console runner.
# The tests start the CRM stand-in and the host themselves.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Solvomex.Connectors.Dynamics.CRM2015.slnx -nologo -v q
tests=tests/Solvomex.Connectors.Dynamics.CRM2015.Tests/bin/Debug/net48
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
status=0
mono "${packages%/}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    $tests/Solvomex.Connectors.Dynamics.CRM2015.Tests.dll -noshadow -xml $tests/results.xml "$@" || status=$?
# The plain closing line: N passed, N failed.
python3 - "$tests/results.xml" <<'PY' || true
import sys, xml.etree.ElementTree as E
a = E.parse(sys.argv[1]).getroot().find("assembly")
print("Tests: %s passed, %s failed, %s skipped" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors", "0")), a.get("skipped")))
PY
exit $status
