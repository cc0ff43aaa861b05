#!/usr/bin/env bash
# The lab: network namespaces that stand in for a Windows host with two card terminals plugged in
# over USB. ${LAB}-svc holds the service side (adapters ncm1, ncm2), ${LAB}-kt1 and ${LAB}-kt2 one
# card terminal stand-in (stubs/CardTerminal) each, joined by veth pairs in 169.254.1.0/24 and
# 169.254.2.0/24. Nothing is made in the root namespace. Needs root and iproute2.
#
#   stubs/lab.sh up | down | stop N | start N | exec CMD...
# USBPROXY_LAB names the lab (default usbproxy); its files live in /tmp/${LAB}.
set -euo pipefail

LAB=${USBPROXY_LAB:-usbproxy}
REPO=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
DIR=/tmp/${LAB}
SVC=${LAB}-svc
CT_DIR=$REPO/stubs/CardTerminal
CT_DLL=$CT_DIR/bin/Debug/net10.0/CardTerminal.dll
DATA_MOUNT=/usr/share/BRIRENEX.UsbProxy

# Terminal N: namespace, name, MAC, address.
kt_ns() { echo "${LAB}-kt$1"; }
kt_name() { echo "ST-1506-LAB$1"; }
kt_mac() { printf '02:00:00:00:00:%02x' "$1"; }
kt_ip() { echo "169.254.$1.2"; }

check_n() {
    [[ ${1:-} == 1 || ${1:-} == 2 ]] || { echo "terminal must be 1 or 2" >&2; exit 2; }
}

listening() {
    local out
    out=$(ss -N "$(kt_ns "$1")" -Hlntu 2>/dev/null) || return 1
    grep -q 'udp.*:4742 ' <<<"$out" && grep -q 'tcp.*:4742 ' <<<"$out" && grep -q 'tcp.*:80 ' <<<"$out"
}

running() {
    local pidfile=$DIR/kt$1.pid
    [[ -f $pidfile ]] && kill -0 "$(cat "$pidfile")" 2>/dev/null
}

start_kt() {
    local n=$1 i
    running "$n" && return 0
    rm -f "$DIR/kt$n.pid"
    # Own session and no inherited pipes, so callers that read our output are not held open. The
    # pid stays the same through both execs.
    setsid -f sh -c 'echo $$ >"$0"; exec "$@"' "$DIR/kt$n.pid" \
        ip netns exec "$(kt_ns "$n")" dotnet "$CT_DLL" --name "$(kt_name "$n")" --mac "$(kt_mac "$n")" \
        --ip "$(kt_ip "$n")" </dev/null >"$DIR/kt$n.log" 2>&1
    for i in $(seq 300); do
        listening "$n" && return 0
        [[ -s $DIR/kt$n.pid ]] && ! running "$n" && break
        sleep 0.1
    done
    echo "card terminal $n did not start, see $DIR/kt$n.log" >&2
    exit 1
}

stop_kt() {
    local n=$1 pid i
    running "$n" || { rm -f "$DIR/kt$n.pid"; return 0; }
    pid=$(cat "$DIR/kt$n.pid")
    kill "$pid"
    for i in $(seq 100); do
        kill -0 "$pid" 2>/dev/null || break
        sleep 0.1
    done
    kill -9 "$pid" 2>/dev/null || true
    rm -f "$DIR/kt$n.pid"
}

cmd_up() {
    local n ns
    [[ -f $CT_DLL ]] || dotnet build "$CT_DIR" -nologo -v q >/dev/null
    mkdir -p "$DIR/data" "$DIR/services"
    ip netns add "$SVC"
    ip -n "$SVC" link set lo up
    for n in 1 2; do
        ns=$(kt_ns "$n")
        ip netns add "$ns"
        ip -n "$ns" link set lo up
        ip -n "$SVC" link add "ncm$n" type veth peer name eth0 netns "$ns"
        ip -n "$SVC" addr add "169.254.$n.1/24" brd + dev "ncm$n"
        ip -n "$ns" addr add "$(kt_ip "$n")/24" brd + dev eth0
        ip -n "$SVC" link set "ncm$n" up
        ip -n "$ns" link set eth0 up
    done
    for n in 1 2; do
        start_kt "$n"
    done
}

cmd_down() {
    local n ns pids i
    for n in 1 2; do
        stop_kt "$n" 2>/dev/null || true
    done
    for ns in "$SVC" "$(kt_ns 1)" "$(kt_ns 2)"; do
        [[ -e /run/netns/$ns ]] || continue
        pids=$(ip netns pids "$ns")
        if [[ -n $pids ]]; then
            kill $pids 2>/dev/null || true
            for i in $(seq 50); do
                [[ -z $(ip netns pids "$ns") ]] && break
                sleep 0.1
            done
            pids=$(ip netns pids "$ns")
            [[ -z $pids ]] || kill -9 $pids 2>/dev/null || true
        fi
        ip netns del "$ns"
    done
    rm -rf "$DIR"
}

cmd_exec() {
    [[ $# -gt 0 ]] || { echo "exec needs a command" >&2; exit 2; }
    export PATH="$REPO/stubs:$PATH" WINDOWSHOST_STATE=$DIR/services
    # ip netns exec gives the command its own mount namespace, so the bind stays inside it.
    exec ip netns exec "$SVC" sh -c 'mkdir -p "$1" && mount --bind "$2" "$1" && cd "$3" && shift 3 && exec "$@"' \
        sh "$DATA_MOUNT" "$DIR/data" "$PWD" "$@"
}

case ${1:-} in
    up) cmd_up ;;
    down) cmd_down ;;
    stop) check_n "${2:-}"; stop_kt "$2" ;;
    start) check_n "${2:-}"; start_kt "$2" ;;
    exec) shift; cmd_exec "$@" ;;
    *) echo "usage: $0 up | down | stop N | start N | exec CMD..." >&2; exit 2 ;;
esac
