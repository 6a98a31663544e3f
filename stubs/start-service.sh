#!/usr/bin/env bash
# Starts the connector's Windows service host under mono-service (Debian's stand-in for the Windows
# service manager), with stubs/MonoWcf's fills of what Mono 6.8's WCF lacks. Used only by this
# machine's start command and tests, never by the product's own code.
#
# Needs the built outputs (dotnet build of the host and of stubs/MonoWcf). MONO_PATH starts with
# stubs/MonoWcf/bin/<Configuration>/net48/monopath: patched copies of System.ServiceModel.dll and
# System.ServiceModel.Web.dll (they load in place of the GAC's), MonoWcf.dll and 0Harmony.dll. The
# added ServiceHostBase.AddDefaultEndpoints(), which the host calls before Open, applies the
# run-time patches (MonoWcf.ServerPatches, MonoWcf.ClientPatches).
#
# mono-service runs the host with the host's bin folder as working directory and application base
# (-d:), so the host gets its own Solvomex.Connectors.Dynamics.CRM2015.Host.exe.config and its log
# file (logs/connector.log) lands in that folder.
#
# Usage: stubs/start-service.sh [--foreground]
#   --foreground   stay in the foreground (mono-service --no-daemon); default: a daemon.
# Environment: CONFIGURATION (default Debug); LOCK_FILE (default /tmp/<host exe>.lock: holds the pid);
#   HOST_DIR (default the host's bin/<Configuration>/net48): e.g. a copy of it whose .exe.config a
#   test changed (debug logging, SuppressIPCheck).
# Control: kill -USR1 $(cat LOCK_FILE) pauses, kill -USR2 continues, kill -TERM stops.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
configuration="${CONFIGURATION:-Debug}"
exe=Solvomex.Connectors.Dynamics.CRM2015.Host.exe
host_dir="${HOST_DIR:-$root/Solvomex.Connectors.Dynamics.CRM2015.Host/bin/$configuration/net48}"
monopath="$root/stubs/MonoWcf/bin/$configuration/net48/monopath"
lock_file="${LOCK_FILE:-/tmp/$exe.lock}"

for f in "$host_dir/$exe" "$host_dir/$exe.config" "$monopath/System.ServiceModel.dll" \
         "$monopath/System.ServiceModel.Web.dll" "$monopath/MonoWcf.dll" "$monopath/0Harmony.dll"; do
    [ -f "$f" ] || { echo "start-service.sh: missing $f (build the host and stubs/MonoWcf first)" >&2; exit 1; }
done

export MONO_PATH="$monopath${MONO_PATH:+:$MONO_PATH}"
mode=()
[ "${1:-}" = "--foreground" ] && mode=(--no-daemon)
exec mono-service "${mode[@]}" -d:"$host_dir" -l:"$lock_file" -m:Solvomex.Connectors.Dynamics.CRM2015 "$exe"
