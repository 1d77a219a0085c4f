/*
 * Models for users, groups, roles, rights, certificates and tenants, most of which fill themselves
 * from a DataRow through PerformCustomMapping. The mappers mostly turn DBNull columns into null
 * and convert date columns with ParseObjectToDateTimeWithUtcKind. ParentModel turns any model's
 * public properties into an object array through reflection. Certificate keeps its stored Value
 * encrypted and exposes a decrypted view of it and a suffix-stripped view of its name.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.DataCast;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.UserRoleSystem.Models
{
    public class User : ParentModel, IDbEntityMapper
    {
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        /// <summary>
        /// Each new User gets a fresh UserId; PerformCustomMapping overwrites it with the stored
        /// one.
        /// </summary>
        public User()
        {
            UserId = Guid.NewGuid();
        }
        
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
        public bool Valid { get; set; }
        public Guid? TenantId { get; set; }
        public string Description { get; set; } 
        public MfaMethod MfaMethod { get; set; } = MfaMethod.None;
        public Guid? AdGroupId { get; set; }
        public string AdGroupName { get; set; }

        /// <summary>
        /// UserId, Valid and CreatedBy are cast directly, so a DBNull there throws
        /// InvalidCastException; a DBNull Name becomes an empty string through ToString, and the
        /// nullable columns become null.
        /// </summary>
        public void PerformCustomMapping(DataRow row)
        {
            UserId = (Guid)row["UserId"];
            Name = row["Name"].ToString();
            Valid = (bool)row["Valid"];
            TenantId = row.IsNull("TenantId") ? (Guid?)null : (Guid?)row["TenantId"];
            Description = row.IsNull("Description") ? null : row["Description"].ToString();
            // A DBNull column gives MfaMethod.None. Otherwise the value is unboxed straight to the
            // enum, so the column must hold the enum's underlying type.
            MfaMethod = row.IsNull("MfaMethod") ? MfaMethod.None : (MfaMethod)row["MfaMethod"];
            AdGroupId = row.IsNull("AdGroupId") ? (Guid?)null : (Guid?)row["AdGroupId"];
            CreatedOn = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["CreatedOn"]);
            CreatedBy = (Guid)row["CreatedBy"];
            ModifiedOn = row.IsNull("ModifiedOn") ? (DateTime?)null : _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["ModifiedOn"]);
            ModifiedBy = row.IsNull("ModifiedBy") ? (Guid?)null : (Guid?)row["ModifiedBy"];
            AdGroupId = row.IsNull("AdGroupId") ? (Guid?)null : (Guid?)row["AdGroupId"];
            AdGroupName = row.IsNull("AdGroupName") ? null : row["AdGroupName"].ToString();
        }
    }

    public class GroupUserMeshAction : Group
    {
        public Guid UserId { get; set; }
        public byte[] MeshId { get; set; }
    }

    public class Group : ParentModel, IDbEntityMapper
    {
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        public int GroupId { get; set; }
        public string Name { get; set; }
        public Guid TenantId { get; set; }
        public string Description { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
        public bool? Valid { get; set; }
        public int AccessRights { get; set; }

        /// <summary>
        /// Columns that some queries lack are checked first: ValidGroup is used instead of Valid
        /// when present, and AccessRights keeps 0 when its column is absent.
        /// </summary>
        public void PerformCustomMapping(DataRow row)
        {
            GroupId = (int)row["GroupId"];
            Name = row["Name"].ToString();
            TenantId = (Guid)row["TenantId"];

            // An empty column holds DBNull rather than null, so this test passes and a DBNull
            // Description becomes an empty string.
            if (row["Description"] != null)
            {
                Description = row["Description"].ToString();
            }

            Valid = row.Table.Columns.Contains("ValidGroup") ? ((row.IsNull("ValidGroup")) ? null : (bool?)row["ValidGroup"]) : ((row.IsNull("Valid")) ? null : (bool?)row["Valid"]);
            CreatedOn = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["CreatedOn"]);
            CreatedBy = (Guid)row["CreatedBy"];
            ModifiedOn = row.IsNull("ModifiedOn") ? (DateTime?)null : _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["ModifiedOn"]);
            ModifiedBy = row.IsNull("ModifiedBy") ? (Guid?)null : (Guid?)row["ModifiedBy"];
            if (row.Table.Columns.Contains("AccessRights"))
            {
                AccessRights = (int)row["AccessRights"];
            }
        }
    }

    /// <summary>
    /// Role has no DataRow mapper of its own.
    /// </summary>
    public class Role : ParentModel
    {
        public int RoleId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
        public bool Valid { get; set; }
        public Guid? TenantId { get; set; }
        public int? SysRoleId { get; set; }
        public bool ReadOnly { get; set; }
    }

    public class Right : IDbEntityMapper
    {
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        public int RightId { get; set; }
        public int RoleId { get; set; }
        public int ScopeId { get; set; }
        public int AllowedAction { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
        public bool Valid { get; set; }

        /// <summary>
        /// Virtual, so a derived type may replace the mapping. AllowedAction goes through
        /// Convert.ToInt32, which accepts any numeric column type, while the id columns must
        /// already be int.
        /// </summary>
        public virtual void PerformCustomMapping(DataRow row)
        {
            RoleId = (int)row["RoleId"];
            RightId = (int)row["RightId"];
            ScopeId = (int)row["ScopeId"];
            AllowedAction = Convert.ToInt32(row["AllowedAction"]);
            Valid = (bool)row["Valid"];
            CreatedOn = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["CreatedOn"]);
            CreatedBy = (Guid)row["CreatedBy"];
            ModifiedOn = row.IsNull("ModifiedOn") ? (DateTime?)null : _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["ModifiedOn"]);
            ModifiedBy = row.IsNull("ModifiedBy") ? (Guid?)null : (Guid?)row["ModifiedBy"];
        }
    }

    public class ParentModel
    {
        /// <summary>
        /// Values follow the order Type.GetProperties returns, including inherited properties, and
        /// getter-only ones are read too, so for a Certificate this decrypts Value and computes
        /// StrippedName. Non-null DateTime values become yyyy-MM-ddTHH:mm:ss.fff strings; DateTime?
        /// properties do not equal typeof(DateTime) and stay DateTime objects. Private fields such
        /// as _dataCastUtils are not properties and are left out.
        /// </summary>
        public object[] GetPropertiesArray()
        {
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties();

            return props.Select(p =>
            {
                object val = p.GetValue(this, null);
                if (val != null && p.PropertyType == typeof(DateTime))
                {
                    val = ((DateTime)val).ToString("yyyy-MM-ddTHH:mm:ss.fff");
                }

                return val;
            }).ToArray();
        }
    }

    public class Certificate : ParentModel, IDbEntityMapper
    {
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();
        public int CertificateId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
        public bool? Valid { get; set; }
        public Guid TenantId { get; set; }

        /// <summary>
        /// Not filled from the row; GetCertificatesChains sets it to a decoded object and disposes
        /// that object afterwards.
        /// </summary>
        public X509Certificate2 X509Certificate2 { get; set; }

        /// <summary>
        /// Decrypts a copy of Value through MeshSettings.DecryptSettingValue and returns null when
        /// that reports failure; Value itself is never changed.
        /// </summary>
        public virtual string DecryptedValue
        {
            get
            {
                string unencrypted = Value;

                if (MeshSettings.DecryptSettingValue(ref unencrypted))
                {
                    return unencrypted;
                }

                return null;
            }
        }

        /// <summary>
        /// Works like DecryptedValue but uses the legacy scheme with the given certificate, and
        /// returns null when that fails.
        /// </summary>
        public string LegacyDecryptedValue(X509Certificate2 legacyCert)
        {
            string unencrypted = Value;

            if (MeshSettings.LegacyDecryptSettingValue(ref unencrypted, legacyCert))
            {
                return unencrypted;
            }

            return null;
        }

        /// <summary>
        /// Cuts from the last '-' onward: "Web-2" gives "Web", "a-b-c" gives "a-b", and a name
        /// without '-' is returned unchanged.
        /// </summary>
        public string StrippedName
        {
            get
            {
                int index = Name.LastIndexOf('-');

                string strippedName = Name;
                if (index > -1)
                {
                    strippedName = Name.Remove(Name.LastIndexOf('-'));
                }

                return strippedName;
            }
        }

        /// <summary>
        /// Every column is required, and a missing one throws DbEntityMappingException naming it.
        /// Valid, ModifiedOn and ModifiedBy map DBNull to null. Name is trimmed, and StrippedName
        /// and name lookups see the trimmed form.
        /// </summary>
        public void PerformCustomMapping(DataRow row)
        {
            if (row.Table.Columns.Contains("CertificateId"))
            {
                CertificateId = (int) row["CertificateId"];
            }
            else
            {
                throw new DbEntityMappingException("Missing or invalid CertificateId value");
            }

            if (row.Table.Columns.Contains("Name"))
            {
                Name = row["Name"].ToString().Trim();
            }
            else
            {
                throw new DbEntityMappingException("Missing or invalid Name value");
            }

            if (row.Table.Columns.Contains("Value"))
            {
                Value = row["Value"].ToString();
            }
            else
            {
                throw new DbEntityMappingException("Missing or invalid Value value");
            }

            if (row.Table.Columns.Contains("Valid"))
            {
                Valid = row.IsNull("Valid") ? (bool?) null : (bool?) row["Valid"];
            }

            else
            {
                throw new DbEntityMappingException("Missing or invalid Valid value");
            }

            if (row.Table.Columns.Contains("CreatedOn"))
            {
                CreatedOn = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["CreatedOn"]);
            }
            else
            {
                throw new DbEntityMappingException("Missing or invalid CreatedOn value");
            }

            if (row.Table.Columns.Contains("CreatedBy"))
            {
                CreatedBy = (Guid) row["CreatedBy"];
            }
            else
            {
                throw new DbEntityMappingException("Missing or invalid CreatedBy value");
            }

            if (row.Table.Columns.Contains("ModifiedOn"))
            {
                ModifiedOn = row.IsNull("ModifiedOn") ? (DateTime?) null : _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["ModifiedOn"]);
            }
            else
            {
                throw new DbEntityMappingException("Missing or invalid ModifiedOn value");
            }

            if (row.Table.Columns.Contains("ModifiedBy"))
            {
                ModifiedBy = row.IsNull("ModifiedBy") ? (Guid?) null : (Guid?) row["ModifiedBy"];
            }
            else
            {
                throw new DbEntityMappingException("Missing or invalid ModifiedBy value");
            }

            if (row.Table.Columns.Contains("TenantId"))
            {
                TenantId = (Guid) row["TenantId"];
            }
            else
            {
                throw new DbEntityMappingException("Missing or invalid TenantId value");
            }
        }
    }

    public class Tenant : ParentModel
    {
        /// <summary>
        /// Each new Tenant gets a fresh TenantId.
        /// </summary>
        public Tenant()
        {
            TenantId = Guid.NewGuid();
        }

        public Guid TenantId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public Guid? ModifiedBy { get; set; }
        public bool Valid { get; set; }
    }
}
