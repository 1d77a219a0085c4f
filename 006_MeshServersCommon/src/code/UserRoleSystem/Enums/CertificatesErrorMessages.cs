/*
 * Turns a certificate error code into a one-line JSON object holding the code's numeric value and
 * a fixed message. Instances come only from Create, which looks the text up in a static table of
 * five codes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeshServersCommon.code.UserRoleSystem.Enums
{
    public class CertificatesErrorMessages
    {
        private CertificateErrorCode errorCode;

        private readonly string errorMessage; //simple text, without any \t, or other end of line character

        private static Dictionary<CertificateErrorCode, string> errorMessageDictionary = new Dictionary<CertificateErrorCode, string>
        {
            {
                CertificateErrorCode.SUCCESSFULLY_ADDED_TO_DATABASE,
                "No Error."
            },
            {
                CertificateErrorCode.CANNOT_INSERT_IN_DATABASE,
                "Can not insert certificate in database."
            },
            {
                CertificateErrorCode.PRIVATE_KEY_CANNOT_BE_OBTAINED,
                "Private key cannot be obtained."
            },
            {
                CertificateErrorCode.FAILED_TO_EXPORT_CERTIFICATE,
                "Failed to export certificate."
            },
            {
                CertificateErrorCode.CANNOT_ENCRYPT_CERTIFICATE,
                "Can not encrypt certificate."
            },
        };

        public static CertificatesErrorMessages Create(CertificateErrorCode targetErrorCode)
        {
            return new CertificatesErrorMessages(targetErrorCode);
        }

        private CertificatesErrorMessages(CertificateErrorCode errorCode)
        {
            this.errorCode = errorCode;
            // A code missing from the table throws KeyNotFoundException here, so Create fails for
            // it.
            this.errorMessage = errorMessageDictionary[errorCode];

        }

        /// <summary>
        /// Formatting.None keeps the output on one line, in the shape
        /// {"ExtendedCode":n,"ExtendedMessage":"..."}, where n is the code's integer value.
        /// </summary>
        public override string ToString()
        {
                var jObject = new JObject
                {
                    ["ExtendedCode"] = (int)errorCode,
                    ["ExtendedMessage"] = errorMessage
                };

                return jObject.ToString(Formatting.None);
        }

    }
}
