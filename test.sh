#!/usr/bin/env bash
# Builds the program and runs its tests against the stand-in slave on the veth pair ecm0/ecs0.
# Needs root (raw frames and the veth pair) and Debian's libpcap0.8.
set -e
cd "$(dirname "$0")"
if ! ldconfig -p | grep -q 'libpcap\.so\.0\.8'; then
    apt-get update
    apt-get install -y libpcap0.8
fi
log=$(mktemp)
stubs/slave.sh 2 >"$log" 2>&1 &
slave=$!
trap 'kill $slave 2>/dev/null; rm -f "$log"' EXIT
for i in $(seq 300); do
    grep -q listening "$log" && break
    kill -0 $slave 2>/dev/null || break
    sleep 1
done
cat "$log"
grep -q listening "$log"
dotnet test tests/ESIGenerator.Tests
