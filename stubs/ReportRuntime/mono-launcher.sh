#!/bin/sh
# Stand-in for starting a .NET Framework program directly (as Windows does): the server starts
# Configuration/ReportRuntime/<name>.exe, and this script, copied there under that name, runs the real
# program of the same name from Configuration/ReportRuntime/mono/ under mono.
exec mono "$(dirname "$0")/mono/$(basename "$0")" "$@"
