#!/bin/bash
# ./run.sh test | start | send SCRIPT.ps1 [Name=Value ...] [--timeout SECONDS]
# Installs what is missing, builds, and runs the agent under Mono with pwsh on PATH.
set -e
cd "$(dirname "$0")"
root=$PWD
run=$root/.run

dpkg -s mono-devel mono-4.0-service >/dev/null 2>&1 || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel mono-4.0-service; }
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools

export MONO_IOMAP=all MONO_REGISTRY_PATH=$run/registry MONO_EVENTLOG_TYPE=local:$run/eventlog PATH=$root/.tools:$PATH

# The agent's temp folder: CommonApplicationData (/usr/share under Mono) plus Agent's DIRAPPDATA.
# PSExecutor hands pwsh the path without /usr/share, so its top folder is linked at / too.
appdata=$(sed -n 's/.*DIRAPPDATA = @"\(.*\)";/\1/p' src/Agent.cs | tr '\\' /)
top=${appdata#/}; top=${top%%/*}
mkdir -p "/usr/share$appdata" "$run/registry" "$run/eventlog"
[ -e "/$top" ] || ln -s "/usr/share/$top" "/$top"

case "$1" in
    test)
        dotnet build tests/FenreTec.Tests -v q
        mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/FenreTec.Tests/bin/Debug/net48/FenreTec.Tests.dll -parallel none
        ;;
    start)
        dotnet build src -v q
        echo "Agent starting as process $$; stop it with kill -TERM $$"
        exec mono-service --no-daemon -l:$run/agent.lock src/bin/Debug/net48/FenreTec.exe
        ;;
    send)
        shift
        dotnet build stubs/HyperVHost -v q >/dev/null
        exec mono stubs/HyperVHost/bin/Debug/net48/HyperVHost.exe "$@"
        ;;
    *)
        echo "usage: $0 test | start | send SCRIPT.ps1 [Name=Value ...] [--timeout SECONDS]"
        exit 1
        ;;
esac
