#!/bin/sh
# Starts a program as the Windows installer and shell did:
#   ./start.sh setup [ARGS]    the setup program (for example: ./start.sh setup clear registry)
#   ./start.sh history FILE    the history program for FILE, as Explorer runs the "Gds Revisions" verb
#   ./start.sh search FOLDER [PORT] [--gds1]    the desktop search engine's stand-in, indexing FOLDER
root=$(cd "$(dirname "$0")" && pwd)
dir="$root/bin/Gds File Revision History/"
[ -f "${dir}GDSFileRevisionHistory.exe" ] || dotnet build "$root" >&2 || exit 1
# The machine hives (HKEY_LOCAL_MACHINE, HKEY_CLASSES_ROOT), seeded once with the file types in stubs/registry
export MONO_REGISTRY_PATH="$root/bin/registry" MONO_IOMAP=all
# Settings.. starts the setup program through a path with a backslash, which Mono takes for a name in the
# folder above the install folder: MONO_PATH lets it find its libraries there too.
export MONO_PATH="$dir"
[ -d "$MONO_REGISTRY_PATH" ] || cp -r "$root/stubs/registry" "$MONO_REGISTRY_PATH"
key="$MONO_REGISTRY_PATH/LocalMachine/software/gdsfilerevisionhistory"
mkdir -p "$key"
[ -f "$key/values.xml" ] || printf '<values>\n</values>\n' > "$key/values.xml"
grep -q 'name="ApplicationDir"' "$key/values.xml" ||
	sed -i "s|</values>|<value name=\"ApplicationDir\" type=\"string\">$dir</value>\n</values>|" "$key/values.xml"
program=$1
[ $# -gt 0 ] && shift
case "$program" in
	setup) exec mono "${dir}GDSFileRevisionHistorySetup.exe" "$@" ;;
	history) exec mono "${dir}GDSFileRevisionHistory.exe" "$@" ;;
	search) exec mono "$root/bin/DesktopSearch/DesktopSearch.exe" "$@" ;;
	*) sed -n '2,5s/^# \{0,1\}//p' "$0" >&2; exit 2 ;;
esac
