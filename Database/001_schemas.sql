-- Servers' database for PostgreSQL 15, behind the SQL Server stand-in.
-- Files are loaded in file-name order. Identifiers are lower case: T-SQL [Schema].[Name] is
-- schema.name here, and a stored procedure is a function of the same schema and name that the
-- stand-in calls with named parameters.

CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS security;
CREATE SCHEMA IF NOT EXISTS manageability;
-- Catalog views that the servers' own statements read (sys.tables, sys.databases).
CREATE SCHEMA IF NOT EXISTS sys;

-- Unqualified names in the servers' statements (ServerSettings, Nodes, USP_CleanUpEndpointHistory)
-- are dbo's, as on SQL Server.
DO $$
BEGIN
    EXECUTE format('ALTER DATABASE %I SET search_path = dbo, public', current_database());
END
$$;
SET search_path = dbo, public;

-- GETUTCDATE() in the servers' statements.
CREATE OR REPLACE FUNCTION public.getutcdate() RETURNS timestamp
    LANGUAGE sql STABLE
AS $$ SELECT (now() AT TIME ZONE 'utc')::timestamp $$;

-- SQL Server's tinyint (0 to 255), which PostgreSQL lacks: the stand-in sends a result column of
-- this name as tinyint when a table or function declares a column of that name with it.
CREATE DOMAIN dbo.tinyint AS smallint CHECK (VALUE BETWEEN 0 AND 255);

-- SQL Server's default collation compares text without regard to case; the servers look settings
-- up by names in another case than they were stored in (a certificate's setting name upper-cased).
CREATE COLLATION dbo.case_insensitive (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
