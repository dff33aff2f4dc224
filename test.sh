#!/usr/bin/env bash
# Builds the program and runs its tests. Needs root (raw frames) and Debian's libpcap0.8.
set -e
cd "$(dirname "$0")"
if ! ldconfig -p | grep -q 'libpcap\.so\.0\.8'; then
    apt-get update
    apt-get install -y libpcap0.8
fi
dotnet test tests/ESIGenerator.Tests
