# Sourced by .ci/run (and by hand for a headless start): the desktop services the program and
# the desktop tests talk to. Each is started only when missing, so sourcing it twice is harmless.

# X display
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1920x1080x24 -nolisten tcp >/dev/null 2>&1 &
  export DISPLAY=:99
fi

# D-Bus session bus (dbus-run-session provides one) and the Secret Service on it, unlocked with
# an empty password
if [ -z "${DBUS_SESSION_BUS_ADDRESS:-}" ]; then
  DBUS_SESSION_BUS_ADDRESS=$(dbus-daemon --session --fork --print-address)
  export DBUS_SESSION_BUS_ADDRESS
fi
echo | gnome-keyring-daemon --unlock --components=secrets >/dev/null

# PulseAudio with a null sink as the default output (its monitor is device audio) and a null
# source as the microphone
pulseaudio --check 2>/dev/null || pulseaudio -D --exit-idle-time=-1 --system=false 2>/dev/null
for _ in 1 2 3 4 5 6 7 8 9 10; do pactl info >/dev/null 2>&1 && break; sleep 0.5; done
grep -q solvitro_null <<<"$(pactl list short sinks)" ||
  pactl load-module module-null-sink sink_name=solvitro_null sink_properties=device.description=Solvitro-null >/dev/null
pactl set-default-sink solvitro_null
grep -q solvitro_mic <<<"$(pactl list short sources)" ||
  pactl load-module module-null-source source_name=solvitro_mic >/dev/null

# speech-dispatcher (espeak-ng voice) for spd-say
speech-dispatcher -d >/dev/null 2>&1 || true
