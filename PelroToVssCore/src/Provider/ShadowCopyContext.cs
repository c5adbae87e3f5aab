namespace PelroTo.Vss.Core.Provider
{
    /// <summary>This enumeration contains the different VSS Snapshot contexts.
    /// A snapshot context member appears in the attributes for a newly created shadow copy.
    /// If you do not specify PERSISTENT, the shadow copy is deleted when you release the shadow copy set to the provider.
    /// </summary>
    [System.Flags]
    public enum ShadowCopyContext : int
    {
        /// <summary>A shadow copy that persists across reboots.</summary>
        Persistent = 0x00000001,
        /// <summary>A shadow copy that will not be auto-recovered.</summary>
        NoAutorecovery = 0x00000002,
        /// <summary>
        /// Values are single bits, so contexts combine with bitwise OR, for example Persistent |
        /// NoAutorecovery = 0x3.
        /// </summary>
        ClientAccessible = 0x00000004,
        NoAutoRelease = 0x00000008,
        /// <summary>Writers must not be included in the shadow copy.</summary>
        NoWriters = 0x00000010,
        Transportable = 0x00000020,
        NotSurfaced = 0x00000040,
        NotTransacted = 0x00000080,
        /// <summary>Hardware-assisted shadow copy.</summary>
        HardwareAssisted = 0x00010000,
        /// <summary>
        /// Differential and Plex are separate bits, so both can be set on one value; nothing in
        /// this type keeps them apart.
        /// </summary>
        Differential = 0x00020000,
        Plex = 0x00040000,
        /// <summary>Imported shadow copy.</summary>
        Imported = 0x00080000,
        /// <summary>The provider has exposed the shadow copy to the local computer only.</summary>
        ExposedLocally = 0x00100000,
        /// <summary>The provider has exposed the shadow copy to the client computer.</summary>
        ExposedRemotely = 0x00200000,
        /// <summary>The shadow copy will be auto-recovered after the current backup sequence is complete.</summary>
        Autorecover = 0x00400000,
        RollbackRecovery = 0x00800000,
        DelayedPostsnapshot = 0x01000000,
        TxfRecovery = 0x02000000,
    }
}
