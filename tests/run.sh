#!/usr/bin/env bash
# Builds everything, then runs the tests in a network namespace of their own (root and iproute2 needed), where a veth
# pair gives the app the private address 10.77.0.1 that local network play needs. Arguments go to dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ChessAcademy.slnx
ns=chess-academy-test-$$
ip netns add "$ns"
trap 'ip netns delete "$ns"' EXIT
ip -n "$ns" link add va type veth peer name vb
ip -n "$ns" address add 10.77.0.1/24 dev va
for link in lo va vb; do ip -n "$ns" link set "$link" up; done
ip netns exec "$ns" dotnet test ChessAcademy.slnx --no-build "$@"
