namespace OPCUAClassLibrary
{
    /// <summary>
    /// The check of a certificate that failed first; Valid when all requested checks passed.
    /// </summary>
    public enum ECertificateValidationResults
    {
        Valid,
        NoCertificate,
        NotYetValid,
        Expired,
        HostNameInvalid,
        ApplicationUriInvalid,
    }
}

namespace OPCUAClassLibrary.OPCUAErrors
{
    public enum EServerStatusCode
    {
        StsGood,
        StsBadCertificateInvalid,
    }
}
