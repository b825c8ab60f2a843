#!/usr/bin/env bash
# Lance une commande avec le stand-in des services distants : le construit, le démarre sur un port libre de 127.0.0.1,
# y pointe les variables du complément (et SERVICES_DONNEES, son dossier de données), lance la commande, puis l'arrête.
# Usage : bash stubs/Services/services.sh COMMANDE [ARGUMENTS...]   (rend le code de sortie de la commande)
set -euo pipefail
ici="$(cd "$(dirname "$0")" && pwd)"

sortie="$(dotnet build "$ici/ServicesStub.csproj" -c Release -nologo -v quiet --disable-build-servers)" || { echo "$sortie" >&2; exit 1; }

travail="$(mktemp -d)"
export SERVICES_DONNEES="$travail/donnees"
dotnet "$ici/bin/Release/net10.0/ServicesStub.dll" 0 "$SERVICES_DONNEES" > "$travail/services.txt" &
services=$!
trap 'kill "$services" 2>/dev/null; wait "$services" 2>/dev/null; rm -rf "$travail"' EXIT
for _ in $(seq 100); do grep -q 'écoute sur' "$travail/services.txt" && break; sleep 0.1; done
adresse="$(grep -o 'http://127\.0\.0\.1:[0-9]*' "$travail/services.txt")" || { echo "Le stand-in des services n'a pas démarré." >&2; exit 1; }
export STORAGE_EMULATOR_HOST="${adresse#http://}" ZALTENO_API_URL="$adresse/extraction" \
       MISTRAL_API_URL="$adresse/v1/ocr" MISTRAL_API_KEY="cle-de-test" \
       APPLICATIONINSIGHTS_CONNECTION_STRING="InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=$adresse/"

set +e
"$@"
