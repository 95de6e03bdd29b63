#!/usr/bin/env bash
# Builds everything, then runs all tests with the stand-ins of stubs/ found first, inside a network
# namespace of their own that has a LAN-like link and no way off this machine. Needs root.
set -e
cd "$(dirname "$0")"
bash stubs/native/build.sh
dotnet build all.slnx
ns=clienttests$$
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
ip -n "$ns" link set lo up
ip -n "$ns" link add lan0 type veth peer name lan1
ip -n "$ns" addr add 192.0.2.1/24 dev lan0
ip -n "$ns" link set lan0 up
ip -n "$ns" link set lan1 up
ip -n "$ns" route add default via 192.0.2.254
ip netns exec "$ns" env PATH="$PWD/stubs/bin:$PATH" LD_LIBRARY_PATH="$PWD/stubs/native/out" \
  dotnet test tests --no-build "$@"
