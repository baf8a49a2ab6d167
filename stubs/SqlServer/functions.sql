-- Stand-in for SQL Server's built-in functions that the given SQL calls and PostgreSQL lacks.
-- Loaded into the database before db/*.sql (see .ci/run and start.sh).
CREATE EXTENSION IF NOT EXISTS citext;

CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp AS $$ SELECT localtimestamp $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION getutcdate() RETURNS timestamp AS $$ SELECT (now() AT TIME ZONE 'utc') $$ LANGUAGE sql STABLE;
CREATE OR REPLACE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement AS $$ SELECT coalesce($1, $2) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION len(text) RETURNS int AS $$ SELECT length(rtrim($1)) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION datalength(text) RETURNS int AS $$ SELECT octet_length($1) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION charindex(text, text) RETURNS int AS $$ SELECT strpos($2, $1) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION newid() RETURNS text AS $$ SELECT upper(gen_random_uuid()::text) $$ LANGUAGE sql VOLATILE;

-- @@IDENTITY / SCOPE_IDENTITY(): the last value a serial column took in this session.
CREATE OR REPLACE FUNCTION at_at_identity() RETURNS bigint AS $$
BEGIN
  RETURN lastval();
EXCEPTION WHEN object_not_in_prerequisite_state THEN
  RETURN NULL;
END $$ LANGUAGE plpgsql VOLATILE;

-- String concatenation with +, and a date minus a number of days.
CREATE OR REPLACE FUNCTION sqlserver_concat(text, text) RETURNS text AS $$ SELECT $1 || $2 $$ LANGUAGE sql IMMUTABLE;
DO $$ BEGIN
  CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = sqlserver_concat);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;
CREATE OR REPLACE FUNCTION sqlserver_date_minus_days(timestamp, integer) RETURNS timestamp AS $$ SELECT $1 - make_interval(days => $2) $$ LANGUAGE sql IMMUTABLE;
CREATE OR REPLACE FUNCTION sqlserver_date_plus_days(timestamp, integer) RETURNS timestamp AS $$ SELECT $1 + make_interval(days => $2) $$ LANGUAGE sql IMMUTABLE;
DO $$ BEGIN
  CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = integer, FUNCTION = sqlserver_date_minus_days);
  CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = integer, FUNCTION = sqlserver_date_plus_days);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;

-- A date compared with a number: SQL Server turns the number into a date (days after 1900-01-01).
CREATE OR REPLACE FUNCTION sqlserver_date_ge_number(timestamp, double precision) RETURNS boolean AS $$ SELECT $1 >= timestamp '1900-01-01' + make_interval(secs => $2 * 86400) $$ LANGUAGE sql IMMUTABLE;
DO $$ BEGIN
  CREATE OPERATOR >= (LEFTARG = timestamp, RIGHTARG = double precision, FUNCTION = sqlserver_date_ge_number);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;
