#!/usr/bin/env bash
# Starts and stops the hosts the client needs on this machine:
#   - Azurite (the real Azure Storage emulator, blob/queue/table on 127.0.0.1), installed from package.json here;
#   - HostStub, the stand-in for the CircleSupport web service and for Azure Service Bus (see HostStub/Program.cs).
# Usage: hosts.sh start <datadir>    install if needed, start both, wait until they answer, write their pids to <datadir>
#        hosts.sh stop <datadir>     stop both by the pids written at start
# Ports (override through the environment): HOSTS_BLOB_PORT 10100, HOSTS_QUEUE_PORT 10101, HOSTS_TABLE_PORT 10102,
# HOSTS_STUB_PORT 10180.
set -euo pipefail

STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
CMD="${1:-}"
DATA="${2:-}"
if [[ -z "$CMD" || -z "$DATA" ]]; then
    echo "usage: $0 start|stop <datadir>" >&2
    exit 2
fi
mkdir -p "$DATA"
DATA="$(cd "$DATA" && pwd)"

BLOB_PORT="${HOSTS_BLOB_PORT:-10100}"
QUEUE_PORT="${HOSTS_QUEUE_PORT:-10101}"
TABLE_PORT="${HOSTS_TABLE_PORT:-10102}"
STUB_PORT="${HOSTS_STUB_PORT:-10180}"
ARTIFACTS="$STUBS/HostStub/bin/artifacts"
# the storage emulator's published development account (not a secret)
ACCOUNT=devstoreaccount1
ACCOUNT_KEY="Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw=="

answers() { # url -> true once anything answers over HTTP
    [[ "$(curl -s -o /dev/null -m 2 -w '%{http_code}' "$1" || true)" != "000" ]]
}

stop_pid() { # pidfile
    local f="$1" pid
    [[ -f "$f" ]] || return 0
    pid="$(cat "$f")"
    if kill -0 "$pid" 2>/dev/null; then
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
        kill -0 "$pid" 2>/dev/null && kill -9 "$pid" 2>/dev/null || true
    fi
    rm -f "$f"
}

case "$CMD" in
start)
    for p in "$BLOB_PORT" "$QUEUE_PORT" "$TABLE_PORT" "$STUB_PORT"; do
        if answers "http://127.0.0.1:$p/"; then
            echo "port $p is already in use; stop what runs there or choose other HOSTS_*_PORT values" >&2
            exit 1
        fi
    done

    if [[ ! -d "$STUBS/node_modules/azurite" ]]; then
        (cd "$STUBS" && npm ci --no-audit --no-fund --loglevel=error)
    fi
    # no build servers left behind
    dotnet build "$STUBS/HostStub/HostStub.csproj" -c Release --artifacts-path "$ARTIFACTS" -nologo -v q \
        -nodeReuse:false -p:UseSharedCompilation=false -p:UseRazorBuildServer=false >"$DATA/hoststub-build.log" 2>&1 \
        || { echo "HostStub build failed, see $DATA/hoststub-build.log" >&2; exit 1; }

    mkdir -p "$DATA/azurite" "$DATA/hoststub"
    setsid sh -c 'echo $$ > "$0"; exec "$@"' "$DATA/azurite.pid" \
        node "$STUBS/node_modules/azurite/dist/src/azurite.js" \
        --blobHost 127.0.0.1 --blobPort "$BLOB_PORT" --queueHost 127.0.0.1 --queuePort "$QUEUE_PORT" \
        --tableHost 127.0.0.1 --tablePort "$TABLE_PORT" --location "$DATA/azurite" --silent --disableTelemetry \
        >"$DATA/azurite.log" 2>&1 </dev/null &

    HOSTSTUB_DataDir="$DATA/hoststub" \
    HOSTSTUB_StorageConnectionString="DefaultEndpointsProtocol=http;AccountName=$ACCOUNT;AccountKey=$ACCOUNT_KEY;BlobEndpoint=http://127.0.0.1:$BLOB_PORT/$ACCOUNT;QueueEndpoint=http://127.0.0.1:$QUEUE_PORT/$ACCOUNT;TableEndpoint=http://127.0.0.1:$TABLE_PORT/$ACCOUNT;" \
    setsid sh -c 'echo $$ > "$0"; exec "$@"' "$DATA/hoststub.pid" \
        dotnet "$ARTIFACTS/bin/HostStub/release/HostStub.dll" --urls "http://localhost:$STUB_PORT" \
        >"$DATA/hoststub.log" 2>&1 </dev/null &

    ok=""
    for _ in $(seq 1 150); do
        if answers "http://127.0.0.1:$BLOB_PORT/" && answers "http://127.0.0.1:$TABLE_PORT/" && answers "http://localhost:$STUB_PORT/"; then
            ok=1; break
        fi
        sleep 0.2
    done
    if [[ -z "$ok" ]]; then
        echo "the hosts did not come up; see $DATA/azurite.log and $DATA/hoststub.log" >&2
        stop_pid "$DATA/hoststub.pid"; stop_pid "$DATA/azurite.pid"
        exit 1
    fi
    echo "Azurite: blob 127.0.0.1:$BLOB_PORT queue 127.0.0.1:$QUEUE_PORT table 127.0.0.1:$TABLE_PORT (pid $(cat "$DATA/azurite.pid"))"
    echo "HostStub: http://localhost:$STUB_PORT (pid $(cat "$DATA/hoststub.pid")), state in $DATA/hoststub"
    echo "Client settings:"
    echo "CloudWebsiteHost_v3=localhost:$STUB_PORT"
    echo "CloudServiceBus_v3=sb://localhost:$STUB_PORT"
    ;;
stop)
    stop_pid "$DATA/hoststub.pid"
    stop_pid "$DATA/azurite.pid"
    echo "hosts stopped"
    ;;
*)
    echo "usage: $0 start|stop <datadir>" >&2
    exit 2
    ;;
esac
