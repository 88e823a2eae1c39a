#!/bin/sh
# Stand-in for Archer.exe, the WiFi software download tool that start_app starts on the station.
# Started in its own folder as: Archer.sh -u 00000001 -i "LOGFILE" -t -l lb68.lnf
# Reads the devices from devices.txt beside it, one a line: <serial> <result>, and appends to
# LOGFILE one JSON object a line: a start line for each device, rounds of progress for the
# devices in turn, then an end line for each. A device whose result is neither pass nor fail
# fails to connect: its start line carries that word as state and log, and nothing follows.

log=""
while [ $# -gt 0 ]; do
    if [ "$1" = "-i" ] && [ $# -gt 1 ]; then
        log=$2
        shift
    fi
    shift
done
if [ -z "$log" ]; then
    echo "Archer.sh: no -i LOGFILE" >&2
    exit 1
fi

devices=$(dirname "$0")/devices.txt
downloads=""

emit() {
    echo "$1" >> "$log"
    sleep 0.2
}

# the wrapper starts watching the log after it starts the tool
sleep 1

while read -r sn result; do
    [ -n "$sn" ] || continue
    case $result in
        pass|fail)
            emit "{\"type\":\"start\",\"cmsg\":{\"dsn\":\"$sn\",\"state\":\"init\"}}"
            downloads="$downloads $sn:$result" ;;
        *)
            emit "{\"type\":\"start\",\"cmsg\":{\"dsn\":\"$sn\",\"state\":\"$result\",\"log\":\"$result\"}}" ;;
    esac
done < "$devices"

for progress in 30 60 100; do
    for device in $downloads; do
        emit "{\"type\":\"state\",\"cmsg\":{\"dsn\":\"${device%:*}\",\"progress\":\"$progress%\"}}"
    done
done

for device in $downloads; do
    emit "{\"type\":\"end\",\"cmsg\":{\"dsn\":\"${device%:*}\",\"result\":\"${device#*:}\"}}"
done
