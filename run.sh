#!/usr/bin/env bash
# ./run.sh test:  builds everything, starts the server stand-in, runs the tests under Mono and Xvfb,
#                 and stops the stand-in.
# ./run.sh start: builds, starts the server stand-in unless it is already up, then the program (under
#                 Xvfb when there is no display). The stand-in stays up, as the hosted service would,
#                 so the next start signs in with the stored token.
set -eo pipefail
cd "$(dirname "$0")"
url=http://127.0.0.1:5080/
serve() { dotnet stubs/ApiServer/bin/Debug/net10.0/ApiServer.dll --urls "$url" & }
ready() { for _ in $(seq 60); do curl -s -o /dev/null "$url" && return; sleep 0.5; done; return 1; }
dotnet build stubs/ApiServer -nologo -v q
if [ "$1" = test ]; then
  dotnet build tests -nologo -v q
  serve
  trap "kill $!" EXIT
  ready
  export CCTV_API_URL=$url XDG_CONFIG_HOME=$(mktemp -d)
  xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/CctvTracker.Tests.dll
else
  dotnet build src -nologo -v q
  curl -s -o /dev/null "$url" || { serve; echo "Stand-in started on $url; stop it with: kill $!"; ready; }
  if [ -n "$DISPLAY" ]; then mono src/bin/Debug/net48/CctvTracker.exe; else xvfb-run -a mono src/bin/Debug/net48/CctvTracker.exe; fi
fi
