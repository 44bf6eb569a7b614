#!/bin/sh
# Briterel: пакеты Linux в дистрибутиве WSL через APT (Debian, Ubuntu). Запускается от root.
# Параметры по порядку (WslLinuxKit.PackagesAsync):
#   $1 обновление: none | upgrade | full-upgrade    $2 IPv4 для APT: 1 | 0
#   $3 повторы APT    $4 тайм-аут APT, с    $5 зеркало Ubuntu (URL) или пусто
#   $6 рекомендуемые пакеты: 1 | 0    $7 пакеты набора    $8 свои пакеты
set -eu
upgrade=$1 ipv4=$2 retries=$3 timeout=$4 mirror=$5 recommends=$6 managed=$7 extra=$8
command -v apt-get >/dev/null || { echo "В этом дистрибутиве нет APT (apt-get)." >&2; exit 2; }
export DEBIAN_FRONTEND=noninteractive

if [ -n "$mirror" ]; then
  # Адрес архива Ubuntu меняется на зеркало; прежний файл остаётся рядом с .bak.
  for list in /etc/apt/sources.list /etc/apt/sources.list.d/ubuntu.sources; do
    [ -f "$list" ] && sed -i.bak -E "s#https?://([a-z]{2}\.)?archive\.ubuntu\.com/ubuntu/?#$mirror/#g" "$list"
  done
fi

set -- -o "Acquire::Retries=$retries" -o "Acquire::http::Timeout=$timeout" -o "Acquire::https::Timeout=$timeout"
[ "$ipv4" = 1 ] && set -- "$@" -o Acquire::ForceIPv4=true
[ "$recommends" = 1 ] || set -- "$@" --no-install-recommends

apt-get "$@" update
[ "$upgrade" = none ] || apt-get "$@" -y "$upgrade"

# Пакеты, которых нет в этом выпуске дистрибутива, пропускаются с пометкой, остальные ставятся.
wanted=""
for name in $managed $extra; do
  if apt-cache show "$name" >/dev/null 2>&1; then wanted="$wanted $name"; else echo "нет в этом выпуске: $name"; fi
done
[ -z "$wanted" ] || apt-get "$@" -y install $wanted
echo "Готово."
