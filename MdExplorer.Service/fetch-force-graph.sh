#!/usr/bin/env bash
# Brings force-graph, the canvas graph drawing of the code graph page (api/codegraph/view), from the npm registry:
# its dist/force-graph.min.js into wwwroot/javascripts/lib/ (git-ignored), which the service serves. Needs npm.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
version=1.52.1
out="$here/wwwroot/javascripts/lib"
if head -c 100 "$out/force-graph.min.js" 2>/dev/null | grep -q "Version $version "; then echo "force-graph: $version is in $out"; exit 0; fi
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
mkdir -p "$out"
(cd "$work" && npm pack --silent "force-graph@$version" > /dev/null && tar xzf "force-graph-$version.tgz")
cp "$work/package/dist/force-graph.min.js" "$out/"
echo "force-graph: $version in $out"
