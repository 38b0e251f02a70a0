# Sourced by start.sh and test.sh: points Mono at the stand-ins of stubs/ (the Windows CE
# libraries, and the Internet as the HTTP proxy) and stops the Internet stand-in on exit.
export LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
coproc INTERNET { exec python3 -u stubs/internet.py; }
trap 'kill $INTERNET_PID 2>/dev/null' EXIT
read -r port <&"${INTERNET[0]}"
export http_proxy="http://127.0.0.1:$port"
