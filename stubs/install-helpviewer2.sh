#!/usr/bin/env bash
# Setup for the stand-in HlpViewer.exe (Help Viewer 2): run as root, it puts the stand-in where the
# program looks for it here, "/Program Files (x86)/Microsoft Help Viewer/v2.1" (read so with MONO_IOMAP=all).
set -euo pipefail
dir="/Program Files (x86)/Microsoft Help Viewer/v2.1"
mkdir -p "$dir"
install -m 755 "$(dirname "$0")/HlpViewer.exe" "$dir/HlpViewer.exe"
