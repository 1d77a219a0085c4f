-- Table types of the web API's table-valued parameters.

-- A list of Guids (column Value): AdGroups_HandleUserMembership's directory groups.
CREATE TYPE dbo.uniqueidentifierlist_tvp AS (
    value uuid
);

-- A list of binary ids (one byte[] column): the endpoint ids of Nodes_SelectName and
-- USP_GetEndpointListById, which the callers send without a type name.
CREATE TYPE dbo.varbinarylist_tvp AS (
    value bytea
);
