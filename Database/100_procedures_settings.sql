-- Server settings, machine identifiers, master keys and the certificate revocation list.

-- Registers a machine: gives it the next free server identifier (ServerSettings type 2, ValueInt),
-- unless it has one already.
CREATE FUNCTION dbo.usp_serversettings_setmachineid(machinename varchar)
    RETURNS void
    LANGUAGE plpgsql
AS $$
BEGIN
    LOCK TABLE dbo.serversettings IN SHARE ROW EXCLUSIVE MODE;
    IF NOT EXISTS (SELECT 1 FROM dbo.serversettings s WHERE s.name = machinename AND s.type = 2) THEN
        INSERT INTO dbo.serversettings (name, type, value, valueint, lastmodified)
        SELECT machinename, 2, NULL,
               COALESCE((SELECT max(s.valueint) FROM dbo.serversettings s WHERE s.type = 2), 0) + 1,
               getutcdate();
    END IF;
END
$$;

-- Master keys are settings of type 4 (SettingType.MasterKey), named by certificate thumbprint.
CREATE FUNCTION dbo.usp_serversettings_storemasterkey(name varchar, value text)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO dbo.serversettings AS s (name, type, value, valueint, lastmodified)
    VALUES ($1, 4, $2, 0, getutcdate())
    ON CONFLICT (name, type) DO UPDATE SET value = excluded.value, lastmodified = excluded.lastmodified;
$$;

CREATE FUNCTION dbo.usp_serversettings_getmasterkeybythumbprint(name varchar)
    RETURNS TABLE (value text)
    LANGUAGE sql STABLE
AS $$
    SELECT s.value FROM dbo.serversettings s WHERE s.name = $1 AND s.type = 4;
$$;

CREATE FUNCTION dbo.serversettings_selectbynameandtype(name varchar, type int)
    RETURNS TABLE (name varchar, type int, value text, valueint int, lastmodified timestamp)
    LANGUAGE sql STABLE
AS $$
    SELECT s.name, s.type, s.value, s.valueint, s.lastmodified
    FROM dbo.serversettings s
    WHERE s.name = $1 AND s.type = $2;
$$;

CREATE FUNCTION dbo.serversettings_selectbytype(type int)
    RETURNS TABLE (name varchar, type int, value text, valueint int, lastmodified timestamp)
    LANGUAGE sql STABLE
AS $$
    SELECT s.name, s.type, s.value, s.valueint, s.lastmodified
    FROM dbo.serversettings s
    WHERE s.type = $1
    ORDER BY s.name;
$$;

-- Writes a setting (adds it when missing) and returns the row as stored.
CREATE FUNCTION dbo.usp_updateserversettingsbynameandtype(name varchar, type int, value text, valueint int, lastmodified timestamp)
    RETURNS TABLE (name varchar, type int, value text, valueint int, lastmodified timestamp)
    LANGUAGE sql
AS $$
    INSERT INTO dbo.serversettings AS s (name, type, value, valueint, lastmodified)
    VALUES ($1, $2, $3, $4, COALESCE($5, getutcdate()))
    ON CONFLICT (name, type) DO UPDATE
        SET value = excluded.value, valueint = excluded.valueint, lastmodified = excluded.lastmodified
    RETURNING s.name, s.type, s.value, s.valueint, s.lastmodified;
$$;

CREATE FUNCTION security.usp_certificaterevocationlist_getbytes()
    RETURNS TABLE (crlbytes bytea)
    LANGUAGE sql STABLE
AS $$
    SELECT c.crlbytes FROM security.certificaterevocationlist c;
$$;

CREATE FUNCTION security.usp_certificaterevocationlist_updatebytes(crlbytes bytea)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO security.certificaterevocationlist AS c (id, crlbytes, lastupdate)
    VALUES (1, $1, getutcdate())
    ON CONFLICT (id) DO UPDATE SET crlbytes = excluded.crlbytes, lastupdate = excluded.lastupdate;
$$;
