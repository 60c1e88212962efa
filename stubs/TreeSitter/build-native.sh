#!/usr/bin/env bash
# Builds the native side of the tree-sitter stand-in for this machine's architecture, from the C sources that the
# npm packages carry: the tree-sitter C library (libtree-sitter.so, shipped beside the binding) and the Java,
# Python, JavaScript and TypeScript grammars (libtree-sitter-<id>.so, served as add-ons by stubs/Addons).
# Needs npm and a C compiler (cc, or $CC). Output: stubs/TreeSitter/native/linux-<arch>/ (or the folder given), with
# versions.txt, the package version each was built from.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
case "$(uname -m)" in
  x86_64|amd64) arch=x64 ;;
  aarch64|arm64) arch=arm64 ;;
  *) arch="$(uname -m)" ;;
esac
out="${1:-$here/native/linux-$arch}"
grammars=(java python javascript typescript)
packages=(tree-sitter@0.25.1 tree-sitter-java@0.23.5 tree-sitter-python@0.25.0 tree-sitter-javascript@0.25.0 tree-sitter-typescript@0.23.2)

built() { [ -f "$out/versions.txt" ] && [ -f "$out/libtree-sitter.so" ] || return 1; for g in "${grammars[@]}"; do [ -f "$out/libtree-sitter-$g.so" ] || return 1; done; }
if built; then echo "tree-sitter: $out is built"; exit 0; fi

work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
mkdir -p "$out"
(cd "$work" && npm pack --silent "${packages[@]}" > /dev/null)
: > "$out/versions.txt"
for tgz in "$work"/*.tgz; do
  base="$(basename "$tgz" .tgz)"; name="${base%-*}"
  mkdir -p "$work/$name" && tar xzf "$tgz" -C "$work/$name" --strip-components=1
  echo "${name#tree-sitter-} ${base##*-}" >> "$out/versions.txt"
done

# The library: one translation unit (lib.c includes the others); gnu11 for le16toh and friends.
core="$work/tree-sitter/vendor/tree-sitter/lib"
"${CC:-cc}" -O2 -shared -fPIC -std=gnu11 -I"$core/include" -I"$core/src" "$core/src/lib.c" -o "$out/libtree-sitter.so"

# A grammar: its parser.c and, where it has one, its external scanner.c; it exports tree_sitter_<id>.
grammar() {
  local id="$1" src="$2" files=("$2/parser.c")
  [ -f "$src/scanner.c" ] && files+=("$src/scanner.c")
  "${CC:-cc}" -O2 -shared -fPIC -std=gnu11 -I"$src" "${files[@]}" -o "$out/libtree-sitter-$id.so"
}
grammar java "$work/tree-sitter-java/src"
grammar python "$work/tree-sitter-python/src"
grammar javascript "$work/tree-sitter-javascript/src"
grammar typescript "$work/tree-sitter-typescript/typescript/src"
echo "tree-sitter: built in $out"
