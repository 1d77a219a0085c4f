-- 802.1X setups. The procedure names start with a digit, so PostgreSQL needs them quoted
-- (manageability."802_1setup_addedit").

CREATE FUNCTION manageability.fn_setup802_1()
    RETURNS TABLE (setupid int, tenantid uuid, setupname text, serializeddata text, createdon timestamp,
                   createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT s.setupid, s.tenantid, s.setupname, s.serializeddata, s.createdon, s.createdby, s.modifiedon, s.modifiedby
    FROM manageability.setup802_1 s;
$$;

-- Updates the setup of that id (SetupId > 0), else adds one; the second column is the setup's
-- id. A name another setup of the tenant has is refused.
CREATE FUNCTION manageability."802_1setup_addedit"(tenantid uuid, name text, serializeddata text, userid uuid DEFAULT NULL,
                                                   setupid int DEFAULT 0)
    RETURNS TABLE (dbreturn text, outputvalue text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    id int;
BEGIN
    IF EXISTS (SELECT 1 FROM manageability.setup802_1 s
               WHERE s.tenantid = "802_1setup_addedit".tenantid AND lower(s.setupname) = lower("802_1setup_addedit".name)
                 AND s.setupid <> COALESCE("802_1setup_addedit".setupid, 0)) THEN
        RETURN QUERY SELECT 'Error'::text, format('An 802.1X setup named %s already exists.', "802_1setup_addedit".name);
        RETURN;
    END IF;
    UPDATE manageability.setup802_1 s SET setupname = "802_1setup_addedit".name,
        serializeddata = "802_1setup_addedit".serializeddata, modifiedon = getutcdate(), modifiedby = "802_1setup_addedit".userid
    WHERE s.setupid = "802_1setup_addedit".setupid AND s.tenantid = "802_1setup_addedit".tenantid
    RETURNING s.setupid INTO id;
    IF FOUND THEN
        RETURN QUERY SELECT 'UPDATE'::text, id::text;
        RETURN;
    END IF;
    INSERT INTO manageability.setup802_1 (tenantid, setupname, serializeddata, createdon, createdby)
    VALUES ("802_1setup_addedit".tenantid, "802_1setup_addedit".name, "802_1setup_addedit".serializeddata, getutcdate(),
            COALESCE("802_1setup_addedit".userid, '00000000-0000-0000-0000-000000000000'))
    RETURNING setupid INTO id;
    RETURN QUERY SELECT 'INSERT'::text, id::text;
END
$$;

-- DbReturn -1 when there is no such setup.
CREATE FUNCTION manageability."802_1setup_removebyid"(setupid int)
    RETURNS TABLE (dbreturn int, message text)
    LANGUAGE sql
AS $$
    WITH removed AS (DELETE FROM manageability.setup802_1 s WHERE s.setupid = $1 RETURNING 1)
    SELECT CASE WHEN count(*) > 0 THEN 1 ELSE -1 END,
           CASE WHEN count(*) > 0 THEN '' ELSE '802.1X setup not found.' END
    FROM removed;
$$;

CREATE FUNCTION manageability."802_1setup_selectbysetupid"(tenantid uuid, setupid int)
    RETURNS TABLE (setupid int, tenantid uuid, setupname text, serializeddata text, createdon timestamp,
                   createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM manageability.fn_setup802_1() s WHERE s.setupid = $2 AND s.tenantid = $1;
$$;

CREATE FUNCTION manageability."802_1setup_selectbytenantidandname"(tenantid uuid, setupname text)
    RETURNS TABLE (setupid int, tenantid uuid, setupname text, serializeddata text, createdon timestamp,
                   createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM manageability.fn_setup802_1() s WHERE s.tenantid = $1 AND lower(s.setupname) = lower($2);
$$;

CREATE FUNCTION manageability."802_1setup_selectbytenantid"(tenantid uuid)
    RETURNS TABLE (setupid int, tenantid uuid, setupname text, serializeddata text, createdon timestamp,
                   createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM manageability.fn_setup802_1() s WHERE s.tenantid = $1 ORDER BY s.setupname;
$$;

CREATE FUNCTION manageability."802_1setup_selectlistbysetupids"(setuplist dbo.integerlist_tvp[])
    RETURNS TABLE (setupid int, tenantid uuid, setupname text, serializeddata text, createdon timestamp,
                   createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM manageability.fn_setup802_1() s WHERE s.setupid IN (SELECT l.value FROM unnest($1) l) ORDER BY s.setupid;
$$;
