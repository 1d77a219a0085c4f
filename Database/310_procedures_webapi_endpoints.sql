-- The web API's endpoint and endpoint group reads, its audit log and its server settings writes.

-- Endpoint groups ------------------------------------------------------------------------------

-- Removes the endpoint group with its rights and setup record; one row per group removed, so the
-- caller's row count is 0 for an unknown group.
CREATE FUNCTION dbo.meshs_deletebymeshid(meshid bytea)
    RETURNS TABLE (meshid bytea)
    LANGUAGE sql
AS $$
    WITH rights AS (DELETE FROM dbo.meshrights r WHERE r.meshid = $1),
         setups AS (DELETE FROM dbo.intelamtsetup s WHERE s.nodeid = $1)
    DELETE FROM dbo.meshs m WHERE m.meshid = $1 RETURNING m.meshid;
$$;

-- Endpoints ------------------------------------------------------------------------------------

-- The computer names of the endpoints, in the order of the list.
CREATE FUNCTION dbo.nodes_selectname(nodeidlist dbo.varbinarylist_tvp[])
    RETURNS TABLE (computername varchar)
    LANGUAGE sql STABLE
AS $$
    SELECT n.computername FROM unnest($1) WITH ORDINALITY l (value, position)
    JOIN dbo.nodes n ON n.nodeid = l.value
    ORDER BY l.position;
$$;

-- The endpoints the domain entities can reach (in one endpoint group when it is given), with their
-- connection counts: ServerConnectionState the agent's own links (PeerLinks type 10),
-- CiraConnectionState the Intel AMT CIRA links (20), NeighborsCount the peers that see it (100).
CREATE FUNCTION dbo.fn_endpointdetails(domainentities text)
    RETURNS TABLE (nodeid bytea, meshid bytea, meshdata bytea, nodedata bytea, computername varchar,
                   platformtype smallint, powerstate int, powerstateupdate timestamp, lastupdate timestamp,
                   nodeidentity int, agentversion int, agentidentifier int, brand smallint, meversion varchar,
                   fwbuildnumber int, provisioningmode smallint, provisioningstate smallint, amtcontrolmode int,
                   serverconnectionstate int, ciraconnectionstate int, neighborscount int)
    LANGUAGE sql STABLE
AS $$
    SELECT n.nodeid, m.meshid, m.meshdata, n.nodedata, COALESCE(n.computername, ''), n.platformtype, n.powerstate,
           n.powerstateupdate, n.updatetime, n.nodeidentity, n.agentversion, n.agentidentifier, i.brand::smallint,
           i.version, i.fwbuildnumber, i.provisioningmode, i.provisioningstate, i.flags,
           (SELECT count(*)::int FROM dbo.peerlinks p WHERE p.nodeid = n.nodeid AND p.type = 10),
           (SELECT count(*)::int FROM dbo.peerlinks p WHERE p.nodeid = n.nodeid AND p.type = 20),
           (SELECT count(*)::int FROM dbo.peerlinks p WHERE p.nodeid = n.nodeid AND p.type = 100)
    FROM dbo.fn_meshaccess($1) a
    JOIN dbo.meshs m ON m.meshid = a.meshid
    JOIN dbo.nodes n ON n.meshid = m.meshid
    LEFT JOIN dbo.intelamt i ON i.nodeid = n.nodeid;
$$;

CREATE FUNCTION dbo.nodes_selectdetailedinformationbydomain(domainentities text, endpointgroupid bytea DEFAULT NULL)
    RETURNS TABLE (nodeid bytea, meshid bytea, meshdata bytea, nodedata bytea, computername varchar,
                   platformtype smallint, powerstate int, powerstateupdate timestamp, lastupdate timestamp,
                   nodeidentity int, agentversion int, agentidentifier int, brand smallint, meversion varchar,
                   fwbuildnumber int, provisioningmode smallint, provisioningstate smallint, amtcontrolmode int,
                   serverconnectionstate int, ciraconnectionstate int, neighborscount int)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_endpointdetails($1) e WHERE $2 IS NULL OR e.meshid = $2 ORDER BY e.nodeidentity;
$$;

-- One row per requested endpoint, NodeID in hex. Status is the web API's EndpointOpStatus:
-- 11 Success (with the endpoint's details), 1 UserNotAssociatedToEndpointError (the endpoint
-- exists but the entities cannot reach it), 3 EndpointNotFoundError.
CREATE FUNCTION dbo.usp_getendpointlistbyid(domainentities text, endpointids dbo.varbinarylist_tvp[])
    RETURNS TABLE (status int, nodeid text, meshid bytea, meshdata bytea, nodedata bytea, computername varchar,
                   platformtype smallint, powerstate int, powerstateupdate timestamp, lastupdate timestamp,
                   nodeidentity int, agentversion int, agentidentifier int, brand smallint, meversion varchar,
                   fwbuildnumber int, provisioningmode smallint, provisioningstate smallint, amtcontrolmode int,
                   serverconnectionstate int, ciraconnectionstate int, neighborscount int)
    LANGUAGE sql STABLE
AS $$
    SELECT CASE WHEN e.nodeid IS NOT NULL THEN 11 WHEN n.nodeid IS NOT NULL THEN 1 ELSE 3 END,
           upper(encode(l.value, 'hex')), e.meshid, e.meshdata, e.nodedata, e.computername, e.platformtype, e.powerstate,
           e.powerstateupdate, e.lastupdate, e.nodeidentity, e.agentversion, e.agentidentifier, e.brand, e.meversion,
           e.fwbuildnumber, e.provisioningmode, e.provisioningstate, e.amtcontrolmode, e.serverconnectionstate,
           e.ciraconnectionstate, e.neighborscount
    FROM unnest($2) WITH ORDINALITY l (value, position)
    LEFT JOIN dbo.nodes n ON n.nodeid = l.value
    LEFT JOIN dbo.fn_endpointdetails($1) e ON e.nodeid = l.value
    ORDER BY l.position;
$$;

-- Audit log ------------------------------------------------------------------------------------

-- The server events of an endpoint (the events whose argument is its id), newest first.
CREATE FUNCTION dbo.serverevents_selectnodelog(nodeid bytea)
    RETURNS SETOF dbo.serverevents
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.serverevents e WHERE e.argumentid = $1 ORDER BY e.time DESC;
$$;

-- The audit events that pass every filter given: names by part (without case), the tenant, the
-- caller, the time range and the source (0 for every source). Newest first.
CREATE FUNCTION dbo.usp_getauditevents(resourcename text DEFAULT NULL, resourceid text DEFAULT NULL,
                                       callerid uuid DEFAULT NULL, callername text DEFAULT NULL,
                                       startdate timestamp DEFAULT NULL, enddate timestamp DEFAULT NULL,
                                       tenantid uuid DEFAULT NULL, sourceid int DEFAULT 0)
    RETURNS TABLE (id uuid, "time" timestamp, source int, action int, argument int, entity uuid, tenantid uuid,
                   uri varchar, resourceid varchar, resourcetype varchar, resourcename varchar, callerid uuid,
                   callername varchar, calleripaddress varchar, calleruseragent varchar, event text,
                   executiontime timestamp, executionduration int)
    LANGUAGE sql STABLE
AS $$
    SELECT e.id, e.time, e.source, e.action, e.argument, e.entity, e.tenantid, e.uri, e.resourceid, e.resourcetype,
           e.resourcename, e.callerid, e.callername, e.calleripaddress, e.calleruseragent, e.event, e.executiontime,
           e.executionduration
    FROM dbo.serverevents e
    WHERE ($1 IS NULL OR strpos(lower(e.resourcename), lower($1)) > 0)
      AND ($2 IS NULL OR strpos(lower(e.resourceid), lower($2)) > 0)
      AND ($3 IS NULL OR e.callerid = $3)
      AND ($4 IS NULL OR strpos(lower(e.callername), lower($4)) > 0)
      AND ($5 IS NULL OR e.time >= $5)
      AND ($6 IS NULL OR e.time <= $6)
      AND ($7 IS NULL OR e.tenantid = $7)
      AND (COALESCE($8, 0) = 0 OR e.source = $8)
    ORDER BY e.time DESC;
$$;

-- Server settings ------------------------------------------------------------------------------

CREATE FUNCTION dbo.serversettings_deletebynameandtype(name varchar, type int)
    RETURNS void
    LANGUAGE sql
AS $$
    DELETE FROM dbo.serversettings s WHERE s.name = $1 AND s.type = $2;
$$;

CREATE FUNCTION dbo.serversettings_insert(name varchar, type int, value text DEFAULT NULL, valueint int DEFAULT NULL)
    RETURNS void
    LANGUAGE sql
AS $$
    INSERT INTO dbo.serversettings (name, type, value, valueint, lastmodified) VALUES ($1, $2, $3, $4, getutcdate());
$$;
