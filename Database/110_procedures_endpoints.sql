-- Endpoints, endpoint groups, links, rights and the audit logs.

-- The Guids of a list of domain entities (comma separated: the user, then the directory user and
-- groups it belongs to).
CREATE FUNCTION dbo.fn_entityids(domainentities text)
    RETURNS TABLE (id uuid)
    LANGUAGE sql IMMUTABLE
AS $$
    SELECT btrim(x)::uuid
    FROM regexp_split_to_table(COALESCE($1, ''), ',') x
    WHERE btrim(x) ~* '^\{?[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}\}?$';
$$;

-- The users a list of domain entities stands for: the user, and a user row with one of those
-- AdGroupIds.
CREATE FUNCTION dbo.fn_entityusers(domainentities text)
    RETURNS TABLE (userid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT u.userid FROM security.users u
    WHERE u.valid AND (u.userid IN (SELECT e.id FROM dbo.fn_entityids($1) e)
                       OR u.adgroupid IN (SELECT e.id FROM dbo.fn_entityids($1) e));
$$;

-- The user groups that a list of domain entities is a member of: the groups of its users, and a
-- group with one of its AdGroupIds.
CREATE FUNCTION dbo.fn_entitygroups(domainentities text)
    RETURNS TABLE (groupid int)
    LANGUAGE sql STABLE
AS $$
    SELECT g.groupid FROM security.groups g
    WHERE g.valid IS NOT FALSE
      AND (g.adgroupid IN (SELECT e.id FROM dbo.fn_entityids($1) e)
           OR g.groupid IN (SELECT uig.groupid FROM security.usersingroups uig
                            WHERE uig.valid AND uig.userid IN (SELECT e.userid FROM dbo.fn_entityusers($1) e)));
$$;

-- The endpoint groups the entities have rights on: the groups' MeshRights bits (AccessRights)
-- and the highest action their roles allow (AllowedAction). Without a user group, a tenant
-- administrator holds every right (EndpointGroupManager.AccessRightAllAccess) on the endpoint
-- groups of its tenant, and an endpoint groups creator on those it created (Meshs.CreatedBy).
CREATE FUNCTION dbo.fn_meshaccess(domainentities text)
    RETURNS TABLE (meshid bytea, accessrights int, allowedaction int)
    LANGUAGE sql STABLE
AS $$
    SELECT a.meshid, bit_or(a.accessrights)::int, COALESCE(max(a.allowedaction), 0)::int
    FROM (
        SELECT mr.meshid, g.accessrights, r.allowedaction
        FROM dbo.meshrights mr
        JOIN security.groups g ON g.groupid = mr.groupid
        LEFT JOIN security.rights r ON r.roleid = g.role_roleid AND r.valid
        WHERE mr.valid AND mr.groupid IN (SELECT e.groupid FROM dbo.fn_entitygroups($1) e)
        UNION ALL
        SELECT m.meshid, 1023, r.allowedaction
        FROM dbo.meshs m
        JOIN security.roles ro ON ro.tenantid = m.tenantid
        JOIN security.usersinroles x ON x.roleid = ro.roleid AND x.valid
        LEFT JOIN security.rights r ON r.roleid = ro.roleid AND r.valid
        WHERE x.userid IN (SELECT e.userid FROM dbo.fn_entityusers($1) e)
          AND (ro.sys_role_id = 1 OR (ro.sys_role_id = 3 AND m.createdby = x.userid))
    ) a
    GROUP BY a.meshid;
$$;

CREATE FUNCTION dbo.fn_meshnodecount(meshid bytea)
    RETURNS int
    LANGUAGE sql STABLE
AS $$
    SELECT count(*)::int FROM dbo.nodes n WHERE n.meshid = $1;
$$;

-- Audit logs -----------------------------------------------------------------------------------

CREATE FUNCTION dbo.usp_endpointhistory_add(
    "time" timestamp DEFAULT NULL, endpointid bytea DEFAULT NULL, message text DEFAULT NULL,
    source int DEFAULT NULL, entity uuid DEFAULT NULL, action int DEFAULT NULL, argument int DEFAULT NULL,
    argumentid bytea DEFAULT NULL, argextra text DEFAULT NULL, callername varchar DEFAULT NULL,
    tenantid uuid DEFAULT NULL, uri varchar DEFAULT NULL, resourcetype varchar DEFAULT NULL,
    resourcename varchar DEFAULT NULL, callerid uuid DEFAULT NULL, calleripaddress varchar DEFAULT NULL,
    calleruseragent varchar DEFAULT NULL, executiontime timestamp DEFAULT NULL, executionduration int DEFAULT NULL)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO dbo.endpointhistory (time, nodeid, message, source, entity, action, argument, argumentid, argextra,
        tenantid, uri, resourcetype, resourcename, callerid, callername, calleripaddress, calleruseragent,
        executiontime, executionduration)
    VALUES (COALESCE($1, getutcdate()), $2, $3, $4, $5, $6, COALESCE($7, 0), $8, $9,
        $11, $12, $13, $14, $15, $10, $16, $17, $18, $19);
$$;

CREATE FUNCTION dbo.usp_endpointshistory_add(endpointshistory dbo.nodehistorylist_tvp[])
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO dbo.endpointhistory (time, nodeid, message, source, entity, action, argument, argumentid, argextra,
        tenantid, uri, resourcetype, resourcename, callerid, callername, calleripaddress, calleruseragent,
        executiontime, executionduration)
    SELECT COALESCE(h.time, getutcdate()), h.nodeid, h.message, h.source, h.entity, h.action, COALESCE(h.argument, 0),
        h.argumentid, h.argextra, h.tenantid, h.uri, h.resourcetype, h.resourcename, h.callerid, h.callername,
        h.calleripaddress, h.calleruseragent, h.executiontime, h.executionduration
    FROM unnest($1) h;
$$;

CREATE FUNCTION dbo.serverevents_insert(
    source int DEFAULT 0, entity uuid DEFAULT NULL, action int DEFAULT 0, argument int DEFAULT 0,
    argumentid bytea DEFAULT NULL, argextra text DEFAULT NULL, tenantid uuid DEFAULT NULL,
    resourceid varchar DEFAULT NULL, resourcename varchar DEFAULT NULL, resourcetype varchar DEFAULT NULL,
    event text DEFAULT NULL, uri varchar DEFAULT NULL, callerid uuid DEFAULT NULL, callername varchar DEFAULT NULL,
    calleripaddress varchar DEFAULT NULL, calleruseragent varchar DEFAULT NULL,
    executiontime timestamp DEFAULT NULL, executionduration int DEFAULT NULL)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO dbo.serverevents (time, source, entity, action, argument, argumentid, argextra, tenantid,
        resourceid, resourcename, resourcetype, event, uri, callerid, callername, calleripaddress,
        calleruseragent, executiontime, executionduration)
    VALUES (getutcdate(), COALESCE($1, 0), $2, COALESCE($3, 0), COALESCE($4, 0), $5, $6, $7,
        $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18);
$$;

-- Clean-up (GeneralDbUtils.PerformCleanup); the retention period is in days.
CREATE FUNCTION dbo.usp_cleanupendpointhistory(retentionperiod int)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.endpointhistory h WHERE h.time < getutcdate() - make_interval(days => $1);
$$;

CREATE FUNCTION dbo.usp_cleanupserverevents(retentionperiod int)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.serverevents e WHERE e.time < getutcdate() - make_interval(days => $1);
$$;

-- The logout events the swarm server records (source SwarmServer, action Logout) are not kept.
CREATE FUNCTION dbo.usp_cleanupservereventsforswarmserverlogout()
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.serverevents e WHERE e.source = 2 AND e.action = 2;
$$;

-- Sessions that ended (any state after Connected) are dropped.
CREATE FUNCTION dbo.usp_cleanupusbrsessions()
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.usbrsession s WHERE s.state > 1;
$$;

-- Endpoints ----------------------------------------------------------------------------------

CREATE FUNCTION dbo.node_selectbasicinformation(nodeid bytea)
    RETURNS TABLE (nodeid bytea, meshid bytea, meshidentity int, meshdata bytea, meshserial int,
                   nodeserial int, nodedata bytea, computername varchar, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT n.nodeid, m.meshid, m.meshidentity, m.meshdata, m.meshserial, n.nodeserial, n.nodedata, n.computername, m.tenantid
    FROM dbo.nodes n JOIN dbo.meshs m ON m.meshid = n.meshid
    WHERE n.nodeid = $1;
$$;

-- Same as Node_SelectBasicInformation, also for a node whose endpoint group is gone, with the
-- power state, platform and brand the web API reads (WebTools.GetNodeInformationAndPower).
CREATE FUNCTION dbo.nodes_selectbasicinformationbynodeid(nodeid bytea)
    RETURNS TABLE (nodeid bytea, meshid bytea, meshidentity int, meshdata bytea, meshserial int,
                   nodeserial int, nodedata bytea, computername varchar, tenantid uuid, powerstate int,
                   powerstateupdate timestamp, platformtype smallint, brand smallint)
    LANGUAGE sql STABLE
AS $$
    SELECT n.nodeid, n.meshid, m.meshidentity, m.meshdata, m.meshserial, n.nodeserial, n.nodedata, n.computername, m.tenantid,
           n.powerstate, n.powerstateupdate, n.platformtype, (SELECT i.brand::smallint FROM dbo.intelamt i WHERE i.nodeid = n.nodeid)
    FROM dbo.nodes n LEFT JOIN dbo.meshs m ON m.meshid = n.meshid
    WHERE n.nodeid = $1;
$$;

CREATE FUNCTION dbo.usp_nodes_selecttenantbyendpointid(nodeid bytea)
    RETURNS TABLE (tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT m.tenantid FROM dbo.nodes n JOIN dbo.meshs m ON m.meshid = n.meshid WHERE n.nodeid = $1;
$$;

-- Removes an endpoint and everything stored about it, except its history.
CREATE FUNCTION dbo.node_deleteinformationfromsystem(endpointid bytea)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.peerlinks p WHERE p.nodeid = $1 OR p.leaderid = $1;
    DELETE FROM dbo.amtlinks a WHERE a.nodeid = $1;
    DELETE FROM dbo.amtcertmap c WHERE c.nodeid = $1;
    DELETE FROM dbo.intelamt i WHERE i.nodeid = $1;
    DELETE FROM dbo.intelamtsetup s WHERE s.nodeid = $1;
    DELETE FROM dbo.endpointconnectinfo e WHERE e.nodeid = $1;
    DELETE FROM manageability.amt8021xsetup_intelamtsetup x WHERE x.endpointid = $1;
    DELETE FROM dbo.previouslyprovisionedendpoint p WHERE p.endpointid = $1;
    DELETE FROM dbo.usbrsession u WHERE u.endpointid = $1;
    DELETE FROM dbo.nodes n WHERE n.nodeid = $1;
$$;

-- The other endpoints with the same hardware id (the endpoint itself first).
CREATE FUNCTION dbo.usp_getduplicatedendpointsbyhwid(nodeid bytea)
    RETURNS TABLE (nodeid bytea, hwid uuid, lastupdate timestamp)
    LANGUAGE sql STABLE
AS $$
    SELECT d.nodeid, d.hwid, COALESCE(d.lastupdate, d.updatetime, 'epoch'::timestamp)
    FROM dbo.nodes n JOIN dbo.nodes d ON d.hwid = n.hwid
    WHERE n.nodeid = $1
    ORDER BY (d.nodeid = $1) DESC, COALESCE(d.lastupdate, d.updatetime) DESC NULLS LAST;
$$;

-- Intel AMT facts. NULL arguments keep the stored value; so does the 4 byte -1 for the MAC
-- addresses and platform id.
CREATE FUNCTION dbo.usp_updateintelamt(
    endpointid bytea, version varchar DEFAULT NULL, provisioningmode int DEFAULT NULL,
    provisioningstate int DEFAULT NULL, hostmac bytea DEFAULT NULL, dedicatedmac bytea DEFAULT NULL,
    platformid bytea DEFAULT NULL, tlsenabled boolean DEFAULT NULL, emauser text DEFAULT NULL,
    adminuser text DEFAULT NULL, superuser text DEFAULT NULL, monitoruser text DEFAULT NULL,
    auditoruser text DEFAULT NULL, extrainfo text DEFAULT NULL)
    RETURNS TABLE (dbreturn int)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    keep bytea := '\xffffffff'::bytea;
BEGIN
    IF hostmac = keep THEN hostmac := NULL; END IF;
    IF dedicatedmac = keep THEN dedicatedmac := NULL; END IF;
    IF platformid = keep THEN platformid := NULL; END IF;
    UPDATE dbo.intelamt i SET
        version = COALESCE(usp_updateintelamt.version, i.version),
        provisioningmode = COALESCE(usp_updateintelamt.provisioningmode, i.provisioningmode),
        provisioningstate = COALESCE(usp_updateintelamt.provisioningstate, i.provisioningstate),
        hostmac = COALESCE(usp_updateintelamt.hostmac, i.hostmac),
        dedicatedmac = COALESCE(usp_updateintelamt.dedicatedmac, i.dedicatedmac),
        platformid = COALESCE(usp_updateintelamt.platformid, i.platformid),
        tlsenabled = COALESCE(usp_updateintelamt.tlsenabled, i.tlsenabled),
        emauser = COALESCE(usp_updateintelamt.emauser, i.emauser),
        adminuser = COALESCE(usp_updateintelamt.adminuser, i.adminuser),
        superuser = COALESCE(usp_updateintelamt.superuser, i.superuser),
        monitoruser = COALESCE(usp_updateintelamt.monitoruser, i.monitoruser),
        auditoruser = COALESCE(usp_updateintelamt.auditoruser, i.auditoruser),
        extrainfo = COALESCE(usp_updateintelamt.extrainfo, i.extrainfo),
        lastupdate = getutcdate()
    WHERE i.nodeid = usp_updateintelamt.endpointid;
    IF FOUND THEN
        RETURN QUERY SELECT 2;
        RETURN;
    END IF;
    INSERT INTO dbo.intelamt (nodeid, version, provisioningmode, provisioningstate, hostmac, dedicatedmac,
        platformid, tlsenabled, emauser, adminuser, superuser, monitoruser, auditoruser, extrainfo, lastupdate)
    VALUES (usp_updateintelamt.endpointid, usp_updateintelamt.version, usp_updateintelamt.provisioningmode,
        usp_updateintelamt.provisioningstate, usp_updateintelamt.hostmac, usp_updateintelamt.dedicatedmac,
        usp_updateintelamt.platformid, usp_updateintelamt.tlsenabled, usp_updateintelamt.emauser,
        usp_updateintelamt.adminuser, usp_updateintelamt.superuser, usp_updateintelamt.monitoruser,
        usp_updateintelamt.auditoruser, usp_updateintelamt.extrainfo, getutcdate());
    RETURN QUERY SELECT 1;
END
$$;

-- Column 5 is FwBuildNumber (MeshDatabase.GetIntelAMTFWBuildNumber reads it by position).
CREATE FUNCTION dbo.intelamt_selectmore(nodeid bytea)
    RETURNS TABLE (nodeid bytea, version varchar, provisioningmode smallint, provisioningstate smallint,
                   tlsenabled boolean, fwbuildnumber int, hostmac bytea, dedicatedmac bytea, platformid bytea,
                   extrainfo text, flags int, fqdn varchar, brand int, lastupdate timestamp)
    LANGUAGE sql STABLE
AS $$
    SELECT i.nodeid, i.version, i.provisioningmode, i.provisioningstate, i.tlsenabled, i.fwbuildnumber,
           i.hostmac, i.dedicatedmac, i.platformid, i.extrainfo, i.flags, i.fqdn, i.brand, i.lastupdate
    FROM dbo.intelamt i WHERE i.nodeid = $1;
$$;

-- Endpoint groups ----------------------------------------------------------------------------

CREATE FUNCTION dbo.mesh_getmeshbynodeid(nodeid bytea)
    RETURNS TABLE (meshid bytea, meshserial int, lastupdate timestamp, meshdata bytea, name text,
                   description text, version int, updatetime timestamp, meshidentity int, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT m.meshid, m.meshserial, m.lastupdate, m.meshdata, m.name, m.description, m.version, m.updatetime,
           m.meshidentity, m.tenantid
    FROM dbo.nodes n JOIN dbo.meshs m ON m.meshid = n.meshid
    WHERE n.nodeid = $1;
$$;

CREATE FUNCTION dbo.meshs_selectbymeshid(meshid bytea)
    RETURNS TABLE (meshid bytea, meshserial int, lastupdate timestamp, meshdata bytea, name text,
                   description text, version int, updatetime timestamp, meshidentity int, tenantid uuid)
    LANGUAGE sql STABLE
AS $$
    SELECT m.meshid, m.meshserial, m.lastupdate, m.meshdata, m.name, m.description, m.version, m.updatetime,
           m.meshidentity, m.tenantid
    FROM dbo.meshs m WHERE m.meshid = $1;
$$;

-- Adds an endpoint group in the creating user's tenant. An existing id is refused.
CREATE FUNCTION dbo.meshs_insert(meshid bytea, serial int, rawblock bytea DEFAULT NULL, policyname text DEFAULT NULL,
                                 createdby uuid DEFAULT NULL, description text DEFAULT '')
    RETURNS TABLE (dbreturn text, message text)
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
BEGIN
    IF EXISTS (SELECT 1 FROM dbo.meshs m WHERE m.meshid = meshs_insert.meshid) THEN
        RETURN QUERY SELECT 'Error'::text, 'An endpoint group with this id already exists.'::text;
        RETURN;
    END IF;
    INSERT INTO dbo.meshs (meshid, meshserial, lastupdate, meshdata, name, description, updatetime, tenantid, createdby)
    VALUES (meshs_insert.meshid, COALESCE(meshs_insert.serial, 0), getutcdate(), meshs_insert.rawblock,
            meshs_insert.policyname, COALESCE(meshs_insert.description, ''), getutcdate(),
            (SELECT u.tenantid FROM security.users u WHERE u.userid = meshs_insert.createdby), meshs_insert.createdby);
    RETURN QUERY SELECT 'INSERT'::text, ''::text;
END
$$;

-- Rights ---------------------------------------------------------------------------------------

-- Grants (Action true) or revokes (Action false) group IntValue's rights on endpoint group
-- BinaryValue. Answers with a row per right that changed: InsertedGroupId and InsertedMeshId for a
-- grant, DeletedGroupId and DeletedMeshId for a revocation (no row for a right already granted or
-- not held). A group or endpoint group that does not exist refuses the whole list (DbReturn Error).
CREATE FUNCTION dbo.meshrights_addremoveaccess(groupsaddremovelist security.addremovelist_tvp[], callinguser uuid)
    RETURNS SETOF refcursor
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    item security.addremovelist_tvp;
    result refcursor;
    actions text[] := '{}';
    groupids int[] := '{}';
    meshids bytea[] := '{}';
BEGIN
    FOREACH item IN ARRAY COALESCE(groupsaddremovelist, '{}') LOOP
        IF NOT EXISTS (SELECT 1 FROM security.groups g WHERE g.groupid = item.intvalue) THEN
            OPEN result FOR SELECT 'Error'::text AS dbreturn, format('User group %s does not exist.', item.intvalue) AS message;
            RETURN NEXT result;
            RETURN;
        END IF;
        IF NOT EXISTS (SELECT 1 FROM dbo.meshs m WHERE m.meshid = item.binaryvalue) THEN
            OPEN result FOR SELECT 'Error'::text AS dbreturn, 'Endpoint group does not exist.'::text AS message;
            RETURN NEXT result;
            RETURN;
        END IF;
    END LOOP;
    FOREACH item IN ARRAY COALESCE(groupsaddremovelist, '{}') LOOP
        IF item.action THEN
            INSERT INTO dbo.meshrights AS r (groupid, meshid, createdon, createdby, valid)
            VALUES (item.intvalue, item.binaryvalue, getutcdate(), callinguser, true)
            ON CONFLICT (groupid, meshid) DO UPDATE
                SET valid = true, modified = getutcdate(), modifiedby = excluded.createdby
                WHERE NOT r.valid;
        ELSE
            DELETE FROM dbo.meshrights r WHERE r.groupid = item.intvalue AND r.meshid = item.binaryvalue;
        END IF;
        IF FOUND THEN
            actions := actions || CASE WHEN item.action THEN 'INSERT' ELSE 'DELETE' END;
            groupids := groupids || item.intvalue;
            meshids := meshids || item.binaryvalue;
        END IF;
    END LOOP;
    OPEN result FOR
        SELECT c.action,
               CASE WHEN c.action = 'INSERT' THEN c.groupid END AS insertedgroupid,
               CASE WHEN c.action = 'INSERT' THEN c.meshid END AS insertedmeshid,
               CASE WHEN c.action = 'DELETE' THEN c.groupid END AS deletedgroupid,
               CASE WHEN c.action = 'DELETE' THEN c.meshid END AS deletedmeshid
        FROM unnest(actions, groupids, meshids) AS c(action, groupid, meshid);
    RETURN NEXT result;
END
$$;

CREATE FUNCTION dbo.meshrights_listbyuserid(userid uuid)
    RETURNS TABLE (meshid bytea, name text, nodecount int, accessrights int, allowedaction int)
    LANGUAGE sql STABLE
AS $$
    SELECT m.meshid, COALESCE(m.name, ''), dbo.fn_meshnodecount(m.meshid), a.accessrights, a.allowedaction
    FROM dbo.fn_meshaccess($1::text) a JOIN dbo.meshs m ON m.meshid = a.meshid
    ORDER BY m.meshidentity;
$$;

CREATE FUNCTION dbo.meshrights_listbyuseridandmeshid(userid uuid, meshid bytea)
    RETURNS TABLE (meshid bytea, name text, nodecount int, accessrights int, allowedaction int)
    LANGUAGE sql STABLE
AS $$
    SELECT m.meshid, COALESCE(m.name, ''), dbo.fn_meshnodecount(m.meshid), a.accessrights, a.allowedaction
    FROM dbo.fn_meshaccess($1::text) a JOIN dbo.meshs m ON m.meshid = a.meshid
    WHERE m.meshid = $2;
$$;

CREATE FUNCTION dbo.meshrights_listbydomainentities(domainentities text)
    RETURNS TABLE (meshid bytea, name text, nodecount int, accessrights int, allowedaction int)
    LANGUAGE sql STABLE
AS $$
    SELECT m.meshid, COALESCE(m.name, ''), dbo.fn_meshnodecount(m.meshid), a.accessrights, a.allowedaction
    FROM dbo.fn_meshaccess($1) a JOIN dbo.meshs m ON m.meshid = a.meshid
    ORDER BY m.meshidentity;
$$;

CREATE FUNCTION dbo.meshrights_selectbyuserandmeshid(meshid bytea, domainentities text)
    RETURNS TABLE (meshid bytea, accessrights int, allowedaction int)
    LANGUAGE sql STABLE
AS $$
    SELECT a.meshid, a.accessrights, a.allowedaction FROM dbo.fn_meshaccess($2) a WHERE a.meshid = $1;
$$;

CREATE FUNCTION dbo.meshrights_getnodepermissionsbyuseridandnodeid(userid uuid, nodeid bytea)
    RETURNS TABLE (meshid bytea, name text, nodecount int, accessrights int, allowedaction int)
    LANGUAGE sql STABLE
AS $$
    SELECT m.meshid, COALESCE(m.name, ''), dbo.fn_meshnodecount(m.meshid), a.accessrights, a.allowedaction
    FROM dbo.nodes n
    JOIN dbo.meshs m ON m.meshid = n.meshid
    JOIN dbo.fn_meshaccess($1::text) a ON a.meshid = m.meshid
    WHERE n.nodeid = $2;
$$;

CREATE FUNCTION dbo.meshrights_getnodepermissionsbydomainentitiesandnodeid(nodeid bytea, domainentities text)
    RETURNS TABLE (meshid bytea, name text, nodecount int, accessrights int, allowedaction int)
    LANGUAGE sql STABLE
AS $$
    SELECT m.meshid, COALESCE(m.name, ''), dbo.fn_meshnodecount(m.meshid), a.accessrights, a.allowedaction
    FROM dbo.nodes n
    JOIN dbo.meshs m ON m.meshid = n.meshid
    JOIN dbo.fn_meshaccess($2) a ON a.meshid = m.meshid
    WHERE n.nodeid = $1;
$$;

-- Links ----------------------------------------------------------------------------------------

-- True when the user may reach the node: it holds rights on the node's endpoint group.
CREATE FUNCTION dbo.fn_usercanreachnode(userid uuid, nodeid bytea)
    RETURNS boolean
    LANGUAGE sql STABLE
AS $$
    SELECT EXISTS (SELECT 1 FROM dbo.nodes n JOIN dbo.fn_meshaccess($1::text) a ON a.meshid = n.meshid
                   WHERE n.nodeid = $2);
$$;

-- The swarm server of a peer (another endpoint) that sees the target, or of its own direct link to
-- the target's Intel AMT (no leader): the links of type 100, not the target's own agent link.
CREATE FUNCTION dbo.meshrights_selecttoppeerlinkbyuseridandnotnodeid(nodeid bytea, userid uuid, newschema boolean DEFAULT true)
    RETURNS TABLE (server int)
    LANGUAGE sql STABLE
AS $$
    SELECT p.serverid FROM dbo.peerlinks p
    WHERE p.nodeid = $1 AND p.type = 100 AND dbo.fn_usercanreachnode($2, $1)
    ORDER BY p.lastcontact DESC NULLS LAST
    LIMIT 1;
$$;

-- The swarm server the target is connected to, or else one of a peer that sees it.
CREATE FUNCTION dbo.meshrights_selecttoppeerlinkbyuseridandtargetnodeid(nodeid bytea, userid uuid, newschema boolean DEFAULT true)
    RETURNS TABLE (server int)
    LANGUAGE sql STABLE
AS $$
    SELECT p.serverid FROM dbo.peerlinks p
    WHERE p.nodeid = $1 AND dbo.fn_usercanreachnode($2, $1)
    ORDER BY (p.leaderid IS NULL) DESC, p.lastcontact DESC NULLS LAST
    LIMIT 1;
$$;

-- The swarm server the target itself is connected to.
CREATE FUNCTION dbo.meshrights_selecttoppeerlinkbyexactswarmserver(nodeid bytea, userid uuid, newschema boolean DEFAULT true)
    RETURNS TABLE (server int)
    LANGUAGE sql STABLE
AS $$
    SELECT p.serverid FROM dbo.peerlinks p
    WHERE p.nodeid = $1 AND p.leaderid IS NULL AND p.type = 10 AND dbo.fn_usercanreachnode($2, $1)
    ORDER BY p.lastcontact DESC NULLS LAST
    LIMIT 1;
$$;

CREATE FUNCTION dbo.meshrights_selecttoppeerlinkbyuseridandnodeid(nodeid bytea, userid uuid)
    RETURNS TABLE (server int)
    LANGUAGE sql STABLE
AS $$
    SELECT p.serverid FROM dbo.peerlinks p
    WHERE p.nodeid = $1 AND p.leaderid IS NULL AND p.type = 10 AND dbo.fn_usercanreachnode($2, $1)
    ORDER BY p.lastcontact DESC NULLS LAST
    LIMIT 1;
$$;

-- The target's links on one swarm server (only the first with Top).
CREATE FUNCTION dbo.meshrights_selecttoppeerlinkbyuseridandnodeidandserverid(nodeid bytea, userid uuid, serverid int, top boolean DEFAULT true)
    RETURNS TABLE (server int, nodeid bytea, leaderid bytea, type int, state int, powerstate int, address varchar)
    LANGUAGE sql STABLE
AS $$
    SELECT p.serverid, p.nodeid, p.leaderid, p.type, p.state, p.powerstate, p.address FROM dbo.peerlinks p
    WHERE p.nodeid = $1 AND p.serverid = $3 AND dbo.fn_usercanreachnode($2, $1)
    ORDER BY (p.leaderid IS NULL) DESC, p.lastcontact DESC NULLS LAST
    LIMIT CASE WHEN $4 THEN 1 END;
$$;

-- The connected endpoints (leaders) the user may use.
CREATE FUNCTION dbo.peerlinks_selectleaders(userid uuid)
    RETURNS TABLE (nodeid bytea, server int)
    LANGUAGE sql STABLE
AS $$
    SELECT DISTINCT ON (p.nodeid) p.nodeid, p.serverid FROM dbo.peerlinks p
    JOIN dbo.nodes n ON n.nodeid = p.nodeid
    JOIN dbo.fn_meshaccess($1::text) a ON a.meshid = n.meshid
    WHERE p.leaderid IS NULL AND p.type = 10
    ORDER BY p.nodeid, p.lastcontact DESC NULLS LAST;
$$;

CREATE FUNCTION dbo.peerlinks_selectcountbynodeidandtypewithaddress(nodeid bytea, type int)
    RETURNS TABLE (count int)
    LANGUAGE sql STABLE
AS $$
    SELECT count(*)::int FROM dbo.peerlinks p WHERE p.nodeid = $1 AND p.type = $2 AND p.address IS NOT NULL;
$$;

CREATE FUNCTION dbo.peerlinks_selectcountbynodeidandtypeandpowerstate(nodeid bytea, type int, powerstate int)
    RETURNS TABLE (count int)
    LANGUAGE sql STABLE
AS $$
    SELECT count(*)::int FROM dbo.peerlinks p WHERE p.nodeid = $1 AND p.type = $2 AND p.powerstate = $3;
$$;

CREATE FUNCTION dbo.amtlinks_selecttopcerthash(nodeid bytea)
    RETURNS TABLE (certhash bytea)
    LANGUAGE sql STABLE
AS $$
    SELECT a.certhash FROM dbo.amtlinks a WHERE a.nodeid = $1 LIMIT 1;
$$;

-- The CIRA connection of the endpoint's Intel AMT to a swarm server.
CREATE FUNCTION dbo.amtlinks_checkciraconnectiontoparent(nodeid bytea)
    RETURNS TABLE (server int, port int, address varchar)
    LANGUAGE sql STABLE
AS $$
    SELECT a.server, a.port, a.address FROM dbo.amtlinks a WHERE a.nodeid = $1 AND a.server IS NOT NULL;
$$;

-- Endpoint lists for the web console -----------------------------------------------------------

CREATE FUNCTION dbo.usp_getendpointlist(domainentities text)
    RETURNS TABLE (meshid text, name text, nodeid text, lastupdate timestamp, computername varchar,
                   platformtype smallint, powerstate int, nodeidentity int, agentversion int, agentidentifier int,
                   powerstateupdate timestamp, connectionstate int, meversion varchar, mefwbuildnumber int,
                   provisioningmode smallint, provisioningstate smallint, amtcontrolmode int, amtlinkscount int,
                   fqdn varchar, brand int)
    LANGUAGE sql STABLE
AS $$
    SELECT upper(encode(m.meshid, 'hex')), COALESCE(m.name, ''), upper(encode(n.nodeid, 'hex')), n.updatetime,
           COALESCE(n.computername, ''), n.platformtype, n.powerstate, n.nodeidentity,
           COALESCE(n.agentversion, 0), COALESCE(n.agentidentifier, 0), n.powerstateupdate,
           (SELECT count(*)::int FROM dbo.peerlinks p WHERE p.nodeid = n.nodeid AND p.type = 10),
           i.version, i.fwbuildnumber, i.provisioningmode, i.provisioningstate, i.flags,
           (SELECT count(*)::int FROM dbo.amtlinks l WHERE l.nodeid = n.nodeid),
           COALESCE(i.fqdn, n.hostname), i.brand
    FROM dbo.fn_meshaccess($1) a
    JOIN dbo.meshs m ON m.meshid = a.meshid
    JOIN dbo.nodes n ON n.meshid = m.meshid
    LEFT JOIN dbo.intelamt i ON i.nodeid = n.nodeid
    ORDER BY n.nodeidentity;
$$;

CREATE FUNCTION dbo.usp_getendpointcount(domainentities text)
    RETURNS TABLE (endpointscount int, provisionedendpointscount int)
    LANGUAGE sql STABLE
AS $$
    SELECT count(*)::int, count(*) FILTER (WHERE i.provisioningstate = 2)::int
    FROM dbo.fn_meshaccess($1) a
    JOIN dbo.nodes n ON n.meshid = a.meshid
    LEFT JOIN dbo.intelamt i ON i.nodeid = n.nodeid;
$$;
