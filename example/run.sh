#!/usr/bin/env bash
# Serves the example application: builds it, starts the ACS stand-in (stubs/acs), Mono's FastCGI
# server on the application and nginx in front of it, all on 127.0.0.1. Ctrl-C or TERM stops all three.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
dotnet build -nologo -v q "$root/stubs/acs/AcsStub.csproj"
dotnet build -nologo -v q "$here/Example.csproj"
rm -f "$here"/*.log
scratch=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait; rm -rf "$scratch"' EXIT
trap 'exit 0' INT TERM
mono "$root/stubs/acs/bin/Debug/net48/AcsStub.exe" 5081 "$root/stubs/acs/tokens.json" > "$here/acs.log" &
pids+=($!)
cd "$here"
fastcgi-mono-server4 --applications=/:"$here" --socket=tcp:127.0.0.1:9081 > "$here/fastcgi.log" 2>&1 &
pids+=($!)
nginx -p "$scratch" -c "$here/nginx.conf" -e stderr &
pids+=($!)
echo "Serving http://127.0.0.1:8081/api/User/Me"
wait
