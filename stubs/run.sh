#!/bin/sh
# Starts the built program on the stand-in Windows host: %windir% is stubs/windows, the registry
# is Mono's file registry in stubs/registry, and the sqlcmd stand-in is on PATH. Arguments are
# passed on. Build first with `dotnet build src`; WINDIR and MONO_REGISTRY_PATH may be set to
# other stand-in folders.
stubs=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all
export windir="${WINDIR:-$stubs/windows}"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$stubs/registry}"
export PATH="$stubs/sqlcmd:$PATH"
exec mono "$stubs/../src/bin/Debug/net48/FenroDor.exe" "$@"
