#!/usr/bin/env bash
# Installs what is missing (Mono, NuGet packages), builds every project and runs all tests.
# Ends with one line "N passed, M failed"; exits non-zero when a test fails or none ran.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
export MONO_IOMAP=all
dotnet build CyviRel.slnx -nologo -v q
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
out="$(mktemp)"
set +e
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/CyviRel.Tests/bin/Debug/net48/CyviRel.Tests.dll -noshadow "$@" 2>&1 | tee "$out"
set -e
summary="$(grep -E 'Total: [0-9]+' "$out" | tail -1)"
rm -f "$out"
total="$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")"
failed="$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")"
skipped="$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")"
total="${total:-0}"; failed="${failed:-0}"; skipped="${skipped:-0}"
[[ "$summary" == *Errors:* ]] && [[ ! "$summary" =~ Errors:\ 0 ]] && failed=$((failed + 1))
echo "$((total - failed - skipped)) passed, $failed failed"
[[ "$total" -gt 0 && "$failed" -eq 0 ]]
