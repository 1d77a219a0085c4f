-- The web API's accounts: directory user entities, directory (AD) groups, client credentials and
-- TOTP enrollments. Add, edit and remove procedures answer (DbReturn, Message) as in
-- 120_procedures_security.sql (INSERT, UPDATE, DELETE or Error), which MeshDatabase.ProcessDbResult
-- reads as Added (1), Updated (2) or Error (-1).

-- Directory users ------------------------------------------------------------------------------

-- An ASP.NET Identity account without a password (a directory user); answers with its Id, or an
-- Error row when the name is taken.
CREATE FUNCTION dbo.aspnetusers_createentity(username text, securitystamp text DEFAULT NULL)
    RETURNS SETOF refcursor
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    result refcursor;
    uid uuid := gen_random_uuid();
BEGIN
    IF EXISTS (SELECT 1 FROM dbo.aspnetusers a WHERE lower(a.username) = lower(aspnetusers_createentity.username)) THEN
        OPEN result FOR SELECT 'Error'::text AS dbreturn, format('A user named %s already exists.', aspnetusers_createentity.username) AS message;
        RETURN NEXT result;
        RETURN;
    END IF;
    INSERT INTO dbo.aspnetusers (id, username, loweredusername, securitystamp, lockoutenabled, accessfailedcount)
    VALUES (uid, aspnetusers_createentity.username, lower(aspnetusers_createentity.username),
            aspnetusers_createentity.securitystamp, true, 0);
    OPEN result FOR SELECT uid AS id;
    RETURN NEXT result;
END
$$;

-- Directory groups -----------------------------------------------------------------------------

-- A directory group, one row per endpoint group its user group holds rights on (MeshId and
-- AccessRights NULL and 0 when none), rows of one group together.
CREATE FUNCTION security.fn_adgroups()
    RETURNS TABLE (id uuid, name varchar, tenantid uuid, roleid int, emagroupname varchar, description text,
                   accessrights int, meshid bytea, createdon timestamp, createdby uuid, modifiedon timestamp,
                   modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT a.id, a.name, a.tenantid, a.roleid, g.name, g.description, COALESCE(g.accessrights, 0), r.meshid,
           a.createdon, a.createdby, a.modifiedon, a.modifiedby
    FROM security.adgroups a
    LEFT JOIN security.groups g ON g.adgroupid = a.id
    LEFT JOIN dbo.meshrights r ON r.groupid = g.groupid AND r.valid;
$$;

-- Gives the directory group's user group (named EmaGroupName, in its tenant) the rights on the
-- endpoint groups of the list (hex ids, comma separated); no name, no user group.
CREATE FUNCTION security.fn_adgroups_setusergroup(adgroupid uuid, emagroupname text, description text, roleid int,
                                                  tenantid uuid, accessrights int, endpointgroups text, userid uuid)
    RETURNS void
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    gid int;
BEGIN
    SELECT g.groupid INTO gid FROM security.groups g WHERE g.adgroupid = fn_adgroups_setusergroup.adgroupid;
    IF COALESCE(btrim(emagroupname), '') = '' OR tenantid IS NULL THEN
        DELETE FROM dbo.meshrights r WHERE r.groupid = gid;
        DELETE FROM security.usersingroups x WHERE x.groupid = gid;
        DELETE FROM security.groups g WHERE g.groupid = gid;
        RETURN;
    END IF;
    IF gid IS NULL THEN
        INSERT INTO security.groups (name, tenantid, description, createdon, createdby, valid, accessrights, adgroupid, role_roleid)
        VALUES (emagroupname, tenantid, description, getutcdate(), COALESCE(userid, '00000000-0000-0000-0000-000000000000'),
                true, COALESCE(accessrights, 0), fn_adgroups_setusergroup.adgroupid, roleid)
        RETURNING groupid INTO gid;
    ELSE
        UPDATE security.groups g SET name = emagroupname, tenantid = fn_adgroups_setusergroup.tenantid,
            description = fn_adgroups_setusergroup.description, accessrights = COALESCE(fn_adgroups_setusergroup.accessrights, 0),
            role_roleid = fn_adgroups_setusergroup.roleid, modifiedon = getutcdate(), modifiedby = userid
        WHERE g.groupid = gid;
    END IF;
    DELETE FROM dbo.meshrights r WHERE r.groupid = gid;
    INSERT INTO dbo.meshrights (groupid, meshid, createdon, createdby, valid)
    SELECT DISTINCT gid, decode(btrim(e), 'hex'), getutcdate(), COALESCE(userid, '00000000-0000-0000-0000-000000000000'), true
    FROM regexp_split_to_table(COALESCE(endpointgroups, ''), ',') e
    WHERE btrim(e) <> '';
END
$$;

CREATE FUNCTION security.adgroups_addadgroup(id uuid, name text, emagroupname text DEFAULT NULL, description text DEFAULT NULL,
                                             roleid int DEFAULT NULL, tenantid uuid DEFAULT NULL, userid uuid DEFAULT NULL,
                                             createdon timestamp DEFAULT NULL, accessrights int DEFAULT 0,
                                             endpointgroups text DEFAULT NULL)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    IF EXISTS (SELECT 1 FROM security.adgroups a WHERE a.id = adgroups_addadgroup.id OR lower(a.name) = lower(adgroups_addadgroup.name)) THEN
        RETURN QUERY SELECT 'Error'::text, format('The directory group %s is already added.', adgroups_addadgroup.name);
        RETURN;
    END IF;
    IF EXISTS (SELECT 1 FROM security.groups g WHERE lower(g.name) = lower(adgroups_addadgroup.emagroupname)
               AND g.tenantid = adgroups_addadgroup.tenantid) THEN
        RETURN QUERY SELECT 'Error'::text, format('A user group named %s already exists.', adgroups_addadgroup.emagroupname);
        RETURN;
    END IF;
    INSERT INTO security.adgroups (id, name, tenantid, roleid, createdon, createdby)
    VALUES (adgroups_addadgroup.id, adgroups_addadgroup.name, adgroups_addadgroup.tenantid, adgroups_addadgroup.roleid,
            COALESCE(adgroups_addadgroup.createdon, getutcdate()), COALESCE(adgroups_addadgroup.userid, '00000000-0000-0000-0000-000000000000'));
    PERFORM security.fn_adgroups_setusergroup(adgroups_addadgroup.id, adgroups_addadgroup.emagroupname, adgroups_addadgroup.description,
        adgroups_addadgroup.roleid, adgroups_addadgroup.tenantid, adgroups_addadgroup.accessrights,
        adgroups_addadgroup.endpointgroups, adgroups_addadgroup.userid);
    RETURN QUERY SELECT 'INSERT'::text, ''::text;
END
$$;

CREATE FUNCTION security.adgroups_updateadgroup(adgroupid uuid, emagroupname text DEFAULT NULL, description text DEFAULT NULL,
                                                roleid int DEFAULT NULL, tenantid uuid DEFAULT NULL, modifiedby uuid DEFAULT NULL,
                                                modifiedon timestamp DEFAULT NULL, accessrights int DEFAULT 0,
                                                endpointgroups text DEFAULT NULL)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    IF EXISTS (SELECT 1 FROM security.groups g WHERE lower(g.name) = lower(adgroups_updateadgroup.emagroupname)
               AND g.tenantid = adgroups_updateadgroup.tenantid AND g.adgroupid IS DISTINCT FROM adgroups_updateadgroup.adgroupid) THEN
        RETURN QUERY SELECT 'Error'::text, format('A user group named %s already exists.', adgroups_updateadgroup.emagroupname);
        RETURN;
    END IF;
    UPDATE security.adgroups a SET roleid = COALESCE(adgroups_updateadgroup.roleid, a.roleid), tenantid = adgroups_updateadgroup.tenantid,
        modifiedon = COALESCE(adgroups_updateadgroup.modifiedon, getutcdate()), modifiedby = adgroups_updateadgroup.modifiedby
    WHERE a.id = adgroups_updateadgroup.adgroupid;
    IF NOT FOUND THEN
        RETURN QUERY SELECT 'Error'::text, 'Directory group not found.'::text;
        RETURN;
    END IF;
    PERFORM security.fn_adgroups_setusergroup(a.id, adgroups_updateadgroup.emagroupname, adgroups_updateadgroup.description,
        a.roleid, a.tenantid, adgroups_updateadgroup.accessrights, adgroups_updateadgroup.endpointgroups,
        adgroups_updateadgroup.modifiedby)
    FROM security.adgroups a WHERE a.id = adgroups_updateadgroup.adgroupid;
    RETURN QUERY SELECT 'UPDATE'::text, ''::text;
END
$$;

CREATE FUNCTION security.adgroups_getadgroups()
    RETURNS TABLE (id uuid, name varchar, tenantid uuid, roleid int, emagroupname varchar, description text,
                   accessrights int, meshid bytea, createdon timestamp, createdby uuid, modifiedon timestamp,
                   modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_adgroups() a ORDER BY a.name, a.id, a.meshid;
$$;

CREATE FUNCTION security.adgroups_getadgroupbyid(id uuid)
    RETURNS TABLE (id uuid, name varchar, tenantid uuid, roleid int, emagroupname varchar, description text,
                   accessrights int, meshid bytea, createdon timestamp, createdby uuid, modifiedon timestamp,
                   modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_adgroups() a WHERE a.id = $1 ORDER BY a.meshid;
$$;

CREATE FUNCTION security.adgroups_getadgroupbyname(name text)
    RETURNS TABLE (id uuid, name varchar, tenantid uuid, roleid int, createdon timestamp, createdby uuid,
                   modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT a.id, a.name, a.tenantid, a.roleid, a.createdon, a.createdby, a.modifiedon, a.modifiedby
    FROM security.adgroups a WHERE lower(a.name) = lower($1);
$$;

-- Removes the directory group and its user group.
CREATE FUNCTION security.adgroups_removebyid(id uuid)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM security.adgroups a WHERE a.id = adgroups_removebyid.id) THEN
        RETURN QUERY SELECT 'Error'::text, 'Directory group not found.'::text;
        RETURN;
    END IF;
    PERFORM security.fn_adgroups_setusergroup(adgroups_removebyid.id, NULL, NULL, NULL, NULL, 0, NULL, NULL);
    DELETE FROM security.adgroups a WHERE a.id = adgroups_removebyid.id;
    RETURN QUERY SELECT 'DELETE'::text, ''::text;
END
$$;

-- After a directory sign-in: the user leaves the user groups of directory groups it is no longer
-- in and joins those of the directory groups of the list; with CleanupOnly (a user whose role
-- gives no endpoint group membership) it leaves them all.
CREATE FUNCTION security.adgroups_handleusermembership(adgroups dbo.uniqueidentifierlist_tvp[], userid uuid, cleanuponly boolean DEFAULT false)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    DELETE FROM security.usersingroups x
    WHERE x.userid = adgroups_handleusermembership.userid
      AND x.groupid IN (SELECT g.groupid FROM security.groups g
                        WHERE g.adgroupid IS NOT NULL
                          AND (COALESCE(cleanuponly, false) OR g.adgroupid NOT IN (SELECT l.value FROM unnest(adgroups) l)));
    IF NOT COALESCE(cleanuponly, false) THEN
        INSERT INTO security.usersingroups (userid, groupid, createdon, createdby, valid)
        SELECT adgroups_handleusermembership.userid, g.groupid, getutcdate(), adgroups_handleusermembership.userid, true
        FROM security.groups g
        WHERE g.adgroupid IN (SELECT l.value FROM unnest(adgroups) l)
        ON CONFLICT (userid, groupid) DO UPDATE SET valid = true;
    END IF;
    RETURN QUERY SELECT 'UPDATE'::text, ''::text;
END
$$;

-- Client credentials ---------------------------------------------------------------------------

-- A client credential with its user's tenant, name and Valid flag (Valid is "enabled").
CREATE FUNCTION security.fn_clientcredentials()
    RETURNS TABLE (id int, userid uuid, client_id uuid, client_secret text, scope text, maxfailedloginattempts int,
                   tokenlifetimehours int, tenantid uuid, name varchar, valid boolean, lockoutenddateutc timestamp)
    LANGUAGE sql STABLE
AS $$
    SELECT c.id, c.userid, c.client_id, c.client_secret, c.scope, c.maxfailedloginattempts, c.tokenlifetimehours,
           u.tenantid, u.name, u.valid, a.lockoutenddateutc
    FROM security.clientcredentials c
    JOIN security.users u ON u.userid = c.userid
    LEFT JOIN dbo.aspnetusers a ON a.id = c.userid;
$$;

-- Adds the user's client credential, or replaces the one it has; answers with it.
CREATE FUNCTION security.usp_clientcredentials_addedit(userid uuid, client_id uuid, client_secret text, scope text,
                                                       maxfailedloginattempts int, tokenlifetimehours int)
    RETURNS SETOF refcursor
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    result refcursor;
BEGIN
    INSERT INTO security.clientcredentials AS c (userid, client_id, client_secret, scope, maxfailedloginattempts, tokenlifetimehours, createdon)
    VALUES (usp_clientcredentials_addedit.userid, usp_clientcredentials_addedit.client_id, usp_clientcredentials_addedit.client_secret,
            COALESCE(usp_clientcredentials_addedit.scope, ''), usp_clientcredentials_addedit.maxfailedloginattempts,
            usp_clientcredentials_addedit.tokenlifetimehours, getutcdate())
    ON CONFLICT (userid) DO UPDATE SET client_id = excluded.client_id, client_secret = excluded.client_secret,
        scope = excluded.scope, maxfailedloginattempts = excluded.maxfailedloginattempts,
        tokenlifetimehours = excluded.tokenlifetimehours, modifiedon = getutcdate();
    OPEN result FOR SELECT * FROM security.fn_clientcredentials() c WHERE c.userid = usp_clientcredentials_addedit.userid;
    RETURN NEXT result;
END
$$;

-- A tenant's client credentials (every tenant's without one).
CREATE FUNCTION security.usp_clientcredentials_getpertenant(tenantid uuid DEFAULT NULL)
    RETURNS TABLE (id int, userid uuid, client_id uuid, client_secret text, scope text, maxfailedloginattempts int,
                   tokenlifetimehours int, tenantid uuid, name varchar, valid boolean, lockoutenddateutc timestamp)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_clientcredentials() c WHERE $1 IS NULL OR c.tenantid = $1 ORDER BY c.name;
$$;

CREATE FUNCTION security.usp_clientcredentials_getperclientid(client_id uuid)
    RETURNS TABLE (id int, userid uuid, client_id uuid, client_secret text, scope text, maxfailedloginattempts int,
                   tokenlifetimehours int, tenantid uuid, name varchar, valid boolean, lockoutenddateutc timestamp)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_clientcredentials() c WHERE c.client_id = $1;
$$;

-- The user, with its client credential's columns NULL when it has none.
CREATE FUNCTION security.usp_clientcredentials_getperuserid(userid uuid)
    RETURNS TABLE (id int, userid uuid, client_id uuid, scope text, maxfailedloginattempts int, tokenlifetimehours int,
                   tenantid uuid, name varchar, valid boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT c.id, u.userid, c.client_id, c.scope, c.maxfailedloginattempts, c.tokenlifetimehours, u.tenantid, u.name, u.valid
    FROM security.users u LEFT JOIN security.clientcredentials c ON c.userid = u.userid
    WHERE u.userid = $1;
$$;

-- Changes what is given (NULL keeps the value): the secret, scope, limits, whether the account is
-- enabled (its user's Valid flag) and its lockout end; answers with the credential (no row for an
-- unknown client_id).
CREATE FUNCTION security.usp_clientcredentials_update(client_id uuid, client_secret text DEFAULT NULL, scope text DEFAULT NULL,
                                                      maxfailedloginattempts int DEFAULT NULL, tokenlifetimehours int DEFAULT NULL,
                                                      enabled boolean DEFAULT NULL, lockoutenddateutc timestamp DEFAULT NULL)
    RETURNS SETOF refcursor
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    result refcursor;
    uid uuid;
BEGIN
    UPDATE security.clientcredentials c SET
        client_secret = COALESCE(usp_clientcredentials_update.client_secret, c.client_secret),
        scope = COALESCE(usp_clientcredentials_update.scope, c.scope),
        maxfailedloginattempts = COALESCE(usp_clientcredentials_update.maxfailedloginattempts, c.maxfailedloginattempts),
        tokenlifetimehours = COALESCE(usp_clientcredentials_update.tokenlifetimehours, c.tokenlifetimehours),
        modifiedon = getutcdate()
    WHERE c.client_id = usp_clientcredentials_update.client_id
    RETURNING c.userid INTO uid;
    IF uid IS NOT NULL AND enabled IS NOT NULL THEN
        UPDATE security.users u SET valid = enabled, modifiedon = getutcdate() WHERE u.userid = uid;
    END IF;
    IF uid IS NOT NULL AND usp_clientcredentials_update.lockoutenddateutc IS NOT NULL THEN
        UPDATE dbo.aspnetusers a SET lockoutenddateutc = usp_clientcredentials_update.lockoutenddateutc WHERE a.id = uid;
    END IF;
    OPEN result FOR SELECT * FROM security.fn_clientcredentials() c WHERE c.userid = uid;
    RETURN NEXT result;
END
$$;

-- TOTP -----------------------------------------------------------------------------------------

-- Starts an enrollment (a new unverified secret replaces an unverified one); refused while the
-- user has a verified enrollment.
CREATE FUNCTION security.usp_mfa_totpadd(userid uuid, secret text, algorithm int)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    IF EXISTS (SELECT 1 FROM security.mfa_totpinfo t WHERE t.userid = usp_mfa_totpadd.userid AND t.isverified) THEN
        RETURN QUERY SELECT 'Error'::text, 'The user is already enrolled.'::text;
        RETURN;
    END IF;
    INSERT INTO security.mfa_totpinfo AS t (userid, secret, algorithm, codehashes, isverified, createdon, invalidattempts)
    VALUES (usp_mfa_totpadd.userid, usp_mfa_totpadd.secret, usp_mfa_totpadd.algorithm, NULL, false, getutcdate(), 0)
    ON CONFLICT (userid) DO UPDATE SET secret = excluded.secret, algorithm = excluded.algorithm, codehashes = NULL,
        isverified = false, createdon = excluded.createdon, invalidattempts = 0;
    RETURN QUERY SELECT 'INSERT'::text, ''::text;
END
$$;

-- 1 when the user has a verified enrollment, else 0.
CREATE FUNCTION security.usp_mfa_check_totp_enrollment(userid uuid)
    RETURNS TABLE (enrollments int)
    LANGUAGE sql STABLE
AS $$
    SELECT count(*)::int FROM security.mfa_totpinfo t WHERE t.userid = $1 AND t.isverified;
$$;

-- Changes what is given: the backup code hashes, the verified flag (a verified enrollment makes
-- TOTP the user's MFA method) and the count of invalid codes.
CREATE FUNCTION security.usp_mfa_update_totpinfo(userid uuid, codehashes text DEFAULT NULL, isverified boolean DEFAULT NULL,
                                                 invalidattempts int DEFAULT NULL)
    RETURNS void
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    UPDATE security.mfa_totpinfo t SET
        codehashes = COALESCE(usp_mfa_update_totpinfo.codehashes, t.codehashes),
        isverified = COALESCE(usp_mfa_update_totpinfo.isverified, t.isverified),
        invalidattempts = COALESCE(usp_mfa_update_totpinfo.invalidattempts, t.invalidattempts)
    WHERE t.userid = usp_mfa_update_totpinfo.userid;
    IF usp_mfa_update_totpinfo.isverified THEN
        UPDATE security.users u SET mfamethod = 1 WHERE u.userid = usp_mfa_update_totpinfo.userid;
    END IF;
END
$$;

CREATE FUNCTION security.usp_mfa_get_totpinfo(userid uuid)
    RETURNS TABLE (userid uuid, secret text, algorithm int, codehashes text, isverified boolean, createdon timestamp,
                   invalidattempts int)
    LANGUAGE sql STABLE
AS $$
    SELECT t.userid, t.secret, t.algorithm, t.codehashes, t.isverified, t.createdon, t.invalidattempts
    FROM security.mfa_totpinfo t WHERE t.userid = $1;
$$;

CREATE FUNCTION security.usp_mfa_delete_totpinfo(userid uuid)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM security.mfa_totpinfo t WHERE t.userid = $1;
    UPDATE security.users u SET mfamethod = 0 WHERE u.userid = $1;
$$;
