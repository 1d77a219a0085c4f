-- The settings rows a new database starts with. The servers register themselves (their machine
-- identifier, ServerSettings type 2) through usp_ServerSettings_SetMachineId on first start; their
-- own settings and certificates (types 1, 3 and 4) are written encrypted by the project's setup
-- code, which stubs/SqlServer/server-settings.sh runs.

-- The database schema version (type 0) DBCore.TestDatabaseConnection reads; 8 is the newest the
-- servers know (the swarm server checks SchemaVersion >= 8).
INSERT INTO dbo.serversettings (name, type, value, valueint, lastmodified)
VALUES ('SchemaVersion', 0, NULL, 8, getutcdate())
ON CONFLICT (name, type) DO NOTHING;

