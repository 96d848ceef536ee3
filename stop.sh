#!/usr/bin/env bash
# Stops what start.sh started.
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=$ROOT/.run
for name in nginx fastcgi sqlserver smtp; do
    if [ -f "$RUN/$name.pid" ]; then
        kill "$(cat "$RUN/$name.pid")" 2> /dev/null
        rm -f "$RUN/$name.pid"
    fi
done
if [ -f "$RUN/pg/data/postmaster.pid" ]; then
    su postgres -c "/usr/lib/postgresql/15/bin/pg_ctl -D '$RUN/pg/data' -m fast -w stop" > /dev/null
fi
