#!/usr/bin/env bash
# Builds ToolkitModule into example/bin and serves example/ at http://127.0.0.1:8080/:
# nginx in front, fastcgi-mono-server4 behind it on 127.0.0.1:9000. Ctrl-C stops both.
cd "$(dirname "$0")" && dotnet build ../src || exit 1
fastcgi-mono-server4 /applications=/:. /socket=tcp:127.0.0.1:9000 &
trap "kill $!" EXIT
nginx -p "$PWD" -c nginx.conf
