#!/usr/bin/env bash
# Runs the built agent against the stand-ins: starts the server stand-in (stubs/server) on a free
# port of 127.0.0.1, writes the encrypted settings (stubs/settings.json) next to the executable as
# "info" and "5546" and the encrypted uninstall request (stubs/uninstall-request.json) as "4990",
# then starts the executable with this script's arguments (none: the console run; Ctrl+C stops it).
# After "service-start" the server keeps running for the service, and the next run uses it again.
# The server's record of every POST goes to server-record.jsonl next to the executable.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
agent=${AGENT_DIR:-$stubs/../src/bin/Debug/net10.0}
[ -x "$agent/ServiceLauncher" ] || dotnet build "$stubs/../src/ServiceLauncher.csproj"
agent=$(cd "$agent" && pwd)

# A server that an earlier run left for the service it started is used again.
if [ -f "$agent/server.pid" ] && kill -0 "$(cat "$agent/server.pid")" 2>/dev/null; then
  server=$(cat "$agent/server.pid")
else
  python3 -u "$stubs/server/server.py" --port 0 --policies "$stubs/server/policies.json" \
    --record "$agent/server-record.jsonl" --files "$stubs/server/files" > "$agent/server.log" 2>&1 &
  server=$!
  echo $server > "$agent/server.pid"
fi
# service-start leaves the server running for the service; every other run stops it at its end.
[ "${1:-}" = service-start ] || trap 'kill $server 2>/dev/null || true; rm -f "$agent/server.pid"' EXIT
for _ in $(seq 50); do
  port=$(sed -n 's/^listening on 127.0.0.1:\([0-9]*\)$/\1/p' "$agent/server.log")
  [ -n "$port" ] && break
  sleep 0.1
done
[ -n "$port" ] || { echo "the server stand-in did not start:"; cat "$agent/server.log"; exit 1; }
echo "server stand-in on 127.0.0.1:$port, record: $agent/server-record.jsonl"

plain=$(mktemp)
sed -e "s#__PORT__#$port#g" -e "s#__STUBS__#$stubs#g" "$stubs/settings.json" > "$plain"
"$stubs/encrypt-settings.sh" "$plain" "$agent/info"
cp "$agent/info" "$agent/5546"
rm -f "$plain"
"$stubs/encrypt-settings.sh" "$stubs/uninstall-request.json" "$agent/4990"

cd "$agent"
./ServiceLauncher "$@"
