#!/bin/sh
# Stand-in for videtor's installer: lays out DIR (default app) as an installed app folder with the
# built Launcher.exe, the engine stand-in as server.py, a .venv whose python runs python3, and ffmpeg-bin.txt.
set -e
here=$(dirname "$0")
dir=${1:-app}
mkdir -p "$dir/.venv/Scripts"
cp "$here/../src/installer/bin/Debug/net48/Launcher.exe" "$here/server.py" "$dir/"
printf '#!/bin/sh\nexec python3 "$@"\n' > "$dir/.venv/Scripts/python.exe"
chmod +x "$dir/.venv/Scripts/python.exe"
echo /usr/bin > "$dir/ffmpeg-bin.txt"
