-- Compatibility objects the SQL Server stand-in installs into every database it creates, so that T-SQL
-- (after the rewrites in TSqlRewriter.cs) runs on PostgreSQL. The database's search_path is dbo, pg_catalog, public.
CREATE SCHEMA IF NOT EXISTS dbo;
SET search_path = dbo, pg_catalog, public;

-- Bookkeeping of the stand-in: identifiers as the T-SQL DDL wrote them (to return column names in that case)
-- and stored procedures (kept as T-SQL text, run by the stand-in itself).
CREATE TABLE dbo.__names (lname text PRIMARY KEY, name text NOT NULL);
CREATE TABLE dbo.__procs (name text PRIMARY KEY, params text NOT NULL, body text NOT NULL);

-- bit columns are boolean: let 0/1 be stored into them (and booleans into integers) like SQL Server does.
UPDATE pg_catalog.pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
UPDATE pg_catalog.pg_cast SET castcontext = 'a' WHERE castsource = 'boolean'::regtype AND casttarget = 'integer'::regtype;

CREATE FUNCTION dbo.__bool_eq_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE FUNCTION dbo.__bool_ne_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE FUNCTION dbo.__int_eq_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) = $2';
CREATE FUNCTION dbo.__int_ne_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) <> $2';
CREATE OPERATOR dbo.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.__bool_eq_int);
CREATE OPERATOR dbo.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.__bool_ne_int);
CREATE OPERATOR dbo.= (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = dbo.__int_eq_bool);
CREATE OPERATOR dbo.<> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = dbo.__int_ne_bool);
-- string concatenation with +
CREATE OPERATOR dbo.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = pg_catalog.textcat);

-- SUM over int gives int, as in SQL Server (PostgreSQL gives bigint).
CREATE AGGREGATE dbo.sum(integer) (SFUNC = int4pl, STYPE = integer);

CREATE FUNCTION dbo.isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION dbo.isnull(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION dbo.isnull(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2 <> 0)';
CREATE FUNCTION dbo.iif(boolean, anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE
  AS 'SELECT CASE WHEN $1 THEN $2 ELSE $3 END';

-- datetime values have a resolution of 1/300 s; .NET sees them as whole milliseconds (SqlDateTime rounding).
CREATE FUNCTION dbo.__sqldt(t timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
  SELECT date_trunc('second', t) + round(round(extract(microseconds FROM t - date_trunc('second', t)) * 0.0003) / 0.3) * interval '1 millisecond' $$;
CREATE FUNCTION dbo.getdate() RETURNS timestamp LANGUAGE sql VOLATILE AS 'SELECT dbo.__sqldt(clock_timestamp()::timestamp)';
CREATE FUNCTION dbo.getutcdate() RETURNS timestamp LANGUAGE sql VOLATILE AS $$SELECT dbo.__sqldt(clock_timestamp() AT TIME ZONE 'UTC')$$;
CREATE FUNCTION dbo.sysdatetime() RETURNS timestamp LANGUAGE sql VOLATILE AS 'SELECT clock_timestamp()::timestamp';
CREATE FUNCTION dbo.sysutcdatetime() RETURNS timestamp LANGUAGE sql VOLATILE AS $$SELECT clock_timestamp() AT TIME ZONE 'UTC'$$;

CREATE FUNCTION dbo.__datepart(p text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE lower(p)
    WHEN 'yy' THEN 'year' WHEN 'yyyy' THEN 'year' WHEN 'qq' THEN 'quarter' WHEN 'q' THEN 'quarter'
    WHEN 'mm' THEN 'month' WHEN 'm' THEN 'month' WHEN 'dy' THEN 'dayofyear' WHEN 'y' THEN 'dayofyear'
    WHEN 'dd' THEN 'day' WHEN 'd' THEN 'day' WHEN 'wk' THEN 'week' WHEN 'ww' THEN 'week'
    WHEN 'dw' THEN 'weekday' WHEN 'w' THEN 'weekday' WHEN 'hh' THEN 'hour' WHEN 'mi' THEN 'minute' WHEN 'n' THEN 'minute'
    WHEN 'ss' THEN 'second' WHEN 's' THEN 'second' WHEN 'ms' THEN 'millisecond' ELSE lower(p) END $$;

CREATE FUNCTION dbo.dateadd(p text, n double precision, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE dbo.__datepart(p)
    WHEN 'year' THEN d + make_interval(years => trunc(n)::int)
    WHEN 'quarter' THEN d + make_interval(months => 3 * trunc(n)::int)
    WHEN 'month' THEN d + make_interval(months => trunc(n)::int)
    WHEN 'week' THEN d + make_interval(weeks => trunc(n)::int)
    WHEN 'hour' THEN d + trunc(n) * interval '1 hour'
    WHEN 'minute' THEN d + trunc(n) * interval '1 minute'
    WHEN 'second' THEN d + trunc(n) * interval '1 second'
    WHEN 'millisecond' THEN d + trunc(n) * interval '1 millisecond'
    ELSE d + make_interval(days => trunc(n)::int) END $$;

CREATE FUNCTION dbo.datediff(p text, a timestamp, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT (CASE dbo.__datepart(p)
    WHEN 'year' THEN extract(year FROM b) - extract(year FROM a)
    WHEN 'quarter' THEN (extract(year FROM b) * 4 + extract(quarter FROM b)) - (extract(year FROM a) * 4 + extract(quarter FROM a))
    WHEN 'month' THEN (extract(year FROM b) * 12 + extract(month FROM b)) - (extract(year FROM a) * 12 + extract(month FROM a))
    WHEN 'week' THEN ((b::date - extract(dow FROM b)::int) - (a::date - extract(dow FROM a)::int)) / 7
    WHEN 'hour' THEN extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a)) / 3600
    WHEN 'minute' THEN extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a)) / 60
    WHEN 'second' THEN extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))
    WHEN 'millisecond' THEN floor(extract(epoch FROM b - a) * 1000)
    ELSE b::date - a::date END)::integer $$;

CREATE FUNCTION dbo.datepart(p text, d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT (CASE dbo.__datepart(p)
    WHEN 'dayofyear' THEN extract(doy FROM d) WHEN 'weekday' THEN extract(dow FROM d) + 1
    WHEN 'millisecond' THEN floor(extract(milliseconds FROM d))::int % 1000
    WHEN 'second' THEN floor(extract(second FROM d))
    ELSE date_part(dbo.__datepart(p), d) END)::integer $$;
CREATE FUNCTION dbo.year(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(year FROM d)::integer';
CREATE FUNCTION dbo.month(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(month FROM d)::integer';
CREATE FUNCTION dbo.day(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(day FROM d)::integer';

CREATE FUNCTION dbo.serverproperty(p text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE lower(p) WHEN 'servername' THEN 'MIMEREX-SQL' WHEN 'machinename' THEN 'MIMEREX-SQL'
    WHEN 'productversion' THEN '15.0.2000.5' WHEN 'productlevel' THEN 'RTM' WHEN 'edition' THEN 'Developer Edition (64-bit)'
    WHEN 'engineedition' THEN '3' WHEN 'collation' THEN 'SQL_Latin1_General_CP1_CI_AS' END $$;
CREATE FUNCTION dbo.db_name() RETURNS text LANGUAGE sql STABLE AS 'SELECT current_database()::text';
CREATE FUNCTION dbo.object_id(name text, kind text DEFAULT NULL) RETURNS integer LANGUAGE sql STABLE
  AS 'SELECT coalesce(to_regclass(lower(name))::oid, to_regproc(lower(name))::oid)::integer';
CREATE FUNCTION dbo.suser_sname() RETURNS text LANGUAGE sql STABLE AS 'SELECT current_user::text';
CREATE FUNCTION dbo.user_name() RETURNS text LANGUAGE sql STABLE AS $$SELECT 'dbo'::text$$;
CREATE FUNCTION dbo.newid() RETURNS uuid LANGUAGE sql VOLATILE AS 'SELECT gen_random_uuid()';

-- SCOPE_IDENTITY() / @@IDENTITY: the last identity value generated in this session (NULL when there is none); the rewriter
-- gives NULL for SCOPE_IDENTITY() in a scope (batch, sp_executesql, procedure) that has inserted no row yet.
CREATE FUNCTION dbo.scope_identity() RETURNS numeric LANGUAGE plpgsql VOLATILE AS $$
BEGIN RETURN lastval(); EXCEPTION WHEN object_not_in_prerequisite_state THEN RETURN NULL; END $$;

CREATE FUNCTION dbo.len(s text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$SELECT length(rtrim(s, ' '))$$;
CREATE FUNCTION dbo.datalength(s text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT 2 * length(s)';
CREATE FUNCTION dbo.datalength(b bytea) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT length(b)';
CREATE FUNCTION dbo.charindex(sub text, s text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT strpos(s, sub)';
CREATE FUNCTION dbo.charindex(sub text, s text, start integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN start <= 1 THEN strpos(s, sub) WHEN strpos(substr(s, start), sub) = 0 THEN 0
    ELSE strpos(substr(s, start), sub) + start - 1 END $$;
CREATE FUNCTION dbo.replicate(s text, n integer) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT repeat(s, n)';
CREATE FUNCTION dbo.space(n integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$SELECT repeat(' ', n)$$;
CREATE FUNCTION dbo.round(x double precision, n integer) RETURNS double precision LANGUAGE sql IMMUTABLE
  AS 'SELECT round(x::numeric, n)::double precision';

-- After rows were inserted with explicit identity values (SET IDENTITY_INSERT), move the sequences past them.
CREATE FUNCTION dbo.__resync_identity(tbl text DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
DECLARE r record; m bigint;
BEGIN
  FOR r IN SELECT table_schema s, table_name t, column_name c FROM information_schema.columns
           WHERE is_identity = 'YES' AND (tbl IS NULL OR table_name = tbl) LOOP
    EXECUTE format('SELECT max(%I) FROM %I.%I', r.c, r.s, r.t) INTO m;
    IF m IS NOT NULL THEN PERFORM setval(pg_get_serial_sequence(format('%I.%I', r.s, r.t), r.c), m); END IF;
  END LOOP;
END $$;
