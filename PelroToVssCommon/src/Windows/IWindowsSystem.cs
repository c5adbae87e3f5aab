namespace PelroTo.Vss.Common.Windows
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using PelroTo.Vss.Common.Storage;

    /// <summary>
    /// The host side of volume access: the host's initiators and its connections to volumes.
    /// </summary>
    public interface IWindowsSystem
    {
        Task<IEnumerable<InitiatorBase>> GetHostInitiatorsAsync();

        Task ValidateConnectVolumesAsync(StorageVolume[] volumes, InitiatorBase[] initiators, PortalBase[] portals);

        Task DisconnectVolumesAsync(StorageVolume[] volumes);

        Task RefreshVolumesAsync();
    }
}
