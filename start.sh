#!/usr/bin/env bash
# ./start.sh [--cli <out> <command> [args]]: builds TelsaNix if needed, prepares the stand-in Windows host
# (machine root $TELSANIX_HOST, default ~/.telsanix-host) and runs the program under Mono.
# test.sh sources this file for setup().
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export PATH="$PATH:$HOME/.dotnet/tools"

# Installs what a fresh machine lacks: Mono with Windows Forms, Xvfb, a C compiler, PowerShell 7.6.10.
setup() {
  local need=()
  command -v mono >/dev/null && [ -e /usr/lib/mono/4.5/System.Windows.Forms.dll ] || need+=(mono-devel libmono-system-windows-forms4.0-cil)
  [ -e /usr/lib/mono/4.5/System.ServiceProcess.dll ] || need+=(libmono-system-serviceprocess4.0-cil)
  command -v xvfb-run >/dev/null || need+=(xvfb)
  command -v xauth >/dev/null || need+=(xauth)
  command -v cc >/dev/null || need+=(gcc)
  command -v python3 >/dev/null || need+=(python3)
  if [ ${#need[@]} -gt 0 ]; then
    echo "installing ${need[*]}" >&2
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null || return 1
  fi
  command -v pwsh >/dev/null || dotnet tool install -g PowerShell --version 7.6.10 >/dev/null || return 1
}

# Lays out the machine root like a Windows system drive and exports its environment. HOME is the user's
# folder too: Mono keeps HKEY_CURRENT_USER under ~/.mono/registry, HKEY_LOCAL_MACHINE in MONO_REGISTRY_PATH.
host() {
  local root="$1" user="${USER:-user}"
  local home="$root/Users/$user"
  mkdir -p "$root/Windows/Temp" "$root/Windows/System32" "$root/ProgramData" "$root/Program Files/PowerShell/7" \
    "$root/Program Files (x86)" "$home/AppData/Local/Temp" "$home/AppData/Roaming" "$home/Desktop" \
    "$root/Users/Public/Desktop" "$root/\$Recycle.Bin" "$root/registry" "$root/state"
  ln -sfn "$(command -v pwsh)" "$root/Program Files/PowerShell/7/pwsh.exe"
  export SystemRoot="$root/Windows" windir="$root/Windows" ProgramData="$root/ProgramData" \
    ProgramFiles="$root/Program Files" LOCALAPPDATA="$home/AppData/Local" APPDATA="$home/AppData/Roaming" \
    USERPROFILE="$home" PUBLIC="$root/Users/Public" TEMP="$home/AppData/Local/Temp" TMP="$home/AppData/Local/Temp" TMPDIR="$home/AppData/Local/Temp" \
    HOME="$home" XDG_DATA_HOME="$home/AppData/Local" MONO_REGISTRY_PATH="$root/registry" MONO_IOMAP=all \
    PATH="$here/stubs/bin:$PATH" PSModulePath="$here/stubs/ps"
  x86="ProgramFiles(x86)=$root/Program Files (x86)"   # not a shell name: passed with env
}

main() {
  setup || exit 1
  local exe="$here/src/bin/Release/net48/TelsaNix.exe"
  if [ ! -f "$exe" ] || [ -n "$(find "$here/src" "$here/stubs/win32" -type f -newer "$exe" -not -path '*/bin/*' -not -path '*/obj/*' | head -1)" ]; then
    local log; log=$(mktemp)
    dotnet build "$here/src" -c Release -nologo > "$log" 2>&1 || { cat "$log" >&2; exit 1; }
    rm -f "$log"
  fi
  host "${TELSANIX_HOST:-$HOME/.telsanix-host}"
  exec env "$x86" mono "$exe" "$@"
}

[ "${BASH_SOURCE[0]}" = "$0" ] && main "$@"
