namespace Org.Zallanex.PKIToolbox {
    /// <summary>
    /// Certificates put in the CMS: the signer's chain to its root, the signer alone, or the signer
    /// and its master.
    /// </summary>
    public enum CmsChain {
        fullchain,
        signonly,
        signmaster
    }
}
