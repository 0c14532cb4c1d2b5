#!/usr/bin/env bash
# Builds QuietGuard.exe with the remote module stand-in into out/build, the installer stand-in into out/setup
# and the Windows API stand-in library out/build/libqgwin32.so.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q -c Release stubs/Remote/QuietGuard.Remote.csproj -o out/build
dotnet build -nologo -v q -c Release stubs/Setup/QuietGuard.Setup.csproj -o out/setup
gcc -shared -fPIC -O2 -Wall -o out/build/libqgwin32.so stubs/win32.c -ldl -lpthread
