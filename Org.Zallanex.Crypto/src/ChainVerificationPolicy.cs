namespace Org.Zallanex.Crypto {
    /// <summary>
    /// How much CertificateChecker checks beside the chain itself.
    /// </summary>
    public enum ChainVerificationPolicy {
        /// <summary>Chain and validity only, no revocation.</summary>
        JustVerify,
        /// <summary>Revocation of the whole chain, fetching the CRLs that the certificates name.</summary>
        VerifyAll,
        /// <summary>Chain and validity only, with no network at all.</summary>
        StrictPKIX
    }
}
