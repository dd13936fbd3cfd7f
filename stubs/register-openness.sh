#!/usr/bin/env bash
# Stand-in for the TIA Openness setup: registers the built Siemens.Engineering stand-in as TIA Openness
# of a version (default 16.0) in Mono's registry, under $MONO_REGISTRY_PATH, else Mono's own folder.
# Usage: bash stubs/register-openness.sh [version]
set -euo pipefail
version=${1:-16.0}
assembly=$(cd "$(dirname "$0")/.." && pwd)/src/TIAOpennessExport/bin/Debug/net48/Siemens.Engineering.dll
key=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/siemens/automation/openness/$version/publicapi/$version.0.0
mkdir -p "$key"
cat > "$key/values.xml" <<EOT
<values>
<value name="Siemens.Engineering" type="string">$assembly</value>
</values>
EOT
