/*
 * Lists certificate storage outcomes, each with a Description attribute that carries readable text
 * retrievable by reflection. The first member, value 0, is the success case, so a
 * default-initialized field reads as success.
 */
using System.ComponentModel;
using System.Net.Http;

namespace MeshServersCommon.code.UserRoleSystem.Enums
{
    public enum CertificateErrorCode
    {
        [Description("Successfully added cert to file and DB")]
        SUCCESSFULLY_ADDED_TO_DATABASE,
        [Description("Cert cannot be inserted in the database")]
        CANNOT_INSERT_IN_DATABASE,
        [Description("private key cannot be obtained")]
        PRIVATE_KEY_CANNOT_BE_OBTAINED,
        [Description("Failed to export Client Certificate")]
        FAILED_TO_EXPORT_CERTIFICATE,
        [Description("Cannot Encrypt Certificate")]
        CANNOT_ENCRYPT_CERTIFICATE,
    }
}
