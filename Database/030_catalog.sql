-- What the servers' own catalog queries read.

-- DBCore.TestDatabaseConnection: "SELECT COUNT(*) FROM sys.tables".
CREATE VIEW sys.tables AS
    SELECT c.relname::text AS name, c.oid::int AS object_id, n.nspname::text AS schema_name
    FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
    WHERE c.relkind = 'r' AND n.nspname IN ('dbo', 'security', 'manageability');

-- DBCore.TestDatabaseExistence: "SELECT 1 FROM sys.databases WHERE name = @DBName".
CREATE VIEW sys.databases AS
    SELECT d.datname::text AS name, d.oid::int AS database_id
    FROM pg_database d
    WHERE NOT d.datistemplate;
