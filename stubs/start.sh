#!/bin/bash
# Starts BeldaRo with the stand-ins for Google: the Gmail stand-in server on a mailbox folder of
# .eml files, and the stored sign-in token (no real secret) put where Google.Apis.Auth's
# FileDataStore reads it. The server stops when the program ends.
# Usage, after `dotnet build BeldaRo.slnx`: bash stubs/start.sh <mailbox folder>
# GMAIL_PORT sets the server's loopback port (8765 unless set).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
port=${GMAIL_PORT:-8765}
store="${XDG_DATA_HOME:-$HOME/.local/share}/google-filedatastore/mono-sgen"
mkdir -p "$store"
cp "$root/stubs/token.json" "$store/Google.Apis.Auth.OAuth2.Responses.TokenResponse-BeldaRo"
mono "$root/stubs/GmailServer/bin/Debug/net48/GmailServer.exe" "$(realpath "$1")" "$port" &
server=$!
trap 'kill $server' EXIT
GMAIL_API_URL="http://127.0.0.1:$port/" mono "$root/BeldaRo/bin/Debug/net48/BeldaRo.exe"
