/*
 * Declares one conversion from an untyped object to a DateTime whose Kind is Utc.
 */
using System;
using System.Net.Http;

namespace MeshServersCommon.code.DataCast
{
    public interface IDataCastUtils
    {
        DateTime ParseObjectToDateTimeWithUtcKind(object value);
    }
}
