#!/usr/bin/env bash
# Starts the stand-in for an EtherCAT slave device (as root): creates the veth pair ecm0 (the
# program's side) and ecs0 (the stand-in's side) when it is missing, and runs the stand-in on ecs0
# in the foreground.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if ! ip link show ecm0 >/dev/null 2>&1; then
    ip link add ecm0 type veth peer name ecs0
fi
for link in ecm0 ecs0; do
    sysctl -qw net.ipv6.conf.$link.disable_ipv6=1 || true
    ip link set $link up
done
dotnet build "$here/EtherCATSlave" -c Release -v q -nologo >&2
exec dotnet "$here/EtherCATSlave/bin/Release/net10.0/EtherCATSlave.dll" ecs0 "$@"
