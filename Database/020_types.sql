-- Table types of the table-valued parameters. A TVP arrives as an array of the composite type of
-- the same name; fields are in the order the callers send the columns.

-- MeshDatabase.NodeHistoryTableRow (fields in declaration order).
CREATE TYPE dbo.nodehistorylist_tvp AS (
    nodeid bytea,
    time timestamp,
    message text,
    source int,
    entity uuid,
    action int,
    argument int,
    argumentid bytea,
    argextra text,
    tenantid uuid,
    uri varchar(256),
    resourcetype varchar(64),
    resourcename varchar(128),
    callerid uuid,
    callername varchar(128),
    calleripaddress varchar(64),
    calleruseragent varchar(128),
    executiontime timestamp,
    executionduration int
);

-- A list of ints (column Value).
CREATE TYPE dbo.integerlist_tvp AS (
    value int
);

-- TableTypes.AddRemoveItem: IntValue the group id, BinaryValue the endpoint group id, Action
-- true to grant and false to revoke.
CREATE TYPE security.addremovelist_tvp AS (
    intvalue int,
    stringvalue text,
    binaryvalue bytea,
    action boolean
);

CREATE TYPE security.tenantlist_tvp AS (
    tenantid uuid,
    name varchar(450),
    description text,
    createdon timestamp,
    createdby uuid,
    modifiedon timestamp,
    modifiedby uuid,
    valid boolean
);

CREATE TYPE security.userlist_tvp AS (
    userid uuid,
    name varchar(434),
    createdon timestamp,
    createdby uuid,
    modifiedon timestamp,
    modifiedby uuid,
    valid boolean,
    tenantid uuid,
    description text,
    adgroupid uuid
);

CREATE TYPE security.grouplist_tvp AS (
    groupid int,
    name varchar(434),
    tenantid uuid,
    description text,
    createdon timestamp,
    createdby uuid,
    modifiedon timestamp,
    modifiedby uuid,
    valid boolean,
    accessrights int,
    adgroupid uuid
);

-- RolesRepository sends CreatedOn and ModifiedOn as text.
CREATE TYPE security.rolelist_tvp AS (
    roleid int,
    name varchar(434),
    description text,
    createdon text,
    createdby uuid,
    modifiedon text,
    modifiedby uuid,
    valid boolean,
    tenantid uuid,
    sys_role_id dbo.tinyint,
    readonly boolean
);
