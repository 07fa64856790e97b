#!/usr/bin/env bash
# Starts one of the programs built by `dotnet build`, in the current folder:
#   ./run.sh iscttool|TDLoc|TDSimChk [options]
# For iscttool the Smart Connect agent stand-in is placed here first, where the tool looks for it.
set -e
top=$(cd "$(dirname "$0")" && pwd)
prog=${1:-}
shift || true
case "$prog" in
    iscttool)
        bin=$top/iscttool/bin/Debug/net48
        agent='C:\Program Files\Intel\Intel(R) Smart Connect Technology Agent\iSCTAgent.exe'
        [ -e "$agent" ] || cp "$bin/iSCT.dll" "$agent" ;;
    TDLoc) bin=$top/TDLoc/bin/Debug/net48 ;;
    TDSimChk) bin=$top/CalnoRex/bin/Debug/net48 ;;
    *) echo "usage: $0 iscttool|TDLoc|TDSimChk [options]" >&2; exit 2 ;;
esac
exec mono "$bin/$prog.exe" "$@"
