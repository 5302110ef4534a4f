#!/usr/bin/env bash
# Starts and stops the services stand-in (stubs/ServicesServer): `scripts/stand-ins.sh start|stop`.
# start makes a local CA and a server certificate for the names the program calls (openssl), trusts
# the CA (update-ca-certificates, and cert-sync for Mono), maps the names to 127.0.0.1 in /etc/hosts,
# builds the stand-in and starts it in the background on 127.0.0.1:443. Its files go to
# stubs/ServicesServer/build/ (server.log there).
set -euo pipefail
cd "$(dirname "$0")/.."
SUDO=; [ "$(id -u)" = 0 ] || SUDO=sudo
dir=stubs/ServicesServer/build
# The host the program is pointed at: App.config's appSetting AppWriterHost.
host=$(sed -n 's/.*key="AppWriterHost" *value="\([^"]*\)".*/\1/p' AppWriter/App.config 2>/dev/null | head -n1 || true)
host=${host:-appwriter.test}
names="services.$host $host downloads.example stats.appwriterlog.example"

stop() {
  if [ -f $dir/server.pid ]; then
    pid=$(cat $dir/server.pid)
    $SUDO kill "$pid" 2>/dev/null || true
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    rm -f $dir/server.pid
  fi
}

case "${1:-}" in
start)
  stop
  mkdir -p $dir
  if ! openssl x509 -in $dir/server.crt -noout -ext subjectAltName 2>/dev/null | grep -q "DNS:services.$host,"; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AppWriter stand-in CA $(date +%s%N)" -keyout $dir/ca.key -out $dir/ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=services.$host" -keyout $dir/server.key -out $dir/server.csr 2>/dev/null
    printf 'basicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\nsubjectAltName=%s\n' "$(printf 'DNS:%s,' $names | sed 's/,$//')" > $dir/server.ext
    openssl x509 -req -in $dir/server.csr -CA $dir/ca.crt -CAkey $dir/ca.key -CAcreateserial -days 3650 -extfile $dir/server.ext -out $dir/server.crt 2>/dev/null
  fi
  if ! cmp -s $dir/ca.crt /usr/local/share/ca-certificates/appwriter-stand-in.crt; then
    $SUDO cp $dir/ca.crt /usr/local/share/ca-certificates/appwriter-stand-in.crt
    $SUDO update-ca-certificates --fresh >/dev/null
    $SUDO cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
  fi
  for name in $names; do
    grep -Eq "^127\.0\.0\.1([[:space:]].*)?[[:space:]]$name([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $name" | $SUDO tee -a /etc/hosts >/dev/null
  done
  dotnet build stubs/ServicesServer -c Release -nologo -v q >/dev/null
  $SUDO nohup dotnet stubs/ServicesServer/bin/Release/net10.0/ServicesServer.dll --host "$host" --cert $dir/server.crt --key $dir/server.key \
    > $dir/server.log 2>&1 &
  echo $! > $dir/server.pid
  for _ in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0
    kill -0 "$(cat $dir/server.pid)" 2>/dev/null || break
    sleep 0.5
  done
  echo "The services stand-in did not start; see $dir/server.log" >&2
  cat $dir/server.log >&2
  exit 1
  ;;
stop) stop ;;
*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
