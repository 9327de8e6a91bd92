# Shared setup for quicktest.sh and test.sh (sourced, not run): builds the native stand-ins,
# makes the run's own network (namespace qt-app, whose veth peer in namespace qt-gw is its
# gateway, so NetworkMonitor's pings stay there), starts Xvfb when there is no display, writes
# the run's registry and exports what the stand-ins need. Needs root (ip netns).
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN_DIR=$ROOT/.test-run
APP_DIR=$ROOT/src/EquipmentTest/WinPE/bin/Debug/net48
mkdir -p "$RUN_DIR"

# kernel32 and user32 stand-ins (stubs/winapi), rebuilt when missing or older than their source.
for lib in kernel32 user32; do
    [ "$ROOT/stubs/winapi/lib$lib.so" -nt "$ROOT/stubs/winapi/$lib.c" ] ||
        gcc -shared -fPIC -O2 -o "$ROOT/stubs/winapi/lib$lib.so" "$ROOT/stubs/winapi/$lib.c"
done

# qt-app (eth0 10.231.0.2/24, default route via 10.231.0.1) and its gateway qt-gw (eth0
# 10.231.0.1/24); kept between runs and remade only when incomplete.
if ! ip -n qt-app route show default 2>/dev/null | grep -q 'via 10.231.0.1'; then
    ip netns del qt-app 2>/dev/null || true
    ip netns del qt-gw 2>/dev/null || true
    ip netns add qt-app
    ip netns add qt-gw
    ip link add eth0 netns qt-app type veth peer name eth0 netns qt-gw
    ip -n qt-gw addr add 10.231.0.1/24 dev eth0
    ip -n qt-app addr add 10.231.0.2/24 dev eth0
    for ns in qt-app qt-gw; do
        ip -n $ns link set lo up
        ip -n $ns link set eth0 up
    done
    ip -n qt-app route add default via 10.231.0.1
fi
# Inside qt-app (ip netns exec binds /etc/netns/qt-app/*): this machine's hosts plus the gateway,
# which Mono's Ping looks up by address before sending, and DNS on loopback only.
mkdir -p /etc/netns/qt-app
{ cat /etc/hosts; echo "10.231.0.1 qt-gw"; } >/etc/netns/qt-app/hosts.$$
mv /etc/netns/qt-app/hosts.$$ /etc/netns/qt-app/hosts
echo "nameserver 127.0.0.1" >/etc/netns/qt-app/resolv.conf

# A display: Xvfb on the first free one when none is given; stopped when the script ends.
# Inside the namespace it is reached through /tmp/.X11-unix.
if [ -z "${DISPLAY:-}" ]; then
    display_file=$(mktemp "$RUN_DIR/xvfb.XXXXXX")
    Xvfb -displayfd 3 -screen 0 1600x900x24 -nolisten tcp 3>"$display_file" 2>"$RUN_DIR/xvfb.log" &
    XVFB_PID=$!
    trap 'kill $XVFB_PID 2>/dev/null; rm -f "$display_file"' EXIT
    for _ in $(seq 100); do [ -s "$display_file" ] && break; sleep 0.1; done
    export DISPLAY=:$(cat "$display_file")
fi

# The stand-ins: libkernel32.so/libuser32.so on LD_LIBRARY_PATH, netsh, drvload and wpeutil first
# on PATH, and the Wi-Fi networks file (an empty NETSH_STUB_NETWORKS= means a machine without Wi-Fi).
export LD_LIBRARY_PATH=$ROOT/stubs/winapi${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$ROOT/stubs/netsh:$ROOT/stubs/winpe:$PATH
if [ -z "${NETSH_STUB_NETWORKS+set}" ]; then
    export NETSH_STUB_NETWORKS=$RUN_DIR/wifi-networks.txt
    [ -f "$NETSH_STUB_NETWORKS" ] ||
        printf 'LORVIMEX-LAB;92;WPA2-Personal;lorvimex123\nVisitantes;64;Open\nOficina-5G;41;WPA2-Personal\n' >"$NETSH_STUB_NETWORKS"
fi
export NETSH_STUB_STATE=${NETSH_STUB_STATE:-$RUN_DIR/netsh-state.json}

# The run's own registry (Mono keeps HKLM under MONO_REGISTRY_PATH/LocalMachine, keys as lower-case
# folders, values in values.xml): the processor name that Windows writes at every boot, from
# /proc/cpuinfo, and with QUICKTEST_WINPE=1 the MiniNT key that marks Windows PE.
export MONO_REGISTRY_PATH=$RUN_DIR/registry
cpu_key=$MONO_REGISTRY_PATH/LocalMachine/hardware/description/system/centralprocessor/0
mkdir -p "$cpu_key"
cpu_name=$(sed -n 's/^model name[[:space:]]*: *//p' /proc/cpuinfo | head -n 1 |
    sed 's/&/\&amp;/g; s/</\&lt;/g; s/>/\&gt;/g')
printf '<values><value name="ProcessorNameString" type="string">%s</value></values>\n' "$cpu_name" >"$cpu_key/values.xml"
minint=$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/control/minint
if [ "${QUICKTEST_WINPE:-}" = 1 ]; then mkdir -p "$minint"; else rm -rf "$minint"; fi

export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
