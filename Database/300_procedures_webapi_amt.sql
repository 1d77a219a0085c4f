-- The web API's Intel AMT profiles, Wi-Fi setups and setup records. Names compare without case,
-- as on SQL Server. An AddEdit procedure whose answer is either the saved id (one column) or a
-- (DbReturn, Message) row returns a cursor, so that each answer keeps its own columns.

-- AMT profiles ---------------------------------------------------------------------------------

-- Updates the tenant's profile of that id, else adds one; answers with its ProfileId. A name
-- another profile of the tenant has is refused.
CREATE FUNCTION manageability.amtprofile_addedit(tenantid uuid, name text, description text DEFAULT NULL,
                                                 serializeddata text DEFAULT NULL, userid uuid DEFAULT NULL,
                                                 profileid int DEFAULT NULL)
    RETURNS SETOF refcursor
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    result refcursor;
    id int;
BEGIN
    IF EXISTS (SELECT 1 FROM manageability.amtprofile p
               WHERE p.tenantid = amtprofile_addedit.tenantid AND lower(p.name) = lower(amtprofile_addedit.name)
                 AND p.profileid <> COALESCE(amtprofile_addedit.profileid, 0)) THEN
        OPEN result FOR SELECT 'Error'::text AS dbreturn, format('An AMT profile named %s already exists.', amtprofile_addedit.name) AS message;
        RETURN NEXT result;
        RETURN;
    END IF;
    UPDATE manageability.amtprofile p SET name = amtprofile_addedit.name, description = amtprofile_addedit.description,
        serializeddata = amtprofile_addedit.serializeddata, modifiedon = getutcdate(), modifiedby = amtprofile_addedit.userid
    WHERE p.profileid = amtprofile_addedit.profileid AND p.tenantid = amtprofile_addedit.tenantid
    RETURNING p.profileid INTO id;
    IF NOT FOUND THEN
        INSERT INTO manageability.amtprofile (name, description, serializeddata, tenantid, createdon, createdby)
        VALUES (amtprofile_addedit.name, amtprofile_addedit.description, amtprofile_addedit.serializeddata,
                amtprofile_addedit.tenantid, getutcdate(), amtprofile_addedit.userid)
        RETURNING profileid INTO id;
    END IF;
    OPEN result FOR SELECT id AS profileid;
    RETURN NEXT result;
END
$$;

-- DbReturn -1 when there is no such profile.
CREATE FUNCTION manageability.amtprofile_removebyid(profileid int)
    RETURNS TABLE (dbreturn int, message text)
    LANGUAGE sql
AS $$
    WITH removed AS (DELETE FROM manageability.amtprofile p WHERE p.profileid = $1 RETURNING 1)
    SELECT CASE WHEN count(*) > 0 THEN 1 ELSE -1 END,
           CASE WHEN count(*) > 0 THEN '' ELSE 'AMT profile not found.' END
    FROM removed;
$$;

CREATE FUNCTION manageability.amtprofile_selectbytenantid(tenantid uuid)
    RETURNS TABLE (profileid int, name text, description text, serializeddata text, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT p.profileid, p.name, p.description, p.serializeddata, p.tenantid
    FROM manageability.amtprofile p WHERE p.tenantid = $1 ORDER BY p.profileid;
$$;

CREATE FUNCTION manageability.amtprofile_selectbytenantidandname(tenantid uuid, name text)
    RETURNS TABLE (profileid int, name text, description text, serializeddata text, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT p.profileid, p.name, p.description, p.serializeddata, p.tenantid
    FROM manageability.amtprofile p WHERE p.tenantid = $1 AND lower(p.name) = lower($2);
$$;

-- The endpoint groups whose auto-provisioning record uses the profile.
CREATE FUNCTION dbo.intelamtsetup_selectmeshesbyprofileid(profileid int)
    RETURNS TABLE (nodeid bytea, name text)
    LANGUAGE sql STABLE
AS $$
    SELECT DISTINCT m.meshid, COALESCE(m.name, '')
    FROM dbo.intelamtsetup s JOIN dbo.meshs m ON m.meshid = s.nodeid
    WHERE s.profileid = $1;
$$;

-- Wi-Fi setups ---------------------------------------------------------------------------------

-- Updates the tenant's setup of that id, else adds one; answers with its SetupId. A name another
-- setup of the tenant has is refused.
CREATE FUNCTION manageability.wifisetup_addedit(tenantid uuid, name text, serializeddata text DEFAULT NULL,
                                                userid uuid DEFAULT NULL, setupid int DEFAULT NULL)
    RETURNS SETOF refcursor
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    result refcursor;
    id int;
BEGIN
    IF EXISTS (SELECT 1 FROM manageability.wifisetup w
               WHERE w.tenantid = wifisetup_addedit.tenantid AND lower(w.name) = lower(wifisetup_addedit.name)
                 AND w.setupid <> COALESCE(wifisetup_addedit.setupid, 0)) THEN
        OPEN result FOR SELECT 'Error'::text AS dbreturn, format('A Wi-Fi setup named %s already exists.', wifisetup_addedit.name) AS message;
        RETURN NEXT result;
        RETURN;
    END IF;
    UPDATE manageability.wifisetup w SET name = wifisetup_addedit.name, serializeddata = wifisetup_addedit.serializeddata,
        modifiedon = getutcdate(), modifiedby = wifisetup_addedit.userid
    WHERE w.setupid = wifisetup_addedit.setupid AND w.tenantid = wifisetup_addedit.tenantid
    RETURNING w.setupid INTO id;
    IF NOT FOUND THEN
        INSERT INTO manageability.wifisetup (name, serializeddata, tenantid, createdon, createdby)
        VALUES (wifisetup_addedit.name, wifisetup_addedit.serializeddata, wifisetup_addedit.tenantid, getutcdate(), wifisetup_addedit.userid)
        RETURNING setupid INTO id;
    END IF;
    OPEN result FOR SELECT id AS setupid;
    RETURN NEXT result;
END
$$;

-- DbReturn -1 when there is no such setup.
CREATE FUNCTION manageability.wifisetup_removebyid(setupid int)
    RETURNS TABLE (dbreturn int, message text)
    LANGUAGE sql
AS $$
    WITH removed AS (DELETE FROM manageability.wifisetup w WHERE w.setupid = $1 RETURNING 1)
    SELECT CASE WHEN count(*) > 0 THEN 1 ELSE -1 END,
           CASE WHEN count(*) > 0 THEN '' ELSE 'Wi-Fi setup not found.' END
    FROM removed;
$$;

CREATE FUNCTION manageability.wifisetup_selectbytenantid(tenantid uuid)
    RETURNS TABLE (setupid int, name text, serializeddata text, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT w.setupid, w.name, w.serializeddata, w.tenantid FROM manageability.wifisetup w
    WHERE w.tenantid = $1 ORDER BY w.setupid;
$$;

CREATE FUNCTION manageability.wifisetup_selectbytenantidandname(tenantid uuid, setupname text)
    RETURNS TABLE (setupid int, name text, serializeddata text, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT w.setupid, w.name, w.serializeddata, w.tenantid FROM manageability.wifisetup w
    WHERE w.tenantid = $1 AND lower(w.name) = lower($2);
$$;

-- Setup records --------------------------------------------------------------------------------

-- Writes the setup record of an endpoint or endpoint group (one record each: the one there was is
-- replaced). For an endpoint group's record, unless SuppressPhase2, its endpoints whose setup is
-- Completed (10) take the new profile and go back to PendingPhase2 (2).
CREATE FUNCTION dbo.intelamtsetup_update(
    endpointid bytea, pid text, profile text DEFAULT NULL, userid uuid DEFAULT NULL, state int DEFAULT 0,
    lastattempt timestamp DEFAULT NULL, lastsetup timestamp DEFAULT NULL, profileid int DEFAULT NULL,
    mebxpasswordstate int DEFAULT NULL, suppressphase2 boolean DEFAULT true, isadminpasswordrandom boolean DEFAULT NULL,
    isadminpasswordchangeneeded boolean DEFAULT NULL, adoptionstate int DEFAULT NULL)
    RETURNS void
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    DELETE FROM dbo.intelamtsetup s WHERE s.nodeid = intelamtsetup_update.endpointid;
    INSERT INTO dbo.intelamtsetup (nodeid, pid, creation, lastattempt, lastsetup, profile, userid, state, profileid,
        mebxpasswordstate, isadminpasswordrandom, isadminpasswordchangeneeded, adoptionstate)
    VALUES (intelamtsetup_update.endpointid, replace(intelamtsetup_update.pid, '-', ''), getutcdate(),
            intelamtsetup_update.lastattempt, intelamtsetup_update.lastsetup, intelamtsetup_update.profile,
            intelamtsetup_update.userid, intelamtsetup_update.state, intelamtsetup_update.profileid,
            intelamtsetup_update.mebxpasswordstate, intelamtsetup_update.isadminpasswordrandom,
            intelamtsetup_update.isadminpasswordchangeneeded, intelamtsetup_update.adoptionstate);
    IF NOT COALESCE(intelamtsetup_update.suppressphase2, true) THEN
        UPDATE dbo.intelamtsetup s SET state = 2, lastattempt = NULL, profile = intelamtsetup_update.profile,
            profileid = intelamtsetup_update.profileid, mebxpasswordstate = intelamtsetup_update.mebxpasswordstate,
            isadminpasswordrandom = intelamtsetup_update.isadminpasswordrandom,
            isadminpasswordchangeneeded = intelamtsetup_update.isadminpasswordchangeneeded
        WHERE s.state = 10 AND s.nodeid IN (SELECT n.nodeid FROM dbo.nodes n WHERE n.meshid = intelamtsetup_update.endpointid);
    END IF;
END
$$;

CREATE FUNCTION dbo.intelamtsetup_selectbynodeidandstate(nodeid bytea, state int)
    RETURNS TABLE (nodeid bytea, pid varchar, creation timestamp, lastattempt timestamp, lastsetup timestamp,
                   profile text, state smallint, userid uuid, username varchar, lasthelloaddress text, extra text,
                   profileid int, serializeddata text, mebxpasswordstate smallint, isadminpasswordrandom boolean,
                   isadminpasswordchangeneeded boolean, adoptionstate int)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_amtsetup() s WHERE s.nodeid = $1 AND s.state = $2 ORDER BY s.creation DESC;
$$;

CREATE FUNCTION dbo.intelamtsetup_deletebynodeid(nodeid bytea)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.intelamtsetup s WHERE s.nodeid = $1;
$$;

-- The endpoint with its newest setup record and the Intel AMT facts the agent reported (a record
-- of an endpoint the server has not seen yet comes without them).
CREATE FUNCTION dbo.nodes_selectintelamtsetupbynodeid(nodeid bytea)
    RETURNS TABLE (nodeid bytea, computername varchar, computerdescription varchar, extrainfo text, pid varchar,
                   creation timestamp, lastattempt timestamp, lastsetup timestamp, profile text, state smallint,
                   userid uuid, lasthelloaddress text, extra text, profileid int, mebxpasswordstate smallint,
                   isadminpasswordrandom boolean, isadminpasswordchangeneeded boolean, adoptionstate int)
    LANGUAGE sql STABLE
AS $$
    SELECT k.id, n.computername, n.computerdescription, i.extrainfo, s.pid, s.creation, s.lastattempt, s.lastsetup,
           s.profile, s.state, s.userid, s.lasthelloaddress, s.extra, s.profileid, s.mebxpasswordstate,
           s.isadminpasswordrandom, s.isadminpasswordchangeneeded, s.adoptionstate
    FROM (SELECT $1 AS id) k
    LEFT JOIN dbo.nodes n ON n.nodeid = k.id
    LEFT JOIN dbo.intelamt i ON i.nodeid = k.id
    LEFT JOIN LATERAL (SELECT * FROM dbo.intelamtsetup x WHERE x.nodeid = k.id ORDER BY x.creation DESC LIMIT 1) s ON true
    WHERE n.nodeid IS NOT NULL OR s.nodeid IS NOT NULL;
$$;
