#!/usr/bin/env bash
# Builds everything, starts the stand-in server, runs every test against it, then stops it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Ixdavan.slnx -v q -nologo
tmp=$(mktemp -d)
export STUB_PORT=${STUB_PORT:-8788} STUB_CA=$tmp/ca.pem IXDAVAN_STUB_LOG=$tmp/stub.log
dotnet stubs/IxdavanStub/bin/Debug/net10.0/IxdavanStub.dll > "$IXDAVAN_STUB_LOG" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null; rm -rf "$tmp"' EXIT
for _ in $(seq 150); do grep -q "export HTTPS_PROXY" "$IXDAVAN_STUB_LOG" && break; sleep 0.2; done
mkdir -p "$tmp/config" "$tmp/data"
export HTTPS_PROXY=http://127.0.0.1:$STUB_PORT SSL_CERT_FILE=$STUB_CA XDG_CONFIG_HOME=$tmp/config XDG_DATA_HOME=$tmp/data
dotnet test Ixdavan.slnx --no-build -nologo "$@"
