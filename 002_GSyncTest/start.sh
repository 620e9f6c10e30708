#!/bin/bash
# Starts GSyncTest with Radicale (the CalDAV calendar server, 127.0.0.1:5232), the data-exchange
# stand-in (127.0.0.1:8080) and, when run as root, the sign-in stand-in (127.0.0.1:443, with
# www.google.com mapped to 127.0.0.1 in /etc/hosts while it runs). State is kept in $GSYNC_DATA
# (default ~/.gsynctest): calendar user testuser / YOUR_PASSWORD with a calendar "Work".
set -e
cd "$(dirname "$0")"
DATA=${GSYNC_DATA:-$HOME/.gsynctest}
dotnet build -v q -nologo GSyncTest.csproj -o "$DATA/bin"
mkdir -p "$DATA/collections/collection-root/testuser/work"
[ -f "$DATA/collections/collection-root/testuser/work/.Radicale.props" ] ||
  echo '{"tag": "VCALENDAR", "D:displayname": "Work"}' > "$DATA/collections/collection-root/testuser/work/.Radicale.props"
echo 'testuser:YOUR_PASSWORD' > "$DATA/users"
printf '[server]\nhosts = 127.0.0.1:5232\n[auth]\ntype = htpasswd\nhtpasswd_filename = %s/users\nhtpasswd_encryption = plain\n[rights]\ntype = owner_only\n[storage]\nfilesystem_folder = %s/collections\n' "$DATA" "$DATA" > "$DATA/radicale.conf"
[ -f "$DATA/exchange.json" ] || cat > "$DATA/exchange.json" <<'JSON'
{"logins": {"webuser": "YOUR_PASSWORD"},
 "users": {"1001": {"Work": {"welcome-1001": {"subject": "Planning meeting", "startDate": "20270104T090000Z",
   "endDate": "20270104T100000Z", "allDay": "false", "location": "Room 2"}}}}}
JSON
trap 'kill $PIDS 2>/dev/null; [ -f "$DATA/hosts.saved" ] && cat "$DATA/hosts.saved" > /etc/hosts && rm "$DATA/hosts.saved"' EXIT
radicale --config "$DATA/radicale.conf" & PIDS=$!
python3 ../stubs/DataExchange/dataexchange.py 8080 "$DATA/exchange.json" & PIDS="$PIDS $!"
if [ "$(id -u)" = 0 ]; then
  cp /etc/hosts "$DATA/hosts.saved"
  grep -q ' www.google.com$' /etc/hosts || echo '127.0.0.1 www.google.com' >> /etc/hosts
  python3 ../stubs/GoogleLogin/googlelogin.py 443 ../stubs/GoogleLogin/users.txt & PIDS="$PIDS $!"
fi
sleep 2
mono "$DATA/bin/GSyncTest.exe"
