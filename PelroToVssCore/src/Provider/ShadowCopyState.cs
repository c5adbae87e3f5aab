namespace PelroTo.Vss.Core.Provider
{
    /// <summary>
    /// Unlike the flag types, these values are ordinal and not combinable. Each member is the
    /// previous one plus one, so the numbers follow declaration order, and inserting a member
    /// shifts every value after it.
    /// </summary>
    public enum ShadowCopyState : int
    {
        /// <summary> <para>Unknown.</para> </summary>
        Unknown = 0,
        /// <summary> <para>The provider is preparing to create a shadow copy but has not yet synchronized the file system.</para> </summary>
        Preparing = (Unknown + 1),  // 1
        /// <summary> <para>The provider is synchronizing the file system during the PrepareForBackup phase.</para> </summary>
        ProcessingPrepare = (Preparing + 1),  // 2
        /// <summary> <para>The provider has synchronized the file system during the ProcessingPrepare phase.</para> </summary>
        Prepared = (ProcessingPrepare + 1),  // 3
        /// <summary> <para>Shadow copies are being Released from the forward recovery logs by flushing any outstanding modifications for each shadow copy volume.</para> </summary>
        ProcessingPrecommit = (Prepared + 1),  // 4
        /// <summary> <para>Shadow copies have been Released from the forward recovery logs.</para> </summary>
        Precommitted = (ProcessingPrecommit + 1),  // 5
        /// <summary> <para>The provider is taking the shadow copies, which includes persistent recording for an atomic shadow copy set.</para> </summary>
        ProcessingCommit = (Precommitted + 1),  // 6
        /// <summary> <para>Shadow copies have been taken and, if this is an atomic shadow copy set, they are persistent.</para> </summary>
        Committed = (ProcessingCommit + 1),  // 7
        /// <summary> <para>The provider is performing copy-on-write operations on each shadow copy and flushing the volume mount point, if applicable.</para> </summary>
        ProcessingPostcommit = (Committed + 1),  // 8
        /// <summary> <para>The provider is performing copy-on-write operations on each shadow copy.</para> </summary>
        ProcessingPrefinalcommit = (ProcessingPostcommit + 1),  // 9
        /// <summary> <para>The provider has performed copy-on-write operations on each shadow copy.</para> </summary>
        Prefinalcommitted = (ProcessingPrefinalcommit + 1),  // 10
        /// <summary> <para>The provider is referencing the shadow copy, flushing the volume mount point of any shadow copy volume that is exposed and has not already been flushed into the shadow copy.</para> </summary>
        ProcessingPostfinalcommit = (Prefinalcommitted + 1),  // 11
        /// <summary> <para>The provider has created the shadow copy. Requesters will be notified.</para> </summary>
        Created = (ProcessingPostfinalcommit + 1),  // 12
        /// <summary> <para>The requester is signaling that an error occurred while creating a shadow copy. The provider should immediately cancel any outstanding operations, reset, and return to the idle state.</para> </summary>
        Aborted = (Created + 1),  // 13
        /// <summary> <para>The shadow copy is deleted.</para> </summary>
        Deleted = (Aborted + 1),  // 14
        /// <summary> <para>The provider is performing post-snapshot creation operations on each shadow copy.</para> </summary>
        Postcommitted = (Deleted + 1),  // 15
        /// <summary> <para>Count of states.</para> </summary>
        Count = (Postcommitted + 1)  // 16
    }
}
