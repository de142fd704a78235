#!/usr/bin/env bash
# Starts the launcher here, with everything it talks to stood in for: builds it; makes Photino's
# native library load where this system is older than the one it was built for (photino/); makes
# a test root (run/root, unless SELLANIX_TEST_ROOT is set) with the stand-in tool set, the stand-in
# randomizer and a Steam folder in place and a stand-in game package in it; starts the stand-in
# servers on 127.0.0.1; starts Xvfb when there is no display; runs the launcher with the arguments
# given; and stops what it started when the window closes.
#
#     stubs/start.sh [launcher arguments]
#
# SELLANIX_TEST_INTAKE=<path> takes that game at once, as if it were dropped on the window
# (the stand-in package is at $SELLANIX_TEST_ROOT/package/game.nup).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
repo=$(dirname "$here")
run="$repo/run"
mkdir -p "$run"

dotnet build "$repo/SellanixLauncher/SellanixLauncher.csproj" -v q -nologo -o "$run/app" >"$run/build.log" 2>&1 \
    || { cat "$run/build.log"; exit 1; }

# Photino's library, built for glibc 2.38 and GCC 13, loads on older systems with its two version
# needs made weak and the three symbols it takes from them supplied first.
native="$run/app/runtimes/linux-$(uname -m | sed 's/x86_64/x64/;s/aarch64/arm64/')/native/Photino.Native.so"
if [[ $(ldd "$native" 2>&1) == *"not found"* ]]; then
    python3 "$here/photino/weaken.py" "$native" >/dev/null
    g++ -shared -fPIC -O2 -o "$run/libphotino-shim.so" "$here/photino/shim.cpp"
    export LD_PRELOAD="$run/libphotino-shim.so${LD_PRELOAD:+:$LD_PRELOAD}"
fi

export SELLANIX_TEST_ROOT="${SELLANIX_TEST_ROOT:-$run/root}"
root="$SELLANIX_TEST_ROOT"
home="$root/data/sellanix-online/builder"
mkdir -p "$home/tools" "$home/randomizer/ootrr-0.8.2" "$root/Steam/userdata/12345678/config"
cp -r "$here/tools/." "$home/tools/"
cp "$here/ootrr/ootrr" "$home/randomizer/ootrr-0.8.2/ootrr"
[ -f "$root/package/game.nup" ] || python3 "$here/make_game_package.py" "$root/package" >/dev/null

pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done; }
trap cleanup EXIT INT TERM

serve() {   # role, variable, path added to its address, arguments
    local role=$1 var=$2 tail=$3
    shift 3
    python3 "$here/servers.py" "$role" "$@" >"$run/$role.out" 2>"$run/$role.err" &
    pids+=($!)
    for _ in $(seq 100); do
        grep -q "listening on" "$run/$role.out" 2>/dev/null && break
        sleep 0.1
    done
    export "$var=$(sed -n 's/^listening on //p' "$run/$role.out")$tail"
}
serve release SELLANIX_RELEASE_API /releases.json
serve gamebanana SELLANIX_GAMEBANANA_API ""
serve texpack SELLANIX_TEXPACK_URL ""

if [ -z "${DISPLAY:-}" ] && [ -z "${WAYLAND_DISPLAY:-}" ]; then
    n=97
    while [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
    Xvfb ":$n" -screen 0 1440x900x24 -nolisten tcp >"$run/xvfb.log" 2>&1 &
    pids+=($!)
    export DISPLAY=":$n"
    for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
fi

echo "test root $root; release list $SELLANIX_RELEASE_API; launcher log $root/launcher/launcher.log"
set +e
"$run/app/SellanixSetup" "$@"
code=$?
exit $code
