namespace PelroTo.Vss.Core.Provider
{
    /// <summary>
    /// Indicates whether the LUNs are visible and read/write to the client computer.
    /// </summary>
    [System.Flags]
    public enum LunStateFlags : int
    {
        /// <summary>The provider should notify the client computer when the LUNs are read/write. By default, the LUNs are considered
        /// read/write.</summary>
        NotifyReadWrite = 0x00000100,
        /// <summary>The provider should notify the client computer before it performs a LUN recovery on the reinstated LUNs. By default, a
        /// reinstated LUN is considered visible after it is recovered.</summary>
        NotifyLunPreRecovery = 0x00000200,
        /// <summary>The provider should notify the client computer after it performs a LUN recovery on the reinstated LUNs. By default, a
        /// reinstated LUN is considered visible after it is recovered.</summary>
        NotifyLunPostRecovery = 0x00000400,
        /// <summary>The provider should notify the client computer when the provider has masked a LUN.</summary>
        DoMaskLuns = 0x00000800,
    }
}
