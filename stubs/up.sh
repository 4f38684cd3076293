# Brings up the stand-ins for the README's start commands; run it with "source stubs/up.sh".
# Builds the AttachConsole preload and the game stand-in into stubs/bin, publishes sample game
# release 1.0.0 (channel dev) and launcher release 0.2.4 (channel beta, made from the built
# launcher) under /tmp/anwesend-updates, starts the update server on 127.0.0.1:8765 in the
# background and exports the launcher's three settings.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
root=/tmp/anwesend-updates
mkdir -p "$stubs/bin" && rm -rf "$root" && mkdir -p "$root"
gcc -shared -fPIC -o "$stubs/bin/libattachconsole.so" "$stubs/attachconsole.c"
mcs -nologo -out:"$stubs/bin/ANWESEND_UE.exe" "$stubs/Game.cs"
export ANWESEND_BASE_URL=http://127.0.0.1:8765
python3 "$stubs/updates.py" sample 1 "$root/release-1" "$stubs/bin/ANWESEND_UE.exe"
python3 "$stubs/updates.py" game "$root" "$ANWESEND_BASE_URL" dev 1.0.0 "$root/release-1" 127.0.0.1:7777
python3 "$stubs/updates.py" launcher "$root" "$ANWESEND_BASE_URL" beta 0.2.4 "$stubs/../src/bin/Release/net48/AnwesendLauncher.exe"
for v in $(python3 "$stubs/updates.py" keys); do export "$v"; done
pkill -f "updates.py serve $root" 2>/dev/null
nohup python3 "$stubs/updates.py" serve "$root" 8765 >/dev/null 2>&1 &
sleep 1
echo "Update-Server laeuft auf $ANWESEND_BASE_URL"
