/*
 * Turns a database value into a DateTime marked as UTC. A null, DBNull or unparseable value gives
 * DateTime.MinValue.
 */
using System;

namespace MeshServersCommon.code.DataCast
{
    public class DataCastUtils : IDataCastUtils
    {
        public DateTime ParseObjectToDateTimeWithUtcKind(object value)
        {
            if (value == DBNull.Value || value == null)
            {
                return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            }

            if (!DateTime.TryParse(value.ToString(), out var dt))
            {
                dt = DateTime.MinValue;
            }

            // SpecifyKind only relabels the value; the clock time is not shifted.
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }
    }
}
