/*
 * Mixed helper contract: endpoint id checks, hex conversion, password encryption, SHA-384 hex
 * hashing, BinaryWriter reuse, exception-to-result helpers, input validation, bit tests and time
 * unit conversion.
 */
using System.Net;

namespace MeshServersCommon.code
{
    public interface IEmaUtils
    {
        bool IsValidEndpointId(string endpointId);
        byte[] HexToByteArray(string hexString);
        string EncryptPassword(string value);
        string DecryptPassword(string value);
        string ByteArrayToHex(byte[] hexByteArray);
        /// <summary>
        /// Paired with RecycleBinaryWriter, which takes a writer back.
        /// </summary>
        System.IO.BinaryWriter GetBinaryWriter();
        void RecycleBinaryWriter(System.IO.BinaryWriter binWriter);
        string StrToHexSHA384(string value);
        string ReplaceString(string startTextToBeReplaced, string endTextToBeReplaced, string originalText, string targetText);
        /// <summary>
        /// The generic form returns a DbOperationResult&lt;T&gt; limited to reference types. The
        /// non-generic overload returns a plain OperationResult.
        /// </summary>
        DbOperationResult<T> HandleExceptionWithLogger<T>(string message) where T : class;
        OperationResult HandleExceptionWithLogger(string message);
        byte[] CreateBinaryData(object data);
        bool CheckEmaUserIsValid(string email);
        bool CheckEmaUserPasswordIsValid(string password);
        /// <summary>
        /// The bool reports validity, and the out parameter carries the parsed address.
        /// </summary>
        bool ValidateIpAddress(string ipAddress, out IPAddress validIpAddress);
        /// <summary>
        /// value is a 32-bit uint, so bit positions run from 0 to 31.
        /// </summary>
        bool CheckBitSet(uint value, int position);
        double ConvertSecondsToMilliseconds(double timeInSeconds);
        double ConvertMinutesToMilliseconds(double timeInMinutes);
        byte[] GetCertPublicKeyHash(System.Security.Cryptography.X509Certificates.X509Certificate2 cert);
    }
}
