namespace Org.Zallanex.PKIToolbox {
    /// <summary>
    /// What FirmwareSigner.ComputeCMS reads: a firmware (detached), a firmware to envelop in the
    /// CMS, or the firmware's hash (detached).
    /// </summary>
    public enum InputDataType {
        Firmware,
        Envelop,
        Hash
    }
}
