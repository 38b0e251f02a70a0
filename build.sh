#!/usr/bin/env bash
# Builds the Windows CE stand-in of stubs/ and every project (the tests pull in the rest).
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -Wall -shared -fPIC -o stubs/bin/libcoredll.so stubs/wince.c
ln -sf libcoredll.so stubs/bin/libwzcsapi.so
dotnet build tests/WelvaTra.Tests -nologo -v q
