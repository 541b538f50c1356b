# Source this before starting OCR.exe under Mono: it loads the stand-ins built here.
STUBS="$(cd "$(dirname "${BASH_SOURCE[0]:-$0}")" && pwd)"
export LD_PRELOAD="$STUBS/libkernel32.so:$STUBS/libgdi32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$STUBS${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_CONFIG="$STUBS/mono-config"
