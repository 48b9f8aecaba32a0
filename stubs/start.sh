#!/usr/bin/env bash
# Starts the column in the SharePoint stand-in: installs what is missing, builds, lays out the web
# root site/ and serves it with fastcgi-mono-server4 behind nginx on 127.0.0.1.
#   stubs/start.sh [port]       serve in the foreground (Ctrl-C stops); port 8080 unless given
#   stubs/start.sh -d [port]    start in the background and return once the site answers
#   stubs/stop.sh               stop a background start
# SKIP_BUILD=1 takes the assemblies already built; SITE=<folder> lays the web root there instead of site/.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)
background=0
if [ "${1:-}" = "-d" ]; then background=1; shift; fi
port=${1:-8080}

need=""
for p in mono-devel mono-fastcgi-server4 nginx-light libgdiplus curl; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y --no-install-recommends $need
fi
main=Jaldevex.ImageUploadColumn
[ "${SKIP_BUILD:-}" = 1 ] || dotnet build -nologo -v q "$main/Jaldevex.ImageUploadColumn.csproj"

site=${SITE:-$root/site}
SITE="$site" "$root/stubs/stop.sh" >/dev/null 2>&1 || true
rm -rf "$site"
mkdir -p "$site/bin" "$site/_controltemplates/Jaldevex.ImageUploadColumn" "$site/_layouts/Jaldevex.ImageUploadColumn" \
  "$site/_layouts/images" "$site/_admin/Jaldevex.ImageUploadColumnPL" "$site/FEATURES/Jaldevex.ImageUploadColumn" "$site/XML" "$site/run"
cp "$main"/bin/Debug/net48/{Microsoft.SharePoint,Jaldevex.ImageUploadColumn,Jaldevex.ImageUploadColumnCommon,Jaldevex.ImageUploadColumnPL}.dll "$site/bin/"
cp -r stubs/site/. "$site/"
cp "$main"/src/CONTROLTEMPLATES/Jaldevex/ImageUploadColumn/*.ascx "$site/_controltemplates/Jaldevex.ImageUploadColumn/"
cp "$main"/src/Layouts/Jaldevex/ImageUploadColumn/*.ashx "$main"/src/Layouts/Jaldevex/ImageUploadColumn/*.js "$site/_layouts/Jaldevex.ImageUploadColumn/"
cp -r "$main"/src/Images/. "$site/_layouts/images/"
cp "$main"/src/Features/Jaldevex/ImageUploadColumn/*.xml "$site/FEATURES/Jaldevex.ImageUploadColumn/"
cp "$main"/src/XML/*.xml "$site/XML/"
cp Jaldevex.ImageUploadColumnPL/src/*.aspx "$site/_admin/Jaldevex.ImageUploadColumnPL/"
[ -d Jaldevex.ImageUploadColumnCommon/example ] && cp Jaldevex.ImageUploadColumnCommon/example/* "$site/_layouts/"

run="$site/run"
mono="include /etc/nginx/fastcgi.conf; fastcgi_param PATH_INFO \"\"; fastcgi_pass 127.0.0.1:$((port + 1));"
cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
  include /etc/nginx/mime.types;
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location ~ ^/(bin|run|FEATURES|XML)/ { return 404; }
    location ~ \.(aspx|ashx|ascx|master|config)$ { $mono }
    location /_layouts/images/ { try_files \$uri /_layouts/images/blank.gif; }
    location / { try_files \$uri @mono; }
    location @mono { $mono }
  }
}
CONF

export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1)) >"$run/mono.log" 2>&1 &
echo $! > "$run/mono.pid"
nginx -c "$run/nginx.conf"
for i in $(seq 1 120); do
  case $(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/_layouts/listview.aspx") in 000|502) sleep 1;; *) break;; esac
done
echo "Image Upload column in the SharePoint stand-in: http://127.0.0.1:$port/_layouts/listview.aspx"
if [ "$background" = 0 ]; then
  trap 'SITE="$site" "$root/stubs/stop.sh"' INT TERM EXIT
  wait "$(cat "$run/mono.pid")"
fi
