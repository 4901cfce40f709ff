#!/usr/bin/env bash
# ./run.sh test: builds everything, starts the server stand-in, runs the tests under Mono and Xvfb,
#                and stops the stand-in.
# ./run.sh start: builds, starts the server stand-in, then the program (under Xvfb when there is no
#                 display); the stand-in stops when the program ends.
set -eo pipefail
cd "$(dirname "$0")"
url=http://127.0.0.1:5080/
dotnet build stubs/ApiServer -nologo -v q
[ "$1" = test ] && project=tests || project=src
dotnet build $project -nologo -v q
dotnet stubs/ApiServer/bin/Debug/net10.0/ApiServer.dll --urls "$url" &
trap "kill $!" EXIT
for _ in $(seq 60); do curl -s -o /dev/null "$url" && break; sleep 0.5; done
if [ "$1" = test ]; then
  export CCTV_API_URL=$url XDG_CONFIG_HOME=$(mktemp -d)
  xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/CctvTracker.Tests.dll
elif [ -n "$DISPLAY" ]; then
  mono src/bin/Debug/net48/CctvTracker.exe
else
  xvfb-run -a mono src/bin/Debug/net48/CctvTracker.exe
fi
