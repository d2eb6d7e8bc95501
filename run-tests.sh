#!/usr/bin/env bash
# Builds the program and runs every test. Starts the stand-in API server (which also serves the
# update replacement) and an SMTP server from Python's standard library, trusts the stand-in's
# self-signed certificate for Mono, and stops both when the tests end.
set -euo pipefail
cd "$(dirname "$0")"

work=$(mktemp -d)
export API_PORT=${API_PORT:-44321}
export API_SERVER=localhost:$API_PORT UPDATES_DIR=$work/updates SMTP_PORT=${SMTP_PORT:-2525} MAIL_DIR=$work/mail
mkdir -p "$UPDATES_DIR" "$MAIL_DIR"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true; rm -rf "$work"' EXIT

dotnet build stubs/ApiServer -o "$work/api" -nologo -v q
dotnet "$work/api/ApiServer.dll" --port "$API_PORT" --data stubs/ApiServer/data.json --updates "$UPDATES_DIR" \
    --cert-out "$work/localhost.crt" &
pids+=($!)
python3 -W ignore stubs/smtp_server.py "$SMTP_PORT" "$MAIL_DIR" &
pids+=($!)

for _ in $(seq 100); do
    [ -s "$work/localhost.crt" ] && (echo > "/dev/tcp/127.0.0.1/$API_PORT") 2>/dev/null && break
    sleep 0.2
done
cert-sync --user "$work/localhost.crt" > /dev/null

dotnet test tests/IntegrationTool.Tests -nologo
