/*
 * Lists the host's Fibre Channel HBA ports by reading every FibrePortHbaAttributes WMI instance on
 * the thread pool and turning each port's node and port WWN into a FibreChannelInitiator; the list
 * is materialized before the task completes.
 */
namespace PelroTo.Vss.Common.Windows
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using PelroTo.Vss.Common.Storage;
    using PelroTo.Vss.Common.Windows.Wmi;

    /// <summary>
    /// The host's Fibre Channel HBA ports, read from WMI.
    /// </summary>
    public static class FcManager
    {
        public static Task<IEnumerable<FibreChannelInitiator>> GetFibreChannelInitiatorsAsync()
        {
            return Task.Run(() => FibrePortHbaAttributes.GetInstances()
                .Select(p => new FibreChannelInitiator(new WorldWideName(p.Attributes.NodeWwn), new WorldWideName(p.Attributes.PortWwn)))
                .ToList()
                .AsEnumerable());
        }
    }
}
