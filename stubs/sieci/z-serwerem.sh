#!/usr/bin/env bash
# Runs the command given with the stand-in operator lookup server (serwer.py beside this file):
# starts it on a free port of 127.0.0.1, points http_proxy at it for the command, and stops it
# when the command ends.
set -eu
tu=$(cd "$(dirname "$0")" && pwd)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$tu/serwer.py" "$port" 2>/dev/null &
serwer=$!
trap 'kill $serwer 2>/dev/null' EXIT
until python3 -c "import socket; socket.create_connection(('127.0.0.1', $port), 1)" 2>/dev/null; do
	kill -0 $serwer
	sleep 0.2
done
http_proxy=http://127.0.0.1:$port "$@"
