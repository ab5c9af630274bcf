# Stands in for the PC's sound card: a PulseAudio daemon with a null sink "speakers" (source it or run it).
# Its monitor is both the microphone and the loopback; Mono's SoundPlayer plays into it via ALSA.
# Safe to call twice: a daemon that already answers is reused.

export XDG_RUNTIME_DIR=/tmp/talrotix-pulse
mkdir -p "$XDG_RUNTIME_DIR" && chmod 700 "$XDG_RUNTIME_DIR"
# The program must inherit both: ALSA (libasound2-plugins) and libpulse find the daemon through them.
export PULSE_SERVER="unix:$XDG_RUNTIME_DIR/pulse/native"
# libole32.so (the Core Audio stand-in, `make -C stubs`) is found by Mono through LD_LIBRARY_PATH.
_stubs=$(cd "$(dirname "${BASH_SOURCE:-$0}")" && pwd)
if [ -f "$_stubs/soundcard.sh" ]; then
    case ":${LD_LIBRARY_PATH:-}:" in
        *":$_stubs/bin:"*) ;;
        *) export LD_LIBRARY_PATH="$_stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" ;;
    esac
fi

if ! pactl info >/dev/null 2>&1; then
    # As root pulseaudio only warns (user mode, not --system); HOME is where it keeps its cookie.
    HOME="${HOME:-/root}" pulseaudio --daemonize=no --exit-idle-time=-1 -n --use-pid-file=no --disallow-exit --disable-shm=yes \
        --load="module-null-sink sink_name=speakers rate=48000 sink_properties=device.description=speakers" \
        --load="module-native-protocol-unix auth-anonymous=1" \
        --load=module-always-sink \
        >"$XDG_RUNTIME_DIR/pulseaudio.log" 2>&1 </dev/null &
    for _i in $(seq 1 100); do
        pactl info >/dev/null 2>&1 && break
        sleep 0.1
    done
fi

if pactl info >/dev/null 2>&1; then
    pactl set-default-source speakers.monitor
    # One reader stays attached, or the first second of a new capture is lost.
    if [ ! -f "$XDG_RUNTIME_DIR/parec.pid" ] || ! kill -0 "$(cat "$XDG_RUNTIME_DIR/parec.pid")" 2>/dev/null; then
        parec --latency-msec=10 -d speakers.monitor --raw >/dev/null 2>&1 </dev/null &
        echo $! >"$XDG_RUNTIME_DIR/parec.pid"
    fi
else
    echo "soundcard.sh: PulseAudio did not start (see $XDG_RUNTIME_DIR/pulseaudio.log)" >&2
fi
unset _i _stubs
