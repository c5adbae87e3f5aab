namespace PelroTo.Vss.Common.Exceptions
{
    /// <summary>
    /// The VSS result codes that a provider returns for a failure.
    /// </summary>
    public enum VssErrorCode : uint
    {
        BadState = 0x80042301,
        ProviderAlreadyRegistered = 0x80042303,
        ProviderNotRegistered = 0x80042304,
        ProviderVeto = 0x80042306,
        ProviderInUse = 0x80042307,
        ObjectNotFound = 0x80042308,
        VolumeNotSupported = 0x8004230C,
        VolumeNotSupportedByProvider = 0x8004230E,
        UnexpectedProviderError = 0x8004230F,
        MaximumNumberOfVolumesReached = 0x80042312,
        MaximumNumberOfSnapshotsReached = 0x80042317,
        InsufficientStorage = 0x8004231F,
    }
}
