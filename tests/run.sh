#!/usr/bin/env bash
# Builds the uninstaller, then runs each job through the built exe under Mono, on throwaway
# trees that the Windows folder variables point into. Needs mono and pwsh (see README).
cd "$(dirname "$0")/.." || exit 1
build=$(dotnet build -c Release src/windows-uninstaller-gui 2>&1) || { echo "$build"; echo "0 passed, 1 failed"; exit 1; }
EXE="$PWD/src/windows-uninstaller-gui/bin/Release/net48/JalsaTia Uninstaller.exe"
export PATH="$PWD/stubs:$HOME/.dotnet/tools:$PATH"
T=$(mktemp -d)
trap 'chattr -R -i "$T" 2>/dev/null; rm -rf "$T"' EXIT
pass=0 fail=0

# A fresh tree: JalsaTia (CORE) and Rennono Accelerator (CORE) installed, an old copy of
# JalsaTia (CORE) on D, and the synced documents in the user's folder.
tree() {
  W=$T/w; D=$W/D/old/JalsaTia\ Drive; DOCS=$W/home/JalsaTia\ Drive
  rm -rf "$W"
  export LOCALAPPDATA=$W/Local APPDATA=$W/Roaming ProgramData=$W/ProgramData ProgramFiles=$W/PF USERPROFILE=$W/home PUBLIC=$W/Public
  PROG=$LOCALAPPDATA/Programs/JalsaTia\ Drive DB=$LOCALAPPDATA/Rennono/JalsaTia\ Drive SIGN=$APPDATA/Rennono/JalsaTia\ Drive
  ACC=$ProgramFiles/Rennono/Rennono\ Accelerator ACCSIGN=$APPDATA/Rennono/Rennono\ Accelerator
  mkdir -p "$PROG" "$DB" "$SIGN" "$ProgramData/JalsaTia" "$DOCS" "$ACC" "$ACCSIGN" "$D"
  touch "$PROG/JalsaTia Drive.exe" "$D/JalsaTia Drive.exe" "$DOCS/.jalsatia" "$ACC/Rennono Accelerator.exe"
}
# run INPUT ARGS...: the exe's output in $out, its exit code in $rc
run() { local in=$1; shift; out=$(printf "$in" | mono "$EXE" "$@" 2>&1); rc=$?; }
has() { grep -qF -- "$1" <<<"$out"; }
there() { for p; do [ -e "$p" ] || return 1; done; }
gone() { for p; do [ ! -e "$p" ] || return 1; done; }
check() {
  if eval "$2"; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1"; sed 's/^/    /' <<<"$out"; fi
}

# Front end
run '' '/?'
check "/? prints the usage" '[ $rc = 0 ] && has "-Product Drive,Accelerator" && ! has "Choose 1, 2 or Q"'
tree; run 'x\nq\n'
check "a bad key asks again, Q quits" '[ $rc = 0 ] && [ $(grep -o "Choose 1, 2 or Q" <<<"$out" | wc -l) = 2 ] && ! has "Looking for"'
out=$(PATH=/usr/bin:/bin mono "$EXE" -WhatIf </dev/null 2>&1); rc=$?
check "no PowerShell: could not start" '[ $rc = 2 ] && has "Could not start the uninstaller"'

# Preview, and what the search finds again is listed once
tree; run '' -WhatIf -SearchPath "$W"
check "preview lists and changes nothing" '[ $rc = 0 ] && has "copy of JalsaTia (CORE): $D" && has "synced documents (kept, never deleted): $DOCS" &&
  has "saved sign-ins: $SIGN" && ! has "Accelerator" && [ $(grep -c "Programs/JalsaTia Drive$" <<<"$out") = 1 ] && there "$PROG" "$D" "$SIGN"'

# Removal
tree; run '' -Yes -SearchPath "$W/D"
check "-Yes removes all but the documents" '[ $rc = 0 ] && gone "$PROG" "$D" "$DB" "$SIGN" "$ProgramData/JalsaTia" && there "$DOCS" "$ACC"'
tree; run '' -Yes -NoSearch -KeepSessions
check "-KeepSessions keeps the sign-ins" '[ $rc = 0 ] && gone "$PROG" && there "$SIGN" "$D"'
tree; run '' -Yes -NoSearch -Product Accelerator
check "-Product Accelerator touches only it" '[ $rc = 0 ] && gone "$ACC" "$ACCSIGN" && there "$PROG" "$SIGN" "$ProgramData/JalsaTia"'
tree; run '' -Yes -NoSearch -Product Drive,Accelerator
check "-Product Drive,Accelerator" '[ $rc = 0 ] && gone "$ACC" "$PROG" "$SIGN" && there "$DOCS"'
tree; run 'deleted\n' -NoSearch
check "any answer but delete cancels" '[ $rc = 0 ] && has "Cancelled - nothing was changed." && there "$PROG" "$SIGN"'
run 'delete\n' -NoSearch
check "typing delete removes" '[ $rc = 0 ] && gone "$PROG" "$SIGN"'
tree; chattr +i "$SIGN"; run '' -Yes -NoSearch; chattr -i "$SIGN"
check "an item that cannot go is FAILED, exit 1" '[ $rc = 1 ] && has "FAILED   JalsaTia (CORE) saved sign-ins: $SIGN" && gone "$PROG"'
tree; mkdir "$DB/mine"; touch "$DB/mine/a.jalsatia"; run '' -Yes -SearchPath "$DB"
check "a folder that holds documents is not removed" '[ $rc = 1 ] && has "FAILED   JalsaTia (CORE) local database: $DB - it holds your documents" && there "$DB/mine/a.jalsatia"'

# What the script reports back to the menu
tree; run '2\nn\nq\n'
check "menu preview" '[ $rc = 0 ] && has "That was a preview - nothing above was changed." && has "repeats the drive search" && there "$PROG"'
tree; run 'y\nq\n' --elevated-child -Yes -SearchPath "$W/D"
check "documents reported and opened" '[ $rc = 0 ] && has "Your documents were left in place, here:" && has "[explorer.exe stand-in] opening $DOCS" && gone "$D"'
rm -rf "$W"; run '' --elevated-child -NoSearch
check "nothing found, no search" '[ $rc = 0 ] && has "Nothing was found (the drive search was skipped with -NoSearch)."'

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
