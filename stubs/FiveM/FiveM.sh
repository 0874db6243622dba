#!/usr/bin/env bash
# Stand-in for the game, FiveM. Installed as <LocalApplicationData>/FiveM/FiveM.exe (on Linux
# ~/.local/share/FiveM/FiveM.exe). It appends its command line to FiveM.log beside it, joins a
# server as a server's own resource reports a joining player (POST fx/join with the values of
# +set elratec_session_code and +set elratec_launch), then runs as a process named FiveM until it
# is ended. It joins the server of fivem://connect/<joinCode>, else the joinCode written in
# join.txt beside it (the player's pick in the server list); a change of join.txt joins that one.
# A process is named by its command line: start again as "FiveM", then take that name.
read -r -d '' name < /proc/$$/cmdline
[ "$name" = FiveM ] || exec -a FiveM bash "$0" "$@"
printf FiveM > /proc/$$/comm
here=$(dirname "$(readlink -f "$0")")
echo "$*" >> "$here/FiveM.log"
code= launch= server=
while [ $# -gt 0 ]; do
  case "$1" in
    fivem://connect/*) server=${1#fivem://connect/} ;;
    +set) case "$2" in elratec_session_code) code=$3 ;; elratec_launch) launch=$3 ;; esac; shift 2 ;;
  esac
  shift
done
join() {
  curl -sf ${SSL_CERT_FILE:+--cacert "$SSL_CERT_FILE"} -H 'Content-Type: application/json' \
    -d "{\"code\":\"$code\",\"launch\":\"$launch\"}" "https://$1/fx/join" > /dev/null
}
picked=$(cat "$here/join.txt" 2> /dev/null)
join "${server:-$picked}"
while sleep 1; do
  now=$(cat "$here/join.txt" 2> /dev/null)
  if [ "$now" != "$picked" ]; then picked=$now; join "$picked"; fi
done
