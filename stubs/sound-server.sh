# Stand-in for a desktop's sound devices: Debian's pulseaudio with a null sink "speakers" and a
# sine-tone source "mic" as the defaults. Source it: `. stubs/sound-server.sh`.
export XDG_RUNTIME_DIR="${XDG_RUNTIME_DIR:-/tmp/soundmod-runtime-$(id -u)}"
mkdir -p "$XDG_RUNTIME_DIR" && chmod 700 "$XDG_RUNTIME_DIR"
pactl info >/dev/null 2>&1 || pulseaudio --daemonize=yes --exit-idle-time=-1
# Without these two, the only sink would be SoundMod itself and the only source its monitor.
pactl list short sinks | grep -q '	speakers	' || pactl load-module module-null-sink sink_name=speakers >/dev/null
pactl list short sources | grep -q '	mic	' || pactl load-module module-sine-source source_name=mic >/dev/null
pactl set-default-sink speakers && pactl set-default-source mic
