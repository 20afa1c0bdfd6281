#!/usr/bin/env bash
# Starts the stand-ins in the background (each only when its port is not already answering); their
# logs go to /tmp/lannedor-stubs/<network namespace or main>. Run stubs/setup.sh once before.
set -u
here=$(cd "$(dirname "$0")" && pwd)
logs=/tmp/lannedor-stubs/$(ip netns identify $$ 2>/dev/null | grep . || echo main); mkdir -p $logs
export JOBS_DIR=$logs/jobs
up() { (exec 3<>/dev/tcp/$1/$2) 2>/dev/null; }
wait_up() { for i in $(seq 1 50); do up $1 $2 && return 0; sleep 0.2; done; echo "stand-in on $1:$2 did not start" >&2; return 1; }
if [ -f $here/center/center.py ] && ! up 127.0.0.1 5443; then
    nohup python3 $here/center/center.py > $logs/center.log 2>&1 &
    wait_up 127.0.0.1 5443
fi
if [ -f $here/printer/printer.py ] && ! up 127.0.0.2 9100; then
    nohup python3 $here/printer/printer.py > $logs/printer.log 2>&1 &
    wait_up 127.0.0.2 9100
fi
# A namespace with only loopback gets a LAN address on a veth pair, so the program finds this PC's
# address (Receiver.LocalIps skips loopback), e.g. for the Canon address-book entry.
if ! ip -4 -o addr show scope global 2>/dev/null | grep -q .; then
    ip link add lannedor0 type veth peer name lannedor1 && ip addr add 10.77.0.10/24 dev lannedor0 \
        && ip link set lannedor1 up && ip link set lannedor0 up
fi
exit 0
