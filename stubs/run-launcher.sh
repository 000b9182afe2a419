#!/usr/bin/env bash
# The start command here, on a machine without Windows or the update server:
#   stubs/run-launcher.sh                  publishes the launcher into .run/downloads as a user downloads
#                                          it, makes a game build (.run/build) with the stand-in game, a
#                                          data file and a newer launcher, publishes it to .run/server,
#                                          serves that on 127.0.0.1, and starts the downloaded launcher
#   stubs/run-launcher.sh publish VERSION  publishes .run/build again, as VERSION, to the running server
#   stubs/run-launcher.sh run PROGRAM ...  runs PROGRAM with this run's settings (the installed
#                                          launcher, or the UninstallString of uninstall-entry.json)
#   stubs/run-launcher.sh stop             ends the server and the X server that the run started
# Each program gets OBROVEL_MANIFEST_URL (the served manifest.json), OBROVEL_SANDBOX (.run/sandbox,
# the stand-in for the user's folders and the registry) and PATH with stubs/ first (cmd.exe,
# xdg-open). Without a DISPLAY, an Xvfb started here stays up, so that a launcher that hands over to
# another one keeps its screen.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${OBROVEL_RUN:-$root/.run}

stop() {
    for pid in "$run/server.pid" "$run/xvfb.pid"; do
        [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
    done
    rm -f "$run/server.pid" "$run/xvfb.pid"
}

publish() {
    dotnet run --project "$root/examples/PublishBuild" -- "$run/build" "$run/server" "$1"
}

run_program() {
    # shellcheck source=/dev/null
    . "$run/env.sh"
    "$@"
}

case "${1:-}" in
    publish) publish "$2"; exit ;;
    run) shift; run_program "$@"; exit ;;
    stop) stop; exit ;;
    "") ;;
    *) echo "usage: $0 [publish VERSION | run PROGRAM [ARGS…] | stop]" >&2; exit 2 ;;
esac

[ -d "$run" ] && stop
rm -rf "$run"
mkdir -p "$run/build" "$run/server" "$run/sandbox"

# The launcher as a user downloads it (Debug, so the settings above apply), and a newer one for the build.
dotnet publish "$root/ObroVel.Launcher" -c Debug --ucr -o "$run/downloads"
dotnet publish "$root/ObroVel.Launcher" -c Debug --ucr -p:Version=1.0.1 -o "$run/next"
cp "$run/next/ObroVelLauncher" "$run/build/ObroVelLauncher.exe"
cc -O2 -o "$run/build/ObroVel.exe" "$root/stubs/game.c"
head -c $((9 * 1024 * 1024)) /dev/urandom > "$run/build/data.pck"
publish 0.4.15

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
setsid python3 -m http.server "$port" --bind 127.0.0.1 --directory "$run/server" > "$run/server.log" 2>&1 &
echo $! > "$run/server.pid"

display=${DISPLAY:-}
if [ -z "$display" ]; then
    setsid Xvfb -displayfd 3 -screen 0 1280x800x24 3> "$run/display" > "$run/xvfb.log" 2>&1 &
    echo $! > "$run/xvfb.pid"
    for _ in $(seq 50); do [ -s "$run/display" ] && break; sleep 0.1; done
    display=:$(cat "$run/display")
fi

cat > "$run/env.sh" <<EOF
export OBROVEL_MANIFEST_URL=http://127.0.0.1:$port/manifest.json
export OBROVEL_SANDBOX=$run/sandbox
export PATH=$root/stubs:\$PATH
export DISPLAY=$display
export GSETTINGS_BACKEND=memory
EOF
echo "serving $run/server at http://127.0.0.1:$port/ on display $display"
run_program "$run/downloads/ObroVelLauncher"
