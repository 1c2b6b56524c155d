#!/usr/bin/env bash
# Stand-in for the GitHub release that Engine downloads ffmpeg from, which can't be reached here:
# builds stubs/ffmpeg.cs into a stand-in ffmpeg.exe, packs it in a .zip laid out like the release
# archive, serves that on 127.0.0.1 and runs the given command with PAUSETRIMMER_TOOL_URL pointing
# at it. Usage: bash stubs/tool-server.sh COMMAND [ARGUMENTS...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
folder=$(mktemp -d)
port=${PAUSETRIMMER_TOOL_PORT:-8765}
mkdir -p "$folder/ffmpeg-win64-gpl/bin"
mcs -nologo -out:"$folder/ffmpeg-win64-gpl/bin/ffmpeg.exe" "$here/ffmpeg.cs"
(cd "$folder" && python3 -m zipfile -c ffmpeg-win64-gpl.zip ffmpeg-win64-gpl/)
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$folder" >/dev/null 2>&1 &
server=$!
trap 'kill $server; rm -rf "$folder"' EXIT
# Waits until the server answers, so the command's first download finds it.
for attempt in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
PAUSETRIMMER_TOOL_URL="http://127.0.0.1:$port/ffmpeg-win64-gpl.zip" "$@"
