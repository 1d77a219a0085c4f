// From https://msdn.microsoft.com/en-us/library/ee619381(v=vs.85).aspx

namespace MeshManageabilityServer.code.IEEE802_1X
{
    /// <summary>
    /// Only the first member is given a value; the rest count up by one, so
    /// CrlReasonCertificateHold is 6.
    /// </summary>
    public enum CertRevokeReason
    {
        CrlReasonUnspecified = 0,
        CrlReasonKeyCompromise,
        CrlReasonCaCompromise,
        CrlReasonAffiliationChanged,
        CrlReasonSuperseded,
        CrlReasonCessationOfOperation,
        CrlReasonCertificateHold
    }
}
