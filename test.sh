#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, in a virtual display, with the Windows API stand-in preloaded.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
dotnet build -nologo -v q -c Release tests/QuietGuard.Tests.csproj -o out/tests
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
status=0
xvfb-run -a -s "-screen 0 1280x800x24" env LD_PRELOAD="$PWD/out/build/libqgwin32.so" MONO_IOMAP=all \
  mono "$runner" out/tests/QuietGuard.Tests.dll -parallel none -noshadow | tee out/tests/result.txt || status=$?
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' out/tests/result.txt | tail -1 |
  while read -r total errors failed skipped; do echo "tests: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; done
exit $status
