#!/usr/bin/env bash
# Construit tout, démarre le stand-in des services distants (stubs/Services) sur 127.0.0.1, lance les tests du
# complément sous Mono, dans Xvfb (les fenêtres Windows Forms veulent un écran), puis arrête le stand-in.
# Les dossiers de l'utilisateur (Shortcuts.json, version.json, journal) et le dossier temporaire sont jetables.
set -euo pipefail
racine="$(cd "$(dirname "$0")/../.." && pwd)"
cd "$racine"

dotnet build Outils_Excel___Zalteno.slnx -c Release -nologo -v quiet

travail="$(mktemp -d)"
mkdir -p "$travail/tmp"
export XDG_DATA_HOME="$travail/data" XDG_CONFIG_HOME="$travail/config" TMPDIR="$travail/tmp"

# Stand-in des services : port libre, annoncé sur sa première ligne.
export SERVICES_DONNEES="$travail/services"
dotnet stubs/Services/bin/Release/net10.0/ServicesStub.dll 0 "$SERVICES_DONNEES" > "$travail/services.txt" &
services=$!
trap 'kill "$services" 2>/dev/null; wait "$services" 2>/dev/null; rm -rf "$travail"' EXIT
for _ in $(seq 100); do grep -q 'écoute sur' "$travail/services.txt" && break; sleep 0.1; done
adresse="$(grep -o 'http://127\.0\.0\.1:[0-9]*' "$travail/services.txt")" || { echo "Le stand-in des services n'a pas démarré." >&2; exit 1; }
export STORAGE_EMULATOR_HOST="${adresse#http://}" ZALTENO_API_URL="$adresse/extraction" \
       MISTRAL_API_URL="$adresse/v1/ocr" MISTRAL_API_KEY="cle-de-test" \
       APPLICATIONINSIGHTS_CONNECTION_STRING="InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=$adresse/"

paquets="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')"
runner="$paquets/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
tests="tests/Outils_Excel___Zalteno.Tests/bin/Release/net48/Outils_Excel___Zalteno.Tests.dll"

set +e
xvfb-run -a mono "$runner" "$tests" -parallel none | tee "$travail/sortie.txt"
code=${PIPESTATUS[0]}
set -e

# Ligne de bilan lisible par la CI : « N passed, N failed, N skipped ».
grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$travail/sortie.txt" | tail -1 |
  awk -F'[:,] *' '{ print $2 - $4 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }'
exit "$code"
