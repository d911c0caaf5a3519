#!/usr/bin/env bash
# Stand-in for Help Viewer 1.0's install, a host program these machines lack: it writes only what that
# install leaves behind for this program, its ms-xhelp handler, into Mono's registry at $MONO_REGISTRY_PATH.
# Usage: bash stubs/install-helpviewer1.sh [DDE-APPLICATION]   (the ddeexec application, default HelpLibAgent)
set -euo pipefail
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/ClassesRoot/ms-xhelp/shell/open"
mkdir -p "$key/command" "$key/ddeexec/application"
value() { printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' "$1"; }
value '&quot;C:\Program Files\Microsoft Help Viewer\v1.0\HelpLibAgent.exe&quot; &quot;%1&quot;' > "$key/command/values.xml"
value "${1:-HelpLibAgent}" > "$key/ddeexec/application/values.xml"
