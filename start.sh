#!/usr/bin/env bash
# Starts one of the built programs, or any other command, with what it needs from stubs/:
#   ./start.sh Meldevio.exe --helper DIR      ./start.sh Setup.exe [--install-desktop]
set -e
here=$(cd "$(dirname "$0")" && pwd)
# Mono finds the Windows API stand-in out/user32.dll through LD_LIBRARY_PATH, and out/kernel32.dll
# preloaded (Mono's own config sends kernel32.dll to its internal symbols), backslash paths through
# MONO_IOMAP, and the explorer.exe stand-in on PATH.
export MONO_IOMAP=all LD_LIBRARY_PATH="$here/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$here/stubs/bin:$PATH"
export LD_PRELOAD="$here/out/kernel32.dll${LD_PRELOAD:+:$LD_PRELOAD}"
# The per-user runtimes where ResponseLinks.NodePath and HelperController.PowerShellPath look.
runtime="$HOME/.cache/codex-runtimes/codex-primary-runtime/dependencies"
mkdir -p "$runtime/node/bin" "$runtime/native/powershell"
ln -sf "$(command -v node)" "$runtime/node/bin/node.exe"
ln -sf "$here/tools/pwsh/pwsh" "$runtime/native/powershell/pwsh.exe"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  # A lock left by a server that has gone is stale: Xvfb replaces it.
  kill -0 "$(cat /tmp/.X99-lock 2>/dev/null)" 2>/dev/null || { Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 & sleep 2; }
fi
case "${1:-}" in *.exe) exec mono "$here/out/$1" "${@:2}" ;; esac
exec "$@"
