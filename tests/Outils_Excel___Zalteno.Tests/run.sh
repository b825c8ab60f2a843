#!/usr/bin/env bash
# Construit tout, lance les tests du complément sous Mono, dans Xvfb (les fenêtres Windows Forms veulent un écran),
# avec le stand-in des services distants (stubs/Services/services.sh le démarre sur 127.0.0.1 puis l'arrête).
# Les dossiers de l'utilisateur (Shortcuts.json, version.json, journal) et le dossier temporaire sont jetables.
set -euo pipefail
racine="$(cd "$(dirname "$0")/../.." && pwd)"
cd "$racine"

dotnet build Outils_Excel___Zalteno.slnx -c Release -nologo -v quiet

travail="$(mktemp -d)"
trap 'rm -rf "$travail"' EXIT
mkdir -p "$travail/tmp"
export XDG_DATA_HOME="$travail/data" XDG_CONFIG_HOME="$travail/config" TMPDIR="$travail/tmp"

paquets="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')"
runner="$paquets/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
tests="tests/Outils_Excel___Zalteno.Tests/bin/Release/net48/Outils_Excel___Zalteno.Tests.dll"

set +e
bash stubs/Services/services.sh xvfb-run -a mono "$runner" "$tests" -parallel none | tee "$travail/sortie.txt"
code=${PIPESTATUS[0]}
set -e

# Ligne de bilan lisible par la CI : « N passed, N failed, N skipped ».
grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$travail/sortie.txt" | tail -1 |
  awk -F'[:,] *' '{ print $2 - $4 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }'
exit "$code"
