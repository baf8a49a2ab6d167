-- Stand-in for SQL Server's built-in functions that the given SQL calls and PostgreSQL lacks.
-- Loaded into the database before db/*.sql (see .ci/run and start.sh).
CREATE EXTENSION IF NOT EXISTS citext;

CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp AS $$ SELECT localtimestamp $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement AS $$ SELECT coalesce($1, $2) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION len(text) RETURNS int AS $$ SELECT length(rtrim($1)) $$ LANGUAGE sql IMMUTABLE;
-- DATEADD, DATEDIFF, DATEPART(part, ...): the rewriter quotes the part (year, month, day, hour, ...).
-- DATEDIFF counts the part's boundaries crossed, as SQL Server does.
CREATE OR REPLACE FUNCTION dateadd(text, int, timestamp) RETURNS timestamp AS $$ SELECT $3 + ($2 || ' ' || $1)::interval $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION datediff(text, timestamp, timestamp) RETURNS int AS $$
  SELECT (CASE lower($1)
    WHEN 'year' THEN extract(year FROM $3) - extract(year FROM $2)
    WHEN 'month' THEN (extract(year FROM $3) - extract(year FROM $2)) * 12 + extract(month FROM $3) - extract(month FROM $2)
    WHEN 'day' THEN $3::date - $2::date
    ELSE extract(epoch FROM date_trunc(lower($1), $3) - date_trunc(lower($1), $2)) / extract(epoch FROM ('1 ' || $1)::interval)
  END)::int $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION datepart(text, timestamp) RETURNS int AS $$ SELECT date_part($1, $2)::int $$ LANGUAGE sql IMMUTABLE;
-- Text into a date column, as SQL Server converts it: '' is 1900-01-01 00:00, a time of day is
-- that time on 1900-01-01 (the binding sends those two as text; PostgreSQL's own input refuses them).
CREATE OR REPLACE FUNCTION sqlserver_datetime(text) RETURNS timestamp AS $$
  SELECT CASE WHEN btrim($1) = '' THEN timestamp '1900-01-01'
    WHEN $1 ~ '^\s*\d{1,2}:\d{2}' THEN timestamp '1900-01-01' + $1::time
    ELSE timestamp_in($1::cstring, 0, -1) END $$ LANGUAGE sql STABLE;
DO $$ BEGIN
  CREATE CAST (text AS timestamp) WITH FUNCTION sqlserver_datetime(text) AS ASSIGNMENT;
EXCEPTION WHEN duplicate_object THEN NULL; END $$;

-- @@IDENTITY / SCOPE_IDENTITY(): the last value a serial column took in this session.
CREATE OR REPLACE FUNCTION at_at_identity() RETURNS bigint AS $$
BEGIN
  RETURN lastval();
EXCEPTION WHEN object_not_in_prerequisite_state THEN
  RETURN NULL;
END $$ LANGUAGE plpgsql VOLATILE;

-- String concatenation with +, and a date plus or minus a number of days, whole or not (GetDate() - 30.5).
CREATE OR REPLACE FUNCTION sqlserver_concat(text, text) RETURNS text AS $$ SELECT $1 || $2 $$ LANGUAGE sql IMMUTABLE;
DO $$ BEGIN
  CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = sqlserver_concat);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;
CREATE OR REPLACE FUNCTION sqlserver_date_minus_days(timestamp, double precision) RETURNS timestamp AS $$ SELECT $1 - make_interval(secs => $2 * 86400) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION sqlserver_date_plus_days(timestamp, double precision) RETURNS timestamp AS $$ SELECT $1 + make_interval(secs => $2 * 86400) $$ LANGUAGE sql IMMUTABLE;
DO $$ BEGIN
  CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = double precision, FUNCTION = sqlserver_date_minus_days);
  CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = double precision, FUNCTION = sqlserver_date_plus_days);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;

-- A date compared with a number: SQL Server turns the number into a date (days after 1900-01-01).
CREATE OR REPLACE FUNCTION sqlserver_date_ge_number(timestamp, double precision) RETURNS boolean AS $$ SELECT $1 >= timestamp '1900-01-01' + make_interval(secs => $2 * 86400) $$ LANGUAGE sql IMMUTABLE;
DO $$ BEGIN
  CREATE OPERATOR >= (LEFTARG = timestamp, RIGHTARG = double precision, FUNCTION = sqlserver_date_ge_number);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;
