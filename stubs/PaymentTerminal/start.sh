#!/usr/bin/env bash
# Ödeme terminali stand-in'i: sertifikasını sisteme ve Mono'ya güvenilir kılar, sonra başlatır.
# Kullanım: stubs/PaymentTerminal/start.sh [--trust-only] [port] [seri no]
set -e
here=$(cd "$(dirname "$0")" && pwd)
if ! cmp -s "$here/terminal.crt" /usr/local/share/ca-certificates/payment-terminal-standin.crt; then
    cp "$here/terminal.crt" /usr/local/share/ca-certificates/payment-terminal-standin.crt
    update-ca-certificates > /dev/null
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
[ "${1:-}" = "--trust-only" ] && exit 0
exec python3 "$here/terminal.py" "$@"
