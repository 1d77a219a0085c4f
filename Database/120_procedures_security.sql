-- Users, sign-in, tokens and cookies, tenants, user groups, roles and certificates.
-- Add, edit and remove procedures answer with one row (DbReturn, Message): DbReturn is INSERT,
-- UPDATE, DELETE or Error (Message then says why; DbReturn's name, which it parses), as MeshDatabase.ProcessDbResult reads it.

-- Text dates from RolesRepository (its table type sends CreatedOn and ModifiedOn as strings).
CREATE FUNCTION security.fn_totimestamp(value text)
    RETURNS timestamp
    LANGUAGE plpgsql STABLE
AS $$
BEGIN
    RETURN NULLIF(btrim(value), '')::timestamp;
EXCEPTION WHEN others THEN
    RETURN NULL;
END
$$;

-- Sign-in ------------------------------------------------------------------------------------

-- The user's own and its ASP.NET Identity data, by name (names compare without case).
CREATE FUNCTION security.users_getuseraspinfobyname(username text)
    RETURNS TABLE (userid uuid, name varchar, valid boolean, passwordhash text, lockoutenabled boolean,
                   accessfailedcount int, lockoutenddateutc timestamp, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT u.userid, u.name, u.valid, a.passwordhash, a.lockoutenabled, a.accessfailedcount, a.lockoutenddateutc, u.tenantid
    FROM security.users u LEFT JOIN dbo.aspnetusers a ON a.id = u.userid
    WHERE lower(u.name) = lower($1);
$$;

-- Records a sign-in attempt: the user's Valid flag, its failure count and lockout end, and with
-- DoUserLogin its login status and ticket.
CREATE FUNCTION security.users_updateuseraspandinternalandlogin(
    userid uuid, valid boolean, accessfailedcount int, lockoutenddateutc timestamp,
    douserlogin boolean DEFAULT false, isloggedin boolean DEFAULT true, authticketid text DEFAULT NULL)
    RETURNS void
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    UPDATE security.users u SET valid = users_updateuseraspandinternalandlogin.valid
    WHERE u.userid = users_updateuseraspandinternalandlogin.userid;
    UPDATE dbo.aspnetusers a SET
        accessfailedcount = users_updateuseraspandinternalandlogin.accessfailedcount,
        lockoutenddateutc = users_updateuseraspandinternalandlogin.lockoutenddateutc
    WHERE a.id = users_updateuseraspandinternalandlogin.userid;
    IF douserlogin THEN
        PERFORM dbo.userlogininfo_setloginstatusbyuserid(users_updateuseraspandinternalandlogin.userid,
            users_updateuseraspandinternalandlogin.authticketid, users_updateuseraspandinternalandlogin.isloggedin);
    END IF;
END
$$;

CREATE FUNCTION dbo.userlogininfo_setloginstatusbyuserid(userid uuid, authticketid text DEFAULT NULL, isloggedin boolean DEFAULT true)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO dbo.userlogininfo AS l (userid, isloggedin, authticketid, lastlogin)
    VALUES ($1, COALESCE($3, false), $2, CASE WHEN $3 THEN getutcdate() END)
    ON CONFLICT (userid) DO UPDATE SET
        isloggedin = excluded.isloggedin,
        authticketid = excluded.authticketid,
        lastlogin = COALESCE(excluded.lastlogin, l.lastlogin);
$$;

CREATE FUNCTION dbo.aspnetusers_setpassword(username text, newpassword text, currenttimeutc timestamp DEFAULT NULL)
    RETURNS void
    LANGUAGE sql
AS $$
    UPDATE dbo.aspnetusers a SET passwordhash = $2, passwordchangedutc = COALESCE($3, getutcdate())
    WHERE lower(a.username) = lower($1);
$$;

CREATE FUNCTION dbo.usp_aspnetusers_selectusernamebyuserid(userid uuid)
    RETURNS TABLE (username varchar)
    LANGUAGE sql STABLE
AS $$
    SELECT COALESCE(a.username, u.name)::varchar
    FROM security.users u LEFT JOIN dbo.aspnetusers a ON a.id = u.userid
    WHERE u.userid = $1;
$$;

-- Creates or updates the root account (a global administrator: no tenant, created by the empty
-- Guid) with the given password hash and security stamp.
CREATE FUNCTION security.usp_addedituser_azurerootaccount(username text, hashedpassword text, securitystamp text)
    RETURNS void
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    uid uuid;
BEGIN
    SELECT u.userid INTO uid FROM security.users u WHERE lower(u.name) = lower(usp_addedituser_azurerootaccount.username);
    IF uid IS NULL THEN
        uid := gen_random_uuid();
        INSERT INTO security.users (userid, name, createdon, createdby, valid, tenantid)
        VALUES (uid, usp_addedituser_azurerootaccount.username, getutcdate(), '00000000-0000-0000-0000-000000000000', true, NULL);
    ELSE
        UPDATE security.users u SET valid = true, modifiedon = getutcdate() WHERE u.userid = uid;
    END IF;
    INSERT INTO dbo.aspnetusers AS a (id, username, email, passwordhash, securitystamp, lockoutenabled, accessfailedcount)
    VALUES (uid, usp_addedituser_azurerootaccount.username, usp_addedituser_azurerootaccount.username,
            usp_addedituser_azurerootaccount.hashedpassword, usp_addedituser_azurerootaccount.securitystamp, true, 0)
    ON CONFLICT (id) DO UPDATE SET passwordhash = excluded.passwordhash, securitystamp = excluded.securitystamp,
        accessfailedcount = 0, lockoutenddateutc = NULL;
    INSERT INTO security.usersinroles (userid, roleid, createdon, valid)
    SELECT uid, r.roleid, getutcdate(), true FROM security.roles r
    WHERE r.sys_role_id = 0 AND r.tenantid IS NULL
    ON CONFLICT DO NOTHING;
END
$$;

CREATE FUNCTION security.disallowedpassword_passwordexists(password text)
    RETURNS TABLE (password text)
    LANGUAGE sql STABLE
AS $$
    SELECT d.password FROM security.disallowedpassword d WHERE lower(d.password) = lower($1);
$$;

-- Ajax cookies: the user and the whole minutes left of a live cookie; expired cookies are
-- deleted.
CREATE FUNCTION dbo.securitycookies_checkanddelete(cookie text)
    RETURNS TABLE (userid uuid, minutesleft int)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    DELETE FROM dbo.securitycookies c WHERE c.expire < getutcdate();
    RETURN QUERY
        SELECT c.userid, floor(extract(epoch FROM (c.expire - getutcdate())) / 60)::int
        FROM dbo.securitycookies c WHERE c.cookie = securitycookies_checkanddelete.cookie;
END
$$;

CREATE FUNCTION dbo.securitycookies_refresh(cookie text, minutestoadd int)
    RETURNS void
    LANGUAGE sql
AS $$
    UPDATE dbo.securitycookies c SET expire = getutcdate() + make_interval(mins => $2) WHERE c.cookie = $1;
$$;

-- Access tokens --------------------------------------------------------------------------------

-- Without old_access_token_hash a token is added; with it, the token of that hash takes the new
-- hash and expiration date. Returns the token row (none when the old hash is unknown).
CREATE FUNCTION security.usp_jwtwhitelist_addedit(
    access_token_hash text, userid uuid DEFAULT NULL, originaltimestamp timestamp DEFAULT NULL,
    expirationdate timestamp DEFAULT NULL, maxexpirationdate timestamp DEFAULT NULL, cookie text DEFAULT NULL,
    old_access_token_hash text DEFAULT NULL)
    RETURNS TABLE (jwtkey int, access_token_hash varchar, userid uuid, originalissueddate timestamp,
                   expirationdate timestamp, maxexpirationdate timestamp, cookie varchar)
    LANGUAGE sql
AS $$
    WITH added AS (
        INSERT INTO security.jwtwhitelist AS j (access_token_hash, userid, originalissueddate, expirationdate, maxexpirationdate, cookie)
        SELECT $1, $2, COALESCE($3, getutcdate()), $4, COALESCE($5, $4), $6
        WHERE $7 IS NULL
        ON CONFLICT (access_token_hash) DO UPDATE SET expirationdate = excluded.expirationdate,
            maxexpirationdate = excluded.maxexpirationdate, cookie = excluded.cookie
        RETURNING j.jwtkey, j.access_token_hash, j.userid, j.originalissueddate, j.expirationdate, j.maxexpirationdate, j.cookie
    ), edited AS (
        UPDATE security.jwtwhitelist j SET
            access_token_hash = $1,
            expirationdate = LEAST(COALESCE($4, j.expirationdate), j.maxexpirationdate)
        WHERE $7 IS NOT NULL AND j.access_token_hash = $7
        RETURNING j.jwtkey, j.access_token_hash, j.userid, j.originalissueddate, j.expirationdate, j.maxexpirationdate, j.cookie
    )
    SELECT * FROM added UNION ALL SELECT * FROM edited;
$$;

-- The token by key, else by hash, else by ajax cookie (empty strings mean not given), with its
-- user's name and Valid flag.
CREATE FUNCTION security.usp_jwtwhitelist_gettokens(jwtkey bigint DEFAULT NULL, access_token_hash text DEFAULT '', ajaxcookie text DEFAULT '')
    RETURNS TABLE (jwtkey int, access_token_hash varchar, userid uuid, originalissueddate timestamp,
                   expirationdate timestamp, maxexpirationdate timestamp, cookie varchar, name varchar, valid boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT j.jwtkey, j.access_token_hash, j.userid, j.originalissueddate, j.expirationdate, j.maxexpirationdate,
           j.cookie, u.name, u.valid
    FROM security.jwtwhitelist j JOIN security.users u ON u.userid = j.userid
    WHERE CASE WHEN $1 IS NOT NULL THEN j.jwtkey = $1
               WHEN COALESCE($2, '') <> '' THEN j.access_token_hash = $2
               ELSE COALESCE($3, '') <> '' AND j.cookie = $3 END;
$$;

CREATE FUNCTION security.usp_jwtwhitelist_deletebytokenhash(access_token_hash text)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM security.jwtwhitelist j WHERE j.access_token_hash = $1;
$$;

-- Signs the user out everywhere but the given token (all its tokens when none is given).
CREATE FUNCTION security.usp_jwtwhitelist_deletebyuserid(userid uuid, access_token_hash text DEFAULT NULL)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM security.jwtwhitelist j WHERE j.userid = $1 AND ($2 IS NULL OR $2 = '' OR j.access_token_hash <> $2);
$$;

-- Tenants ---------------------------------------------------------------------------------------

CREATE FUNCTION security.tenants_addedit(tenantslist security.tenantlist_tvp[])
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    t security.tenantlist_tvp;
    result text := 'INSERT';
BEGIN
    FOREACH t IN ARRAY COALESCE(tenantslist, '{}') LOOP
        IF EXISTS (SELECT 1 FROM security.tenants x WHERE lower(x.name) = lower(t.name) AND x.tenantid <> t.tenantid) THEN
            RETURN QUERY SELECT 'Error'::text, format('A tenant named %s already exists.', t.name);
            RETURN;
        END IF;
        UPDATE security.tenants x SET name = t.name, description = COALESCE(t.description, ''),
            modifiedon = COALESCE(t.modifiedon, getutcdate()), modifiedby = t.modifiedby, valid = COALESCE(t.valid, x.valid)
        WHERE x.tenantid = t.tenantid;
        IF FOUND THEN
            result := 'UPDATE';
        ELSE
            INSERT INTO security.tenants (tenantid, name, description, createdon, createdby, modifiedon, modifiedby, valid)
            VALUES (t.tenantid, t.name, COALESCE(t.description, ''), COALESCE(t.createdon, getutcdate()), t.createdby,
                    t.modifiedon, t.modifiedby, COALESCE(t.valid, true));
            result := 'INSERT';
        END IF;
    END LOOP;
    RETURN QUERY SELECT result, ''::text;
END
$$;

CREATE FUNCTION security.tenants_gettenantbyid(tenantid uuid)
    RETURNS SETOF security.tenants
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.tenants t WHERE t.tenantid = $1;
$$;

CREATE FUNCTION security.tenants_gettenants()
    RETURNS SETOF security.tenants
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.tenants t ORDER BY t.name;
$$;

-- A tenant that still has users or endpoint groups is not removed.
CREATE FUNCTION security.tenants_removebyid(tenantid uuid)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM security.tenants t WHERE t.tenantid = tenants_removebyid.tenantid) THEN
        RETURN QUERY SELECT 'Error'::text, 'Tenant not found.'::text;
    ELSIF EXISTS (SELECT 1 FROM security.users u WHERE u.tenantid = tenants_removebyid.tenantid)
       OR EXISTS (SELECT 1 FROM dbo.meshs m WHERE m.tenantid = tenants_removebyid.tenantid) THEN
        RETURN QUERY SELECT 'Error'::text, 'The tenant still has users or endpoint groups.'::text;
    ELSE
        DELETE FROM security.usersingroups x WHERE x.groupid IN (SELECT g.groupid FROM security.groups g WHERE g.tenantid = tenants_removebyid.tenantid);
        DELETE FROM dbo.meshrights x WHERE x.groupid IN (SELECT g.groupid FROM security.groups g WHERE g.tenantid = tenants_removebyid.tenantid);
        DELETE FROM security.groups g WHERE g.tenantid = tenants_removebyid.tenantid;
        DELETE FROM security.certificates c WHERE c.tenantid = tenants_removebyid.tenantid;
        DELETE FROM security.rights r WHERE r.roleid IN (SELECT o.roleid FROM security.roles o WHERE o.tenantid = tenants_removebyid.tenantid);
        DELETE FROM security.roles o WHERE o.tenantid = tenants_removebyid.tenantid;
        DELETE FROM security.tenants t WHERE t.tenantid = tenants_removebyid.tenantid;
        RETURN QUERY SELECT 'DELETE'::text, ''::text;
    END IF;
END
$$;

-- Users ----------------------------------------------------------------------------------------

CREATE FUNCTION security.fn_users(tenantid uuid)
    RETURNS TABLE (userid uuid, name varchar, valid boolean, tenantid uuid, description text, mfamethod int,
                   adgroupid uuid, adgroupname varchar, createdon timestamp, createdby uuid, modifiedon timestamp,
                   modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT u.userid, u.name, u.valid, u.tenantid, u.description, u.mfamethod, u.adgroupid,
           (SELECT g.name FROM security.groups g WHERE g.adgroupid = u.adgroupid ORDER BY g.groupid LIMIT 1),
           u.createdon, u.createdby, u.modifiedon, u.modifiedby
    FROM security.users u
    WHERE $1 IS NULL OR u.tenantid = $1;
$$;

-- Adds or updates users (by UserId). A name another user has is refused.
CREATE FUNCTION security.users_addedit(userlist security.userlist_tvp[])
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    u security.userlist_tvp;
    result text := 'INSERT';
BEGIN
    FOREACH u IN ARRAY COALESCE(userlist, '{}') LOOP
        IF EXISTS (SELECT 1 FROM security.users x WHERE lower(x.name) = lower(u.name) AND x.userid <> u.userid) THEN
            RETURN QUERY SELECT 'Error'::text, format('A user named %s already exists.', u.name);
            RETURN;
        END IF;
        UPDATE security.users x SET name = u.name, modifiedon = COALESCE(u.modifiedon, getutcdate()),
            modifiedby = u.modifiedby, valid = COALESCE(u.valid, x.valid), tenantid = u.tenantid,
            description = u.description, adgroupid = u.adgroupid
        WHERE x.userid = u.userid;
        IF FOUND THEN
            UPDATE dbo.aspnetusers a SET username = u.name WHERE a.id = u.userid;
            result := 'UPDATE';
        ELSE
            INSERT INTO security.users (userid, name, createdon, createdby, modifiedon, modifiedby, valid, tenantid, description, adgroupid)
            VALUES (u.userid, u.name, COALESCE(u.createdon, getutcdate()), COALESCE(u.createdby, '00000000-0000-0000-0000-000000000000'),
                    u.modifiedon, u.modifiedby, COALESCE(u.valid, true), u.tenantid, u.description, u.adgroupid);
            result := 'INSERT';
        END IF;
    END LOOP;
    RETURN QUERY SELECT result, ''::text;
END
$$;

-- Guid.Empty asks for the users of every tenant.
CREATE FUNCTION security.users_gettenantusers(tenantid uuid)
    RETURNS TABLE (userid uuid, name varchar, valid boolean, tenantid uuid, description text, mfamethod int,
                   adgroupid uuid, adgroupname varchar, createdon timestamp, createdby uuid, modifiedon timestamp,
                   modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_users(NULLIF($1, '00000000-0000-0000-0000-000000000000')) u ORDER BY u.name;
$$;

CREATE FUNCTION security.users_getuserbyid(userid uuid, tenantid uuid DEFAULT NULL)
    RETURNS TABLE (userid uuid, name varchar, valid boolean, tenantid uuid, description text, mfamethod int,
                   adgroupid uuid, adgroupname varchar, createdon timestamp, createdby uuid, modifiedon timestamp,
                   modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_users($2) u WHERE u.userid = $1;
$$;

CREATE FUNCTION security.users_removebyid(userid uuid)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM security.users u WHERE u.userid = users_removebyid.userid) THEN
        RETURN QUERY SELECT 'Error'::text, 'User not found.'::text;
        RETURN;
    END IF;
    DELETE FROM security.usersingroups x WHERE x.userid = users_removebyid.userid;
    DELETE FROM security.usersinroles x WHERE x.userid = users_removebyid.userid;
    DELETE FROM security.jwtwhitelist x WHERE x.userid = users_removebyid.userid;
    DELETE FROM dbo.securitycookies x WHERE x.userid = users_removebyid.userid;
    DELETE FROM dbo.userlogininfo x WHERE x.userid = users_removebyid.userid;
    DELETE FROM dbo.aspnetusers x WHERE x.id = users_removebyid.userid;
    DELETE FROM security.users x WHERE x.userid = users_removebyid.userid;
    RETURN QUERY SELECT 'DELETE'::text, ''::text;
END
$$;

-- User groups ----------------------------------------------------------------------------------

CREATE FUNCTION security.fn_groups()
    RETURNS TABLE (groupid int, name varchar, tenantid uuid, description text, valid boolean, accessrights int,
                   adgroupid uuid, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT g.groupid, g.name, g.tenantid, g.description, g.valid, g.accessrights, g.adgroupid,
           g.createdon, g.createdby, g.modifiedon, g.modifiedby
    FROM security.groups g;
$$;

-- Adds (GroupId 0 or unknown) or updates groups. The second column is the group's id; a name
-- another group of the tenant has is refused.
CREATE FUNCTION security.groups_addedit(grouplist security.grouplist_tvp[])
    RETURNS TABLE (dbreturn text, outputvalue text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    g security.grouplist_tvp;
    result text := 'INSERT';
    id int;
BEGIN
    FOREACH g IN ARRAY COALESCE(grouplist, '{}') LOOP
        IF EXISTS (SELECT 1 FROM security.groups x
                   WHERE lower(x.name) = lower(g.name) AND x.tenantid = g.tenantid AND x.groupid <> COALESCE(g.groupid, 0)) THEN
            RETURN QUERY SELECT 'Error'::text, format('A user group named %s already exists.', g.name);
            RETURN;
        END IF;
        UPDATE security.groups x SET name = g.name, tenantid = g.tenantid, description = g.description,
            modifiedon = COALESCE(g.modifiedon, getutcdate()), modifiedby = g.modifiedby, valid = g.valid,
            accessrights = COALESCE(g.accessrights, x.accessrights), adgroupid = g.adgroupid
        WHERE x.groupid = g.groupid
        RETURNING x.groupid INTO id;
        IF FOUND THEN
            result := 'UPDATE';
        ELSE
            INSERT INTO security.groups (name, tenantid, description, createdon, createdby, modifiedon, modifiedby, valid, accessrights, adgroupid)
            VALUES (g.name, g.tenantid, g.description, COALESCE(g.createdon, getutcdate()),
                    COALESCE(g.createdby, '00000000-0000-0000-0000-000000000000'), g.modifiedon, g.modifiedby,
                    COALESCE(g.valid, true), COALESCE(g.accessrights, 0), g.adgroupid)
            RETURNING groupid INTO id;
            result := 'INSERT';
        END IF;
    END LOOP;
    RETURN QUERY SELECT result, id::text;
END
$$;

CREATE FUNCTION security.groups_getgroupbyid(groupid int)
    RETURNS TABLE (groupid int, name varchar, tenantid uuid, description text, valid boolean, accessrights int,
                   adgroupid uuid, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_groups() g WHERE g.groupid = $1;
$$;

CREATE FUNCTION security.groups_getgroupbynameandtenantid(name text, tenantid uuid)
    RETURNS TABLE (groupid int, name varchar, tenantid uuid, description text, valid boolean, accessrights int,
                   adgroupid uuid, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_groups() g WHERE lower(g.name) = lower($1) AND g.tenantid = $2;
$$;

-- Guid.Empty asks for the groups of every tenant.
CREATE FUNCTION security.groups_gettenantgroups(tenantid uuid)
    RETURNS TABLE (groupid int, name varchar, tenantid uuid, description text, valid boolean, accessrights int,
                   adgroupid uuid, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_groups() g
    WHERE $1 = '00000000-0000-0000-0000-000000000000' OR g.tenantid = $1
    ORDER BY g.name;
$$;

-- The groups of the endpoint group's tenant that hold rights on it.
CREATE FUNCTION security.groups_getgroupsbymesh(meshid bytea)
    RETURNS TABLE (groupid int, name varchar, tenantid uuid, description text, valid boolean, accessrights int,
                   adgroupid uuid, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid, meshid bytea)
    LANGUAGE sql STABLE
AS $$
    SELECT g.*, r.meshid FROM security.fn_groups() g
    JOIN dbo.meshrights r ON r.groupid = g.groupid AND r.valid
    JOIN dbo.meshs m ON m.meshid = r.meshid
    WHERE r.meshid = $1 AND (m.tenantid IS NULL OR g.tenantid = m.tenantid)
    ORDER BY g.name;
$$;

CREATE FUNCTION security.groups_removebyid(groupid int)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM security.groups g WHERE g.groupid = groups_removebyid.groupid) THEN
        RETURN QUERY SELECT 'Error'::text, 'User group not found.'::text;
        RETURN;
    END IF;
    DELETE FROM security.usersingroups x WHERE x.groupid = groups_removebyid.groupid;
    DELETE FROM dbo.meshrights x WHERE x.groupid = groups_removebyid.groupid;
    DELETE FROM security.groups x WHERE x.groupid = groups_removebyid.groupid;
    RETURN QUERY SELECT 'DELETE'::text, ''::text;
END
$$;

-- A user and a group of another tenant are not put together.
CREATE FUNCTION security.usersingroups_add(userid uuid, groupid int, currentuser uuid DEFAULT NULL, valid boolean DEFAULT true)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    usertenant uuid;
    grouptenant uuid;
BEGIN
    SELECT u.tenantid INTO usertenant FROM security.users u WHERE u.userid = usersingroups_add.userid;
    IF NOT FOUND THEN
        RETURN QUERY SELECT 'Error'::text, 'User not found.'::text;
        RETURN;
    END IF;
    SELECT g.tenantid INTO grouptenant FROM security.groups g WHERE g.groupid = usersingroups_add.groupid;
    IF NOT FOUND THEN
        RETURN QUERY SELECT 'Error'::text, 'User group not found.'::text;
        RETURN;
    END IF;
    IF usertenant IS NOT NULL AND usertenant <> grouptenant THEN
        RETURN QUERY SELECT 'Error'::text, 'The user and the user group belong to different tenants.'::text;
        RETURN;
    END IF;
    INSERT INTO security.usersingroups AS x (userid, groupid, createdon, createdby, valid)
    VALUES (usersingroups_add.userid, usersingroups_add.groupid, getutcdate(),
            COALESCE(usersingroups_add.currentuser, '00000000-0000-0000-0000-000000000000'), COALESCE(usersingroups_add.valid, true))
    ON CONFLICT (userid, groupid) DO UPDATE SET valid = excluded.valid;
    RETURN QUERY SELECT 'INSERT'::text, ''::text;
END
$$;

CREATE FUNCTION security.usersingroups_getusergroups(userid uuid)
    RETURNS TABLE (groupid int, name varchar, tenantid uuid, description text, valid boolean, accessrights int,
                   adgroupid uuid, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT g.* FROM security.fn_groups() g
    JOIN security.usersingroups x ON x.groupid = g.groupid AND x.valid
    WHERE x.userid = $1
    ORDER BY g.name;
$$;

CREATE FUNCTION security.usersingroups_getusersingroup(groupid int)
    RETURNS TABLE (userid uuid, name varchar, validuser boolean, tenantid uuid, description text,
                   createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT u.userid, u.name, u.valid, u.tenantid, u.description, u.createdon, u.createdby, u.modifiedon, u.modifiedby
    FROM security.users u
    JOIN security.usersingroups x ON x.userid = u.userid AND x.valid
    WHERE x.groupid = $1
    ORDER BY u.name;
$$;

CREATE FUNCTION security.usersingroups_removeuserfromgroup(groupid int, userid uuid)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    DELETE FROM security.usersingroups x
    WHERE x.groupid = usersingroups_removeuserfromgroup.groupid AND x.userid = usersingroups_removeuserfromgroup.userid;
    IF FOUND THEN
        RETURN QUERY SELECT 'DELETE'::text, ''::text;
    ELSE
        RETURN QUERY SELECT 'Error'::text, 'The user is not in the user group.'::text;
    END IF;
END
$$;

-- Roles ----------------------------------------------------------------------------------------

CREATE FUNCTION security.fn_roles()
    RETURNS TABLE (roleid int, name varchar, description text, valid boolean, tenantid uuid, sys_role_id dbo.tinyint,
                   readonly boolean, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT r.roleid, r.name, r.description, r.valid, r.tenantid, r.sys_role_id, r.readonly,
           r.createdon, r.createdby, r.modifiedon, r.modifiedby
    FROM security.roles r;
$$;

-- Adds (RoleId 0 or unknown) or updates roles; a read-only role is not changed.
CREATE FUNCTION security.roles_addedit(rolelist security.rolelist_tvp[])
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    r security.rolelist_tvp;
    result text := 'INSERT';
BEGIN
    FOREACH r IN ARRAY COALESCE(rolelist, '{}') LOOP
        IF EXISTS (SELECT 1 FROM security.roles x WHERE x.roleid = r.roleid AND x.readonly) THEN
            RETURN QUERY SELECT 'Error'::text, format('Role %s is read-only.', r.roleid);
            RETURN;
        END IF;
        UPDATE security.roles x SET name = r.name, description = COALESCE(r.description, ''),
            modifiedon = COALESCE(security.fn_totimestamp(r.modifiedon), getutcdate()), modifiedby = r.modifiedby,
            valid = COALESCE(r.valid, x.valid), tenantid = r.tenantid, sys_role_id = r.sys_role_id,
            readonly = COALESCE(r.readonly, false)
        WHERE x.roleid = r.roleid;
        IF FOUND THEN
            result := 'UPDATE';
        ELSE
            INSERT INTO security.roles (name, description, createdon, createdby, modifiedon, modifiedby, valid, tenantid, sys_role_id, readonly)
            VALUES (r.name, COALESCE(r.description, ''), COALESCE(security.fn_totimestamp(r.createdon), getutcdate()),
                    COALESCE(r.createdby, '00000000-0000-0000-0000-000000000000'), security.fn_totimestamp(r.modifiedon),
                    r.modifiedby, COALESCE(r.valid, true), r.tenantid, r.sys_role_id, COALESCE(r.readonly, false));
            result := 'INSERT';
        END IF;
    END LOOP;
    RETURN QUERY SELECT result, ''::text;
END
$$;

CREATE FUNCTION security.roles_getrolebyid(roleid int)
    RETURNS TABLE (roleid int, name varchar, description text, valid boolean, tenantid uuid, sys_role_id dbo.tinyint,
                   readonly boolean, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_roles() r WHERE r.roleid = $1;
$$;

CREATE FUNCTION security.roles_getroles()
    RETURNS TABLE (roleid int, name varchar, description text, valid boolean, tenantid uuid, sys_role_id dbo.tinyint,
                   readonly boolean, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_roles() r ORDER BY r.roleid;
$$;

CREATE FUNCTION security.roles_gettenantroles(tenantid uuid)
    RETURNS TABLE (roleid int, name varchar, description text, valid boolean, tenantid uuid, sys_role_id dbo.tinyint,
                   readonly boolean, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_roles() r WHERE r.tenantid = $1 ORDER BY r.roleid;
$$;

CREATE FUNCTION security.usp_roles_gettenantrolesbysysroleid(tenantid uuid, sysroleid int)
    RETURNS TABLE (roleid int, name varchar, description text, valid boolean, tenantid uuid, sys_role_id dbo.tinyint,
                   readonly boolean, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_roles() r WHERE r.tenantid IS NOT DISTINCT FROM $1 AND r.sys_role_id = $2 ORDER BY r.roleid;
$$;

-- A user holds one role: a valid pair takes the place of the user's other roles.
CREATE FUNCTION security.usersinroles_addedit(userid uuid, roleid int, valid boolean DEFAULT true)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM security.users u WHERE u.userid = usersinroles_addedit.userid) THEN
        RETURN QUERY SELECT 'Error'::text, 'User not found.'::text;
        RETURN;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM security.roles r WHERE r.roleid = usersinroles_addedit.roleid) THEN
        RETURN QUERY SELECT 'Error'::text, 'Role not found.'::text;
        RETURN;
    END IF;
    IF COALESCE(usersinroles_addedit.valid, true) THEN
        DELETE FROM security.usersinroles x
        WHERE x.userid = usersinroles_addedit.userid AND x.roleid <> usersinroles_addedit.roleid;
    END IF;
    UPDATE security.usersinroles x SET valid = COALESCE(usersinroles_addedit.valid, true)
    WHERE x.userid = usersinroles_addedit.userid AND x.roleid = usersinroles_addedit.roleid;
    IF FOUND THEN
        RETURN QUERY SELECT 'UPDATE'::text, ''::text;
        RETURN;
    END IF;
    INSERT INTO security.usersinroles (userid, roleid, createdon, valid)
    VALUES (usersinroles_addedit.userid, usersinroles_addedit.roleid, getutcdate(), COALESCE(usersinroles_addedit.valid, true));
    RETURN QUERY SELECT 'INSERT'::text, ''::text;
END
$$;

-- The user's roles; with a tenant, only that tenant's roles and the roles of no tenant.
CREATE FUNCTION security.usersinroles_gettenantrolesforuser(userid uuid, tenantid uuid DEFAULT NULL)
    RETURNS TABLE (roleid int, name varchar, description text, valid boolean, tenantid uuid, sys_role_id dbo.tinyint,
                   readonly boolean, createdon timestamp, createdby uuid, modifiedon timestamp, modifiedby uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT r.* FROM security.fn_roles() r
    JOIN security.usersinroles x ON x.roleid = r.roleid AND x.valid
    WHERE x.userid = $1 AND ($2 IS NULL OR r.tenantid IS NULL OR r.tenantid = $2)
    ORDER BY r.roleid;
$$;

-- Certificates --------------------------------------------------------------------------------

CREATE FUNCTION security.fn_certificates()
    RETURNS TABLE (certificateid int, name varchar, value text, valid boolean, createdon timestamp, createdby uuid,
                   modifiedon timestamp, modifiedby uuid, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT c.certificateid, c.name, c.value, c.valid, c.createdon, c.createdby, c.modifiedon, c.modifiedby, c.tenantid
    FROM security.certificates c;
$$;

-- Updates the certificate of that id (or of that name in the tenant), else adds it.
CREATE FUNCTION security.certificates_addedit(certificateid int, name text, value text, tenantid uuid,
                                              userid uuid DEFAULT NULL, valid boolean DEFAULT true)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    UPDATE security.certificates c SET name = certificates_addedit.name, value = certificates_addedit.value,
        modifiedon = getutcdate(), modifiedby = certificates_addedit.userid, valid = COALESCE(certificates_addedit.valid, c.valid)
    WHERE c.tenantid = certificates_addedit.tenantid
      AND (c.certificateid = certificates_addedit.certificateid
           OR (COALESCE(certificates_addedit.certificateid, 0) <= 0 AND lower(c.name) = lower(certificates_addedit.name)));
    IF FOUND THEN
        RETURN QUERY SELECT 'UPDATE'::text, ''::text;
        RETURN;
    END IF;
    INSERT INTO security.certificates (name, value, createdon, createdby, valid, tenantid)
    VALUES (certificates_addedit.name, certificates_addedit.value, getutcdate(),
            COALESCE(certificates_addedit.userid, '00000000-0000-0000-0000-000000000000'),
            COALESCE(certificates_addedit.valid, true), certificates_addedit.tenantid);
    RETURN QUERY SELECT 'INSERT'::text, ''::text;
END
$$;

CREATE FUNCTION security.certificates_removebyname(name text, tenantid uuid)
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    DELETE FROM security.certificates c
    WHERE lower(c.name) = lower(certificates_removebyname.name) AND c.tenantid = certificates_removebyname.tenantid;
    IF FOUND THEN
        RETURN QUERY SELECT 'DELETE'::text, ''::text;
    ELSE
        RETURN QUERY SELECT 'Error'::text, 'Certificate not found.'::text;
    END IF;
END
$$;

CREATE FUNCTION security.certificates_getcertificatebyname(name text, tenantid uuid)
    RETURNS TABLE (certificateid int, name varchar, value text, valid boolean, createdon timestamp, createdby uuid,
                   modifiedon timestamp, modifiedby uuid, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_certificates() c WHERE lower(c.name) = lower($1) AND c.tenantid = $2;
$$;

CREATE FUNCTION security.certificates_getcertificatesbytenantid(tenantid uuid)
    RETURNS TABLE (certificateid int, name varchar, value text, valid boolean, createdon timestamp, createdby uuid,
                   modifiedon timestamp, modifiedby uuid, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_certificates() c WHERE c.tenantid = $1 ORDER BY c.name;
$$;

CREATE FUNCTION security.certificates_getcertificatebyid(certificateid int)
    RETURNS TABLE (certificateid int, name varchar, value text, valid boolean, createdon timestamp, createdby uuid,
                   modifiedon timestamp, modifiedby uuid, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_certificates() c WHERE c.certificateid = $1;
$$;

CREATE FUNCTION security.usp_certificates_getcertificates()
    RETURNS TABLE (certificateid int, name varchar, value text, valid boolean, createdon timestamp, createdby uuid,
                   modifiedon timestamp, modifiedby uuid, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM security.fn_certificates() c ORDER BY c.tenantid, c.name;
$$;
