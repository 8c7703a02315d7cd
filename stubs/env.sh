# Sourced by start.sh and test.sh: points the program at this machine's stand-ins.
# Maps the stand-in VPS's names to 127.0.0.1, trusts its CA, builds the stand-ins and the win32
# stand-in libraries, and exports the variables the program reads.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
for name in vps.example painel.example updates.example; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
if ! cmp -s "$stubs/vps/ca.crt" /usr/local/share/ca-certificates/almerio-vps-stand-in.crt; then
  cp "$stubs/vps/ca.crt" /usr/local/share/ca-certificates/almerio-vps-stand-in.crt
  update-ca-certificates >/dev/null
fi
mkdir -p "$stubs/win32/lib"
for library in kernel32 setupapi cfgmgr32 user32; do
  if [ -f "$stubs/win32/$library.c" ]; then
    gcc -shared -fPIC -O2 -o "$stubs/win32/lib/lib$library.so" "$stubs/win32/$library.c"
  fi
done
for project in vps redirector ultraviewer; do
  dotnet build -v q -nologo "$stubs/$project/$project.csproj" >/dev/null || { dotnet build "$stubs/$project/$project.csproj"; exit 1; }
done
export MI_USBFIX_SERVER=127.0.0.1
export LD_PRELOAD="$stubs/win32/lib/libkernel32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$stubs/win32/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export USB_DEVICES="${USB_DEVICES:-$stubs/win32/usb-devices.txt}"
