#!/bin/sh
# Builds everything: the native stand-ins in stubs/, then the solution.
# "./build.sh test" also runs every test, under Mono, in a private network namespace that has only
# the loopback interface (root is needed for that and for packet capture).
set -e
cd "$(dirname "$0")"
mkdir -p build/native
gcc -shared -fPIC -O2 -o build/native/libwinmm.so stubs/winmm/winmm.c -pthread -ldl
gcc -shared -fPIC -O2 -o build/native/libmsacm32.so stubs/msacm32/msacm32.c -lgsm
dotnet build RecIt.slnx -nologo -v q -clp:ErrorsOnly
[ "$1" = test ] || exit 0
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export MONO_IOMAP=all
# A home of the tests' own: what Mono keeps there (the file dialog's last folder) stays out of the user's.
export HOME="$(mktemp -d)"
exec unshare -n sh -c "ip link set lo up && mono '$runner' tests/bin/Debug/net48/Tests.dll -noshadow"
