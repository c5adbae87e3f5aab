using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelroTo.Vss.Common.Configuration
{
    /// <summary>
    /// A store of cluster configurations.
    /// </summary>
    public interface IClusterConfigurationProvider
    {
        Task<IEnumerable<ClusterConfiguration>> GetClusterConfigurationsAsync();

        /// <summary>
        /// Returns false, and stores nothing, when a configuration with the same ClusterId is
        /// already stored.
        /// </summary>
        Task<bool> AddClusterConfigurationAsync(ClusterConfiguration configuration);

        Task RemoveClusterConfigurationAsync(string clusterId);
    }
}
