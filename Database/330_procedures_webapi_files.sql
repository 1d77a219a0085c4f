-- The web API's uploads: resumable uploads in progress and USB redirection images of a tenant.

-- Resumable uploads ----------------------------------------------------------------------------

-- The servers' select (130_procedures_amt.sql) answers with the upload's columns the web API
-- reads as well.
DROP FUNCTION dbo.usp_resumableupload_selectbytenantid(uuid);
CREATE FUNCTION dbo.usp_resumableupload_selectbytenantid(tenantid uuid)
    RETURNS TABLE (resumableid uuid, filename text, created timestamp, tenantid uuid, filetype int, description text,
                   filesize bigint, uploadedby uuid, enforcesecureboot boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT r.resumableid, r.filename, r.created, r.tenantid, r.filetype, r.description, r.filesize, r.uploadedby,
           r.enforcesecureboot
    FROM dbo.resumableupload r WHERE r.tenantid = $1 ORDER BY r.created;
$$;

-- Records the first chunk of an upload and answers with the stored row.
CREATE FUNCTION dbo.usp_resumableupload_insert(resumableid uuid, filename text, filetype int, description text DEFAULT NULL,
                                               filesize bigint DEFAULT 0, uploadedby uuid DEFAULT NULL,
                                               tenantid uuid DEFAULT NULL, enforcesecureboot boolean DEFAULT false)
    RETURNS TABLE (resumableid uuid, filename text, created timestamp, tenantid uuid, filetype int, description text,
                   filesize bigint, uploadedby uuid, enforcesecureboot boolean)
    LANGUAGE sql
AS $$
    INSERT INTO dbo.resumableupload AS r (resumableid, filename, filetype, description, filesize, uploadedby, tenantid,
                                          enforcesecureboot, created)
    VALUES ($1, $2, $3, $4, COALESCE($5, 0), $6, $7, COALESCE($8, false), getutcdate())
    RETURNING r.resumableid, r.filename, r.created, r.tenantid, r.filetype, r.description, r.filesize, r.uploadedby,
              r.enforcesecureboot;
$$;

CREATE FUNCTION dbo.usp_resumableupload_selectbyresumableid(resumableid uuid)
    RETURNS TABLE (resumableid uuid, filename text, created timestamp, tenantid uuid, filetype int, description text,
                   filesize bigint, uploadedby uuid, enforcesecureboot boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT r.resumableid, r.filename, r.created, r.tenantid, r.filetype, r.description, r.filesize, r.uploadedby,
           r.enforcesecureboot
    FROM dbo.resumableupload r WHERE r.resumableid = $1;
$$;

-- The bytes the tenant's uploads of that file type will take.
CREATE FUNCTION dbo.usp_getresumableuploadbytesbytenantid(tenantid uuid, filetype int DEFAULT NULL)
    RETURNS TABLE (storageused bigint)
    LANGUAGE sql STABLE
AS $$
    SELECT sum(r.filesize)::bigint FROM dbo.resumableupload r WHERE r.tenantid = $1 AND ($2 IS NULL OR r.filetype = $2);
$$;

-- USB redirection images -----------------------------------------------------------------------

CREATE FUNCTION dbo.fn_usbrimages()
    RETURNS TABLE (usbrimageid int, filename text, description text, bytes bigint, filehash bytea, lastupdate timestamp,
                   tenantid uuid, enforcesecureboot boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT i.usbrimageid, i.filename, i.description, i.bytes, i.filehash, i.lastupdate, i.tenantid, i.enforcesecureboot
    FROM dbo.usbrimages i;
$$;

CREATE FUNCTION dbo.usp_insertusbrimages(filename text, description text DEFAULT NULL, bytes bigint DEFAULT 0,
                                         filehash bytea DEFAULT NULL, tenantid uuid DEFAULT NULL,
                                         enforcesecureboot boolean DEFAULT false)
    RETURNS TABLE (usbrimageid int, filename text, description text, bytes bigint, filehash bytea, lastupdate timestamp,
                   tenantid uuid, enforcesecureboot boolean)
    LANGUAGE sql
AS $$
    INSERT INTO dbo.usbrimages AS i (filename, description, bytes, filehash, tenantid, enforcesecureboot, created, lastupdate)
    VALUES ($1, $2, COALESCE($3, 0), $4, $5, COALESCE($6, false), getutcdate(), getutcdate())
    RETURNING i.usbrimageid, i.filename, i.description, i.bytes, i.filehash, i.lastupdate, i.tenantid, i.enforcesecureboot;
$$;

-- The tenant's images, or the one of that id.
CREATE FUNCTION dbo.usp_getusbrimages(tenantid uuid, usbrimageid int DEFAULT NULL)
    RETURNS TABLE (usbrimageid int, filename text, description text, bytes bigint, filehash bytea, lastupdate timestamp,
                   tenantid uuid, enforcesecureboot boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_usbrimages() i WHERE i.tenantid = $1 AND ($2 IS NULL OR i.usbrimageid = $2) ORDER BY i.usbrimageid;
$$;

CREATE FUNCTION dbo.usp_getusbrimagebyname(tenantid uuid, usbrimagename text)
    RETURNS TABLE (usbrimageid int, filename text, description text, bytes bigint, filehash bytea, lastupdate timestamp,
                   tenantid uuid, enforcesecureboot boolean)
    LANGUAGE sql STABLE
AS $$
    SELECT * FROM dbo.fn_usbrimages() i WHERE i.tenantid = $1 AND lower(i.filename) = lower($2);
$$;

-- Renames and describes the tenant's image and answers with it (no row for an unknown image);
-- a name another image of the tenant has gives a (DbReturn, ErrorMessage) row.
CREATE FUNCTION dbo.usp_updateusbrimages(tenantid uuid, usbrimageid int, filename text, description text DEFAULT NULL,
                                         enforcesecureboot boolean DEFAULT NULL)
    RETURNS SETOF refcursor
    LANGUAGE plpgsql
AS $$
#variable_conflict use_column
DECLARE
    result refcursor;
BEGIN
    IF EXISTS (SELECT 1 FROM dbo.usbrimages i WHERE i.tenantid = usp_updateusbrimages.tenantid
               AND lower(i.filename) = lower(usp_updateusbrimages.filename) AND i.usbrimageid <> usp_updateusbrimages.usbrimageid) THEN
        OPEN result FOR SELECT -1 AS dbreturn, format('An image named %s already exists.', usp_updateusbrimages.filename) AS errormessage;
        RETURN NEXT result;
        RETURN;
    END IF;
    UPDATE dbo.usbrimages i SET filename = usp_updateusbrimages.filename, description = usp_updateusbrimages.description,
        enforcesecureboot = COALESCE(usp_updateusbrimages.enforcesecureboot, i.enforcesecureboot), lastupdate = getutcdate()
    WHERE i.tenantid = usp_updateusbrimages.tenantid AND i.usbrimageid = usp_updateusbrimages.usbrimageid;
    OPEN result FOR SELECT * FROM dbo.fn_usbrimages() i
        WHERE i.tenantid = usp_updateusbrimages.tenantid AND i.usbrimageid = usp_updateusbrimages.usbrimageid;
    RETURN NEXT result;
END
$$;

-- Changes is the number of images removed.
CREATE FUNCTION dbo.usp_deleteusbrimages(tenantid uuid, usbrimageid int)
    RETURNS TABLE (changes int)
    LANGUAGE sql
AS $$
    WITH removed AS (DELETE FROM dbo.usbrimages i WHERE i.tenantid = $1 AND i.usbrimageid = $2 RETURNING 1)
    SELECT count(*)::int FROM removed;
$$;

-- 1 when no image of the tenant has the name, else 0.
CREATE FUNCTION dbo.usp_validateusbrfilenameuniquenessbyfilenametenantid(tenantid uuid, filename text)
    RETURNS TABLE (isfilenameunique int)
    LANGUAGE sql STABLE
AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.usbrimages i WHERE i.tenantid = $1 AND lower(i.filename) = lower($2)) THEN 0 ELSE 1 END;
$$;

CREATE FUNCTION dbo.usp_getusbrimagesbytesbytenantid(tenantid uuid)
    RETURNS TABLE (storageused bigint)
    LANGUAGE sql STABLE
AS $$
    SELECT sum(i.bytes)::bigint FROM dbo.usbrimages i WHERE i.tenantid = $1;
$$;
