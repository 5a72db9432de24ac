#!/bin/bash
# Builds both programs, starts the download server stand-in, publishes 1.2.0 as a full release and
# 1.3.0 as a component delivery, builds the tests for the 1.3.0 list and runs them under Xvfb as the
# ordinary user "studio" (Distribution.Ordinary refuses root). Run as root: bash test.sh
set -e
cd "$(dirname "$0")"
served=$(realpath -m "${STUDIO_SERVED:-/srv/cylavik}"); run=/tmp/cylavik-tests
dotnet build updater/Updater.csproj -c Release -nologo -v q
dotnet build setup/Setup.csproj -c Release -nologo -v q
bash stubs/server "$served"
python3 stubs/publish.py 1.2.0 --root "$served"
python3 stubs/publish.py 1.3.0 --components --root "$served"
rm -rf "$run"
dotnet build tests/Tests.csproj -c Release -nologo -v q -o "$run" -p:Plan="$served/work/1.3.0/list/studio-runtime.zip"
cp -r "$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: //')/xunit.runner.console/2.9.3/tools/net48" "$run/runner"
id studio >/dev/null 2>&1 || useradd -m studio
chown -R studio "$run" "$served/assets/downloads"
cd "$run"
runuser -u studio -- env HOME=/home/studio STUDIO_SERVED="$served" xvfb-run -a -s "-screen 0 1024x768x24" \
  mono runner/xunit.console.exe Tests.dll "$@"
