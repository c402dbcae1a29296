#!/usr/bin/env bash
# Starts the WOPI site: nginx on 127.0.0.1:PORT in front of fastcgi-mono-server4; stops both on exit.
# Usage: start.sh PORT [ROOT]   ROOT: the site folder (web.config, bin/, App_Data/); by default this script's folder.
set -eu
port=${1:?usage: start.sh PORT [ROOT]}
root=$(cd "${2:-$(dirname "$0")}" && pwd)
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
fastcgi-mono-server4 /socket=unix:"$run/fastcgi.socket" /applications=/:"$root" /printlog=False &
cat > "$run/nginx.conf" <<CONF
daemon off;
master_process off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    client_max_body_size 100m;
    server {
        listen 127.0.0.1:$port;
        root $root;
        location / {
            fastcgi_pass unix:$run/fastcgi.socket;
            include /etc/nginx/fastcgi_params;
            fastcgi_split_path_info ^(.+?\.ashx)(/.*)\$;
            fastcgi_param PATH_INFO \$fastcgi_path_info;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
nginx -p "$run" -c "$run/nginx.conf" &
echo "WOPI site on http://127.0.0.1:$port/ (root $root)"
wait -n
