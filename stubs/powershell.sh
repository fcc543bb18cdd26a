#!/bin/sh
# Stand-in for Windows PowerShell (System32/WindowsPowerShell/v1.0/powershell.exe), which these
# machines lack; the build places it there under bin/. It reports on stderr the script it was asked
# to run and runs nothing: stdout may be the native-messaging host's channel.
while [ $# -gt 0 ]; do
  [ "$1" = -File ] && echo "powershell -File $2" >&2
  shift
done
