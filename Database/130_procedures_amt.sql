-- Intel AMT setup records, connection facts, realms, 802.1X and Wi-Fi setups, USB redirection.
-- A setup method (PID) is stored without dashes; state values are AmtProvisioningKeyState's.

-- Setup records with the operator's name and the AMT profile's serialized data.
CREATE FUNCTION dbo.fn_amtsetup()
    RETURNS TABLE (nodeid bytea, pid varchar, creation timestamp, lastattempt timestamp, lastsetup timestamp,
                   profile text, state smallint, userid uuid, username varchar, lasthelloaddress text, extra text,
                   profileid int, serializeddata text, mebxpasswordstate smallint, isadminpasswordrandom boolean,
                   isadminpasswordchangeneeded boolean, adoptionstate int)
    LANGUAGE sql STABLE
AS $$
    SELECT s.nodeid, s.pid, s.creation, s.lastattempt, s.lastsetup, s.profile, s.state, s.userid, u.name,
           s.lasthelloaddress, s.extra, s.profileid, p.serializeddata, s.mebxpasswordstate,
           s.isadminpasswordrandom, s.isadminpasswordchangeneeded, s.adoptionstate
    FROM dbo.intelamtsetup s
    LEFT JOIN security.users u ON u.userid = s.userid
    LEFT JOIN manageability.amtprofile p ON p.profileid = s.profileid;
$$;

-- Filter 0: by PID and endpoint, 1: by endpoint, 2: by PID. The newest record first.
CREATE FUNCTION dbo.intelamtsetup_selectprovisioningrecord(pid text, filter int, nodeid bytea)
    RETURNS TABLE (nodeid bytea, pid varchar, creation timestamp, lastattempt timestamp, lastsetup timestamp,
                   profile text, state smallint, userid uuid, username varchar, lasthelloaddress text, extra text,
                   profileid int, serializeddata text, mebxpasswordstate smallint, isadminpasswordrandom boolean,
                   isadminpasswordchangeneeded boolean, adoptionstate int)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_amtsetup() s
    WHERE ($2 = 2 OR s.nodeid = $3) AND ($2 = 1 OR s.pid = replace($1, '-', ''))
    ORDER BY s.creation DESC;
$$;

CREATE FUNCTION dbo.usp_selectprovisioningrecord(endpointid bytea)
    RETURNS TABLE (nodeid bytea, pid varchar, creation timestamp, lastattempt timestamp, lastsetup timestamp,
                   profile text, state smallint, userid uuid, username varchar, lasthelloaddress text, extra text,
                   profileid int, serializeddata text, mebxpasswordstate smallint, isadminpasswordrandom boolean,
                   isadminpasswordchangeneeded boolean, adoptionstate int)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_amtsetup() s WHERE s.nodeid = $1 ORDER BY s.creation DESC;
$$;

-- Without a setup method, the endpoint's newest record.
CREATE FUNCTION dbo.usp_intelamtsetup_selectfirstbynodeidandpid(pid text DEFAULT NULL, nodeid bytea DEFAULT NULL)
    RETURNS TABLE (nodeid bytea, pid varchar, creation timestamp, lastattempt timestamp, lastsetup timestamp,
                   profile text, state smallint, userid uuid, username varchar, lasthelloaddress text, extra text,
                   profileid int, serializeddata text, mebxpasswordstate smallint, isadminpasswordrandom boolean,
                   isadminpasswordchangeneeded boolean, adoptionstate int)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_amtsetup() s WHERE s.nodeid = $2 AND ($1 IS NULL OR s.pid = replace($1, '-', ''))
    ORDER BY s.creation DESC LIMIT 1;
$$;

-- The next record in the state that is due: never attempted, or last attempted before now plus
-- timeDelay minutes (the caller sends the delay negated). A node id narrows it to that endpoint.
CREATE FUNCTION dbo.usp_intelamtsetup_selectfirstbystateandnodeid(timedelay int, state int, nodeid bytea DEFAULT NULL)
    RETURNS TABLE (nodeid bytea, pid varchar, creation timestamp, lastattempt timestamp, lastsetup timestamp,
                   profile text, state smallint, userid uuid, username varchar, lasthelloaddress text, extra text,
                   profileid int, serializeddata text, mebxpasswordstate smallint, isadminpasswordrandom boolean,
                   isadminpasswordchangeneeded boolean, adoptionstate int)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_amtsetup() s
    WHERE s.state = $2 AND ($3 IS NULL OR s.nodeid = $3)
      AND (s.lastattempt IS NULL OR s.lastattempt <= getutcdate() + make_interval(mins => $1))
    ORDER BY s.lastattempt NULLS FIRST, s.creation
    LIMIT 1;
$$;

-- A new record for the endpoint and setup method replaces the one there was.
CREATE FUNCTION dbo.usp_insertintelamtsetup(
    endpointid bytea, setupmethod text, lastattempt timestamp DEFAULT NULL, profile text DEFAULT NULL,
    userid uuid DEFAULT NULL, state int DEFAULT 0, lasthelloaddress text DEFAULT NULL, profileid int DEFAULT NULL,
    mebxpasswordstate int DEFAULT NULL, isadminpasswordrandom boolean DEFAULT NULL)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.intelamtsetup s WHERE s.nodeid = $1 AND s.pid = replace($2, '-', '');
    INSERT INTO dbo.intelamtsetup (nodeid, pid, creation, lastattempt, profile, userid, state, lasthelloaddress,
        profileid, mebxpasswordstate, isadminpasswordrandom)
    VALUES ($1, replace($2, '-', ''), getutcdate(), $3, $4, $5, $6, $7, $8, $9, $10);
$$;

CREATE FUNCTION dbo.usp_updateintelamtsetup_lastattempt(endpointid bytea, setupmethod text)
    RETURNS void
    LANGUAGE sql
AS $$
    UPDATE dbo.intelamtsetup s SET lastattempt = getutcdate() WHERE s.nodeid = $1 AND s.pid = replace(btrim($2), '-', '');
$$;

-- Completed (10) also dates the setup.
CREATE FUNCTION dbo.usp_updateintelamtsetup_stateandextra(endpointid bytea, setupmethod text, state int, extra text DEFAULT NULL)
    RETURNS void
    LANGUAGE sql
AS $$
    UPDATE dbo.intelamtsetup s SET state = $3, extra = btrim($4),
        lastsetup = CASE WHEN $3 = 10 THEN getutcdate() ELSE s.lastsetup END
    WHERE s.nodeid = $1 AND s.pid = replace(btrim($2), '-', '');
$$;

CREATE FUNCTION dbo.usp_updateintelamtsetup_profile(endpointid bytea, profilecolumn text)
    RETURNS void
    LANGUAGE sql
AS $$
    UPDATE dbo.intelamtsetup s SET profile = $2 WHERE s.nodeid = $1;
$$;

CREATE FUNCTION dbo.usp_intelamtsetup_updatestatebynodeid(endpointid bytea, state int)
    RETURNS void
    LANGUAGE sql
AS $$
    UPDATE dbo.intelamtsetup s SET state = $2, lastsetup = CASE WHEN $2 = 10 THEN getutcdate() ELSE s.lastsetup END
    WHERE s.nodeid = $1;
$$;

CREATE FUNCTION dbo.usp_intelamtsetup_updateadoptionstate(endpointid bytea, adoptionstate int)
    RETURNS void
    LANGUAGE sql
AS $$
    UPDATE dbo.intelamtsetup s SET adoptionstate = $2 WHERE s.nodeid = $1;
$$;

-- Completed setups whose 802.1X certificate expires within the window go back to phase 2.
CREATE FUNCTION dbo.usp_intelamtsetup_updatestatetopendingphase2for8021xcertrenewal(expiringwindowindays int)
    RETURNS void
    LANGUAGE sql
AS $$
    UPDATE dbo.intelamtsetup s SET state = 2, lastattempt = NULL
    FROM manageability.amt8021xsetup_intelamtsetup x
    WHERE x.endpointid = s.nodeid AND s.state = 10
      AND x.certexpiration <= getutcdate() + make_interval(days => $1);
$$;

CREATE FUNCTION dbo.usp_deleteintelamtsetup(endpointid bytea)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.intelamtsetup s WHERE s.nodeid = $1;
$$;

-- Sets the profile and MEBx password state of the endpoint's records; missing values are kept.
CREATE FUNCTION dbo.usp_updateprofileandmebxpassstatebyendpointid(endpointid bytea, profile text DEFAULT NULL, mebxpasswordstate int DEFAULT NULL,
                                                                   OUT rowcount int)
    LANGUAGE sql
AS $$
    WITH changed AS (
        UPDATE dbo.intelamtsetup s SET profile = COALESCE($2, s.profile), mebxpasswordstate = COALESCE($3, s.mebxpasswordstate)
        WHERE s.nodeid = $1
        RETURNING 1)
    SELECT count(*)::int FROM changed;
$$;

CREATE FUNCTION dbo.usp_selectmebxpassstatebyendpointid(endpointid bytea DEFAULT NULL)
    RETURNS TABLE (mebxpasswordstate smallint)
    LANGUAGE sql STABLE
AS $$
    SELECT s.mebxpasswordstate FROM dbo.intelamtsetup s WHERE s.nodeid = $1 ORDER BY s.creation DESC LIMIT 1;
$$;

-- Copies the endpoint's newest record to another endpoint, with the given profile (the old one's
-- when none), state and adoption state.
CREATE FUNCTION dbo.usp_amtsetup_copy(oldendpointid bytea, newendpointid bytea, profileid int DEFAULT NULL,
                                      recordstate int DEFAULT NULL, adoptionstate int DEFAULT NULL)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.intelamtsetup s
    WHERE s.nodeid = $2 AND s.pid IN (SELECT o.pid FROM dbo.intelamtsetup o WHERE o.nodeid = $1);
    INSERT INTO dbo.intelamtsetup (nodeid, pid, creation, lastattempt, lastsetup, profile, userid, state, lasthelloaddress,
        extra, profileid, mebxpasswordstate, isadminpasswordrandom, isadminpasswordchangeneeded, adoptionstate)
    SELECT $2, o.pid, getutcdate(), o.lastattempt, o.lastsetup, o.profile, o.userid, COALESCE($4, o.state),
           o.lasthelloaddress, o.extra, COALESCE($3, o.profileid), o.mebxpasswordstate, o.isadminpasswordrandom,
           o.isadminpasswordchangeneeded, COALESCE($5, o.adoptionstate)
    FROM dbo.intelamtsetup o WHERE o.nodeid = $1
    ORDER BY o.creation DESC LIMIT 1;
$$;

-- The setup profiles of records not for host based provisioning (PID HBPXXXXX) that are being
-- provisioned (pending phase 1, 2 or agent push, or their retry on connect), and of endpoint
-- groups' automatic setups (MeshPolicy), which provision the group's endpoints.
CREATE FUNCTION dbo.intelamtsetup_selectprofilesnothbpandprovisioningstates()
    RETURNS TABLE (profile text)
    LANGUAGE sql STABLE
AS $$
    SELECT s.profile FROM dbo.intelamtsetup s
    WHERE upper(s.pid) <> 'HBPXXXXX' AND s.state IN (1, 2, 3, 15, 16, 17, 1000)
    ORDER BY s.creation;
$$;

-- The same for the endpoints (or endpoint groups) of a tenant.
CREATE FUNCTION dbo.intelamtsetup_selectprofilesnothbpandprovisioningstatesbytenantid(tenantid uuid)
    RETURNS TABLE (profile text)
    LANGUAGE sql STABLE
AS $$
    SELECT s.profile FROM dbo.intelamtsetup s
    LEFT JOIN dbo.nodes n ON n.nodeid = s.nodeid
    JOIN dbo.meshs m ON m.meshid = COALESCE(n.meshid, s.nodeid)
    WHERE upper(s.pid) <> 'HBPXXXXX' AND s.state IN (1, 2, 3, 15, 16, 17, 1000) AND m.tenantid = $1
    ORDER BY s.creation;
$$;

-- Previously provisioned endpoints --------------------------------------------------------------

CREATE FUNCTION dbo.usp_getpreviouslyprovisionedendpoint()
    RETURNS TABLE (endpointid bytea, lastsetup timestamp)
    LANGUAGE sql STABLE
AS $$
    SELECT p.endpointid, p.lastsetup FROM dbo.previouslyprovisionedendpoint p ORDER BY p.lastsetup;
$$;

CREATE FUNCTION dbo.usp_deletepreviouslyprovisionedendpointbyendpointid(endpointid bytea)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.previouslyprovisionedendpoint p WHERE p.endpointid = $1;
$$;

-- Connection facts and realms --------------------------------------------------------------------

CREATE FUNCTION dbo.usp_getendpointconnectinfo(nodeid bytea)
    RETURNS TABLE (nodeid bytea, realm text, certhash text, romcahash bytea)
    LANGUAGE sql STABLE
AS $$
    SELECT e.nodeid, e.realm, e.certhash, e.romcahash FROM dbo.endpointconnectinfo e WHERE e.nodeid = $1;
$$;

CREATE FUNCTION dbo.usp_endpointconnectinfo_getcerthash(nodeid bytea)
    RETURNS TABLE (certhash text)
    LANGUAGE sql STABLE
AS $$
    SELECT e.certhash FROM dbo.endpointconnectinfo e WHERE e.nodeid = $1 AND e.certhash IS NOT NULL;
$$;

CREATE FUNCTION dbo.usp_endpointconnectinfo_getrealm(nodeid bytea)
    RETURNS TABLE (realm text)
    LANGUAGE sql STABLE
AS $$
    SELECT e.realm FROM dbo.endpointconnectinfo e WHERE e.nodeid = $1 AND e.realm IS NOT NULL;
$$;

CREATE FUNCTION dbo.usp_endpointconnectinfo_storecerthash(nodeid bytea, hash text)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO dbo.endpointconnectinfo AS e (nodeid, certhash) VALUES ($1, $2)
    ON CONFLICT (nodeid) DO UPDATE SET certhash = excluded.certhash;
$$;

CREATE FUNCTION dbo.usp_endpointconnectinfo_storerealm(nodeid bytea, realm text)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO dbo.endpointconnectinfo AS e (nodeid, realm) VALUES ($1, $2)
    ON CONFLICT (nodeid) DO UPDATE SET realm = excluded.realm;
$$;

CREATE FUNCTION dbo.usp_endpointconnectinfo_dropconnectinfo(nodeid bytea)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.endpointconnectinfo e WHERE e.nodeid = $1;
$$;

CREATE FUNCTION dbo.usp_usedrealm_selectduplicatedrealm(realm text)
    RETURNS TABLE (realm text, created timestamp)
    LANGUAGE sql STABLE
AS $$
    SELECT r.realm, r.created FROM dbo.usedrealm r WHERE r.realm = $1;
$$;

CREATE FUNCTION dbo.usp_usedrealm_storerealm(realm text)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO dbo.usedrealm (realm, created) VALUES ($1, getutcdate()) ON CONFLICT (realm) DO NOTHING;
$$;

-- 802.1X and Wi-Fi ------------------------------------------------------------------------------

CREATE FUNCTION manageability.usp_insertamt8021xsetup_intelamtsetup(endpointid bytea, certexpiration timestamp, setupdata text)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO manageability.amt8021xsetup_intelamtsetup AS x (endpointid, certexpiration, setupdata) VALUES ($1, $2, $3)
    ON CONFLICT (endpointid) DO UPDATE SET certexpiration = excluded.certexpiration, setupdata = excluded.setupdata;
$$;

CREATE FUNCTION manageability.usp_deleteamt8021xsetup_intelamtsetup(endpointid bytea)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM manageability.amt8021xsetup_intelamtsetup x WHERE x.endpointid = $1;
$$;

CREATE FUNCTION manageability.usp_getamt8021xsetup_intelamtsetup(endpointid bytea)
    RETURNS TABLE (certexpiration timestamp, setupdata text)
    LANGUAGE sql STABLE
AS $$
    SELECT x.certexpiration, x.setupdata FROM manageability.amt8021xsetup_intelamtsetup x WHERE x.endpointid = $1;
$$;

CREATE FUNCTION manageability.wifisetup_selectlistbysetupid(list dbo.integerlist_tvp[])
    RETURNS TABLE (setupid int, name text, serializeddata text, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT w.setupid, w.name, w.serializeddata, w.tenantid FROM manageability.wifisetup w
    WHERE w.setupid IN (SELECT l.value FROM unnest($1) l)
    ORDER BY w.setupid;
$$;

-- USB redirection -------------------------------------------------------------------------------

CREATE FUNCTION dbo.usp_getusbrimagesnamebyid(usbrimageid int)
    RETURNS TABLE (filename text)
    LANGUAGE sql STABLE
AS $$
    SELECT i.filename FROM dbo.usbrimages i WHERE i.usbrimageid = $1;
$$;

CREATE FUNCTION dbo.usp_getusbrimagesnameandtenantid()
    RETURNS TABLE (filename text, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT i.filename, i.tenantid FROM dbo.usbrimages i ORDER BY i.usbrimageid;
$$;

CREATE FUNCTION dbo.fn_usbrsession()
    RETURNS TABLE (usbrsessionid uuid, starttime timestamp, lastupdate timestamp, state int, lastimrresult text,
                   endpointid bytea, userid uuid, usbrimageidiso int, usbrimageidimg int, isidle boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT s.usbrsessionid, s.starttime, s.lastupdate, s.state, s.lastimrresult, s.endpointid, s.userid,
           s.usbrimageidiso, s.usbrimageidimg, s.isidle
    FROM dbo.usbrsession s;
$$;

-- Answers with the session row, or with (DbReturn, ErrorMessage) when the endpoint already has a
-- session that is initialized or connected.
CREATE FUNCTION dbo.usp_insertusbrsession(
    usbrsessionid uuid, starttime timestamp DEFAULT NULL, state int DEFAULT 0, lastimrresult text DEFAULT NULL,
    endpointid bytea DEFAULT NULL, userid uuid DEFAULT NULL, usbrimageidiso int DEFAULT 0, usbrimageidimg int DEFAULT 0,
    isidle boolean DEFAULT false)
    RETURNS SETOF refcursor
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    result refcursor := 'usbrsession';
BEGIN
    IF EXISTS (SELECT 1 FROM dbo.usbrsession s WHERE s.endpointid = usp_insertusbrsession.endpointid AND s.state IN (0, 1)) THEN
        OPEN result FOR SELECT -1 AS dbreturn, 'The endpoint already has a USB redirection session.'::text AS errormessage;
    ELSE
        INSERT INTO dbo.usbrsession (usbrsessionid, starttime, lastupdate, state, lastimrresult, endpointid, userid,
            usbrimageidiso, usbrimageidimg, isidle)
        VALUES (usp_insertusbrsession.usbrsessionid, usp_insertusbrsession.starttime, getutcdate(),
            COALESCE(usp_insertusbrsession.state, 0), usp_insertusbrsession.lastimrresult, usp_insertusbrsession.endpointid,
            usp_insertusbrsession.userid, COALESCE(usp_insertusbrsession.usbrimageidiso, 0),
            COALESCE(usp_insertusbrsession.usbrimageidimg, 0), COALESCE(usp_insertusbrsession.isidle, false));
        OPEN result FOR SELECT * FROM dbo.fn_usbrsession() s WHERE s.usbrsessionid = usp_insertusbrsession.usbrsessionid;
    END IF;
    RETURN NEXT result;
END
$$;

-- NULL values are kept; answers with the session row, or with (DbReturn, ErrorMessage) when
-- there is no such session.
CREATE FUNCTION dbo.usp_updateusbrsession(
    usbrsessionid uuid, starttime timestamp DEFAULT NULL, state int DEFAULT NULL, lastimrresult text DEFAULT NULL,
    userid uuid DEFAULT NULL, isidle boolean DEFAULT NULL)
    RETURNS SETOF refcursor
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    result refcursor := 'usbrsession';
BEGIN
    UPDATE dbo.usbrsession s SET
        starttime = COALESCE(usp_updateusbrsession.starttime, s.starttime),
        state = COALESCE(usp_updateusbrsession.state, s.state),
        lastimrresult = COALESCE(usp_updateusbrsession.lastimrresult, s.lastimrresult),
        userid = COALESCE(usp_updateusbrsession.userid, s.userid),
        isidle = COALESCE(usp_updateusbrsession.isidle, s.isidle),
        lastupdate = getutcdate()
    WHERE s.usbrsessionid = usp_updateusbrsession.usbrsessionid;
    IF FOUND THEN
        OPEN result FOR SELECT * FROM dbo.fn_usbrsession() s WHERE s.usbrsessionid = usp_updateusbrsession.usbrsessionid;
    ELSE
        OPEN result FOR SELECT -1 AS dbreturn, 'USB redirection session not found.'::text AS errormessage;
    END IF;
    RETURN NEXT result;
END
$$;

-- All sessions when no id is given.
CREATE FUNCTION dbo.usp_getusbrsession(usbrsessionid uuid DEFAULT NULL)
    RETURNS TABLE (usbrsessionid uuid, starttime timestamp, lastupdate timestamp, state int, lastimrresult text,
                   endpointid bytea, userid uuid, usbrimageidiso int, usbrimageidimg int, isidle boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_usbrsession() s WHERE $1 IS NULL OR s.usbrsessionid = $1 ORDER BY s.lastupdate;
$$;

CREATE FUNCTION dbo.usp_getusbrsessionbystate(state int)
    RETURNS TABLE (usbrsessionid uuid, starttime timestamp, lastupdate timestamp, state int, lastimrresult text,
                   endpointid bytea, userid uuid, usbrimageidiso int, usbrimageidimg int, isidle boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_usbrsession() s WHERE s.state = $1 ORDER BY s.lastupdate;
$$;

CREATE FUNCTION dbo.usp_getusbrsessionbyendpointid(endpointid bytea)
    RETURNS TABLE (usbrsessionid uuid, starttime timestamp, lastupdate timestamp, state int, lastimrresult text,
                   endpointid bytea, userid uuid, usbrimageidiso int, usbrimageidimg int, isidle boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_usbrsession() s WHERE s.endpointid = $1 ORDER BY s.lastupdate;
$$;

-- The sessions of the tenant's users.
CREATE FUNCTION dbo.usp_getusbrsessionsbytenantid(tenantid uuid)
    RETURNS TABLE (usbrsessionid uuid, starttime timestamp, lastupdate timestamp, state int, lastimrresult text,
                   endpointid bytea, userid uuid, usbrimageidiso int, usbrimageidimg int, isidle boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT s.* FROM dbo.fn_usbrsession() s JOIN security.users u ON u.userid = s.userid
    WHERE u.tenantid = $1 ORDER BY s.lastupdate;
$$;

-- The user's initialized or connected sessions end with DisconnectedDueToError (4), every user's
-- for Guid.Empty (the manageability server's reset at its start); Changes is 1 when none of them
-- is left initialized or connected.
CREATE FUNCTION dbo.usp_updateusbrsessionstatetodisconnectedduetoerror(userid uuid)
    RETURNS TABLE (changes int)
    LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE dbo.usbrsession s SET state = 4, lastupdate = getutcdate()
    WHERE (s.userid = $1 OR $1 = '00000000-0000-0000-0000-000000000000') AND s.state IN (0, 1);
    RETURN QUERY SELECT (NOT EXISTS (SELECT 1 FROM dbo.usbrsession s
                                     WHERE (s.userid = $1 OR $1 = '00000000-0000-0000-0000-000000000000')
                                       AND s.state IN (0, 1)))::int;
END
$$;

CREATE FUNCTION dbo.usp_resumableupload_selectbytenantid(tenantid uuid)
    RETURNS TABLE (resumableid uuid, filename text, created timestamp, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT r.resumableid, r.filename, r.created, r.tenantid FROM dbo.resumableupload r WHERE r.tenantid = $1 ORDER BY r.created;
$$;

CREATE FUNCTION dbo.usp_resumableupload_deletebyresumableid(resumableid uuid, OUT rowcount int)
    LANGUAGE sql
AS $$
    WITH deleted AS (DELETE FROM dbo.resumableupload r WHERE r.resumableid = $1 RETURNING 1)
    SELECT count(*)::int FROM deleted;
$$;
