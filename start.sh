#!/usr/bin/env bash
# Starts the Mimerex Service Desk web service: PostgreSQL, the SQL Server stand-in (stubs/SqlServer), the database
# (created and loaded from Mimerex.Helpdesk/Database on the first start), the web host (nginx + mono-fastcgi-server4) and slapd
# standing in for Active Directory (loaded from ldap/directory.ldif on the first start).
# It also starts the SMTP server (aiosmtpd, messages into the Maildir .run/mail) and points the database's SMTP settings at it.
# Ports can be set with MIMEREX_PG_PORT, MIMEREX_TDS_PORT, MIMEREX_FCGI_PORT, MIMEREX_HTTP_PORT, MIMEREX_SMTP_PORT and MIMEREX_LDAP_PORT.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=$ROOT/.run
PG_PORT=${MIMEREX_PG_PORT:-54330}
TDS_PORT=${MIMEREX_TDS_PORT:-14330}
FCGI_PORT=${MIMEREX_FCGI_PORT:-9000}
HTTP_PORT=${MIMEREX_HTTP_PORT:-8080}
SMTP_PORT=${MIMEREX_SMTP_PORT:-2525}
LDAP_PORT=${MIMEREX_LDAP_PORT:-3890}
PG="Host=127.0.0.1;Port=$PG_PORT;Username=postgres"
PGBIN=/usr/lib/postgresql/15/bin
SITE=$ROOT/Mimerex.Helpdesk/site
mkdir -p "$RUN"

dotnet build "$ROOT/Mimerex.sln" -nologo -v q
STANDIN=$ROOT/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll

if [ ! -d "$RUN/pg" ]; then
    install -d -o postgres "$RUN/pg"
    su postgres -c "$PGBIN/initdb -D '$RUN/pg/data' -U postgres --auth=trust -E UTF8 --locale=C.UTF-8" > "$RUN/initdb.log"
fi
su postgres -c "$PGBIN/pg_ctl -D '$RUN/pg/data' -o '-p $PG_PORT -c listen_addresses=127.0.0.1 -k $RUN/pg' -l '$RUN/pg/log' -w start" > /dev/null

if [ -z "$(psql -h 127.0.0.1 -p "$PG_PORT" -U postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'mimerex'")" ]; then
    dotnet "$STANDIN" --pg "$PG" --create mimerex \
        --script "$ROOT/Mimerex.Helpdesk/Database/Schema.sql" --script "$ROOT/Mimerex.Helpdesk/Database/Data.sql"
fi

psql -h 127.0.0.1 -p "$PG_PORT" -U postgres -d mimerex -qc "DELETE FROM dbo.tproperty WHERE sproperty IN ('SmtpServer', 'SmtpPort');
    INSERT INTO dbo.tproperty (sproperty, spropertyvalue, ipropertyvalue) VALUES ('SmtpServer', '127.0.0.1', NULL), ('SmtpPort', NULL, $SMTP_PORT)"
mkdir -p "$RUN"/mail/{cur,new,tmp}
nohup /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SMTP_PORT" -c aiosmtpd.handlers.Mailbox "$RUN/mail" > "$RUN/smtp.log" 2>&1 &
echo $! > "$RUN/smtp.pid"
mkdir -p "$RUN/ldap"
sed -e "s|@RUN@|$RUN|g" "$ROOT/ldap/slapd.conf" > "$RUN/ldap/slapd.conf"
if [ ! -d "$RUN/ldap/db" ]; then
    mkdir "$RUN/ldap/db"
    slapadd -f "$RUN/ldap/slapd.conf" -l "$ROOT/ldap/directory.ldif"
fi
slapd -f "$RUN/ldap/slapd.conf" -h "ldap://127.0.0.1:$LDAP_PORT/"

nohup dotnet "$STANDIN" --port "$TDS_PORT" --pg "$PG" > "$RUN/sqlserver.log" 2>&1 &
echo $! > "$RUN/sqlserver.pid"

if [ -d "$SITE/bin" ]; then
    cat > "$SITE/connectionStrings.config" <<CONFIG
<connectionStrings>
  <add name="Mimerex" connectionString="Data Source=127.0.0.1,$TDS_PORT;Initial Catalog=mimerex;User ID=sa;Password=sa;" providerName="System.Data.SqlClient" />
</connectionStrings>
CONFIG
    sed -e "s|@HTTP_PORT@|$HTTP_PORT|; s|@FCGI_PORT@|$FCGI_PORT|; s|@RUN@|$RUN|g; s|@SITE@|$SITE|" "$ROOT/nginx.conf" > "$RUN/nginx.conf"
    mkdir -p "$RUN/eventlog"
    MONO_EVENTLOG_TYPE="local:$RUN/eventlog" nohup fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:"$FCGI_PORT" > "$RUN/fastcgi.log" 2>&1 &
    echo $! > "$RUN/fastcgi.pid"
    nohup nginx -c "$RUN/nginx.conf" > "$RUN/nginx.log" 2>&1 &
    echo $! > "$RUN/nginx.pid"
    echo "Mimerex Service Desk web service: http://127.0.0.1:$HTTP_PORT/HelpdeskWebService.asmx"
fi
for i in $(seq 1 50); do
    (echo > "/dev/tcp/127.0.0.1/$TDS_PORT") 2> /dev/null && break
    sleep 0.2
done
echo "SQL Server stand-in: 127.0.0.1,$TDS_PORT (database mimerex)"
echo "Directory (slapd): ldap://127.0.0.1:$LDAP_PORT (dc=mimerex,dc=test)"
