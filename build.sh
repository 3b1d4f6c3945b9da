#!/usr/bin/env bash
# Build and test on a clean checkout: installs what is missing, restores, builds the solution and
# the stand-ins in stubs/, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"

missing=""
for p in mono-complete xvfb xauth libgdiplus gcc openssl; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

dotnet build Jalsarix.sln -nologo -v minimal
bash stubs/build.sh

xunit="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
rm -f bin/test-results.xml
cd bin
set +e
# The GUI's preference files go to a fresh folder for each run.
JALSARIX_HOME=$(mktemp -d) MONO_WINFORMS_XIM_STYLE=disabled MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x1024x24" \
    mono "$xunit" Jalsarix.Tests.exe -noappdomain -parallel none -xml test-results.xml "$@" 2>&1 | tee test-output.log
rc=${PIPESTATUS[0]}
# The failures again at the end, where a shortened log still shows them.
grep -A 20 '\[FAIL\]' test-output.log || true
set -e
summary=$(grep -o '<assembly [^>]*>' test-results.xml 2>/dev/null | head -1 || true)
passed=$(echo "$summary" | sed -n 's/.* passed="\([0-9]*\)".*/\1/p')
failed=$(echo "$summary" | sed -n 's/.* failed="\([0-9]*\)".*/\1/p')
echo "${passed:-0} passed, ${failed:-0} failed"
if [ "$rc" -ne 0 ] || [ -z "$passed" ] || [ "${failed:-1}" -ne 0 ]; then
    exit 1
fi
