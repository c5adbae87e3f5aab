/*
 * Gathers the host's storage initiators and connects or disconnects iSCSI volumes through the
 * static IscsiManager, PathTester and TraceWriter helpers. Connecting runs in two phases. First,
 * clusters with no send-target portal yet get discovery portals built from tested
 * initiator-to-portal paths. Then the target list is refreshed and each volume's IQN is logged in
 * through every send-target portal of its cluster. Disconnecting logs out each volume's target
 * before removing the send-target portals reported unused.
 */
namespace PelroTo.Vss.Common.Windows
{
    using PelroTo.Vss.Common.Storage;
    using PelroTo.Vss.Common.Tracing;
    using PelroTo.Vss.Common.Windows.Wmi;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    public class WindowsSystem : IWindowsSystem
    {
        /// <summary>
        /// Both queries run at once and the method waits for both; the list holds the Fibre Channel
        /// initiators first, then the iSCSI ones.
        /// </summary>
        public async Task<IEnumerable<InitiatorBase>> GetHostInitiatorsAsync()
        {
            var initiators = new List<InitiatorBase>();
            var fcTask = FcManager.GetFibreChannelInitiatorsAsync();
            var iscsiTask = IscsiManager.GetIscsiInitiatorsAsync();
            await Task.WhenAll(fcTask, iscsiTask);
            initiators.AddRange(fcTask.Result);
            initiators.AddRange(iscsiTask.Result);
            return initiators;
        }

        public async Task ValidateConnectVolumesAsync(StorageVolume[] volumes, InitiatorBase[] initiators, PortalBase[] portals)
        {
            if (volumes == null) throw new ArgumentNullException(nameof(volumes));
            if (initiators == null) throw new ArgumentNullException(nameof(initiators));
            if (portals == null) throw new ArgumentNullException(nameof(portals));

            var iscsiInitiators = initiators.OfType<IscsiInitiator>().ToArray();
            var iscsiPortals = portals.OfType<Storage.IscsiPortal>().ToArray();

            // Only iSCSI initiators and portals take part; if the volumes, the iSCSI initiators or
            // the iSCSI portals are empty, the call returns without connecting anything.
            if (volumes.Length > 0 && iscsiInitiators.Length > 0 && iscsiPortals.Length > 0)
            {
                await this.ConnectIscsiTargetsAsync(volumes, iscsiInitiators, iscsiPortals);
            }
        }

        public async Task DisconnectVolumesAsync(StorageVolume[] volumes)
        {
            if (volumes == null) throw new ArgumentNullException(nameof(volumes));

            foreach (var volume in volumes)
            {
                await IscsiManager.DisconnectTargetAsync(volume.Iqn);
            }

            // This query runs only after every logout, so its result reflects the targets just
            // disconnected.
            var unusedIscsiSendTargetPortals = await IscsiManager.GetUnusedSendTargetPortalsAsync();
            foreach (var portal in unusedIscsiSendTargetPortals)
            {
                await IscsiManager.RemoveSendTargetPortalAsync(portal);
            }
        }

        private async Task ConnectIscsiTargetsAsync(StorageVolume[] volumes, IscsiInitiator[] initiators, Storage.IscsiPortal[] portals)
        {
            var allSendTargetPortals = await IscsiManager.GetIscsiSendTargetPortalsAsync();

            var iscsiByCluster = portals.GroupBy(v => v.ParentCluster);
            // A portal cluster without volumes is skipped when the volumes are logged in.
            var volumesByCluster = volumes.GroupBy(v => v.ParentCluster).ToDictionary(vg => vg.Key);

            var discoveryPerformed = false;
            //add missing cluster targets
            foreach (var clusterPortals in iscsiByCluster)
            {
                // A cluster needs discovery only if no existing send-target portal has one of its
                // addresses; this match is case-sensitive.
                var targetAddresses = clusterPortals.Select(p => p.PortalAddress.ToString()).ToArray();
                var clusterSendTargets = allSendTargetPortals.Where(p => targetAddresses.Contains(p.PortalAddress)).ToArray();
                if (clusterSendTargets.Length == 0)
                {
                    await this.CreateDiscoveryPortalsAsync(initiators, clusterPortals.ToArray());
                    discoveryPerformed = true;
                }
            }

            // The list is re-read only when portals were added, so the second loop can match them.
            if (discoveryPerformed)
                allSendTargetPortals = await IscsiManager.GetIscsiSendTargetPortalsAsync();

            // Refreshing first lets targets found through the new discovery portals be listed.
            await IscsiManager.RefreshTargetListAsync();
            IscsiTarget[] allTargets = await IscsiManager.GetIscsiTargetsAsync();

            foreach (var clusterPortals in iscsiByCluster)
            {
                var targetAddresses = clusterPortals.Select(p => p.PortalAddress.ToString()).ToArray();
                IscsiSendTargetPortal[] sendTargetPortalsByCluster =
                    allSendTargetPortals.Where(p => targetAddresses.Contains(p.PortalAddress, StringComparer.InvariantCultureIgnoreCase)).ToArray();
                // Clusters with portals but no volumes are skipped, and volumes of a cluster
                // without portals are never visited.
                if (!volumesByCluster.TryGetValue(clusterPortals.Key, out var volumeGroup))
                    continue;

                foreach (var volume in volumeGroup)
                {
                    bool connected = false;
                    // Each volume is logged in once per send-target portal of its cluster, so
                    // three portals give up to three logins; with no portals, connected stays
                    // false.
                    foreach (var portal in sendTargetPortalsByCluster)
                    {
                        IscsiTarget target = allTargets.FirstOrDefault(t =>
                            t.TargetName.Equals(volume.Iqn) &&
                            t.PortalGroups.SelectMany(pg => pg.Portals).Any(p => p.Address.Equals(portal.PortalAddress, StringComparison.InvariantCultureIgnoreCase)));

                        // A missing target stops the whole method and leaves the logins already
                        // made in place.
                        if (target == null)
                            throw new ApplicationException(String.Format("Unable to find an iSCSI target for IQN: {0}", volume.Iqn));

                        bool result = await IscsiManager.LoginTargetAsync(target, portal);
                        // One successful login marks the volume connected; otherwise the volume is
                        // only traced.
                        if (result)
                            connected = true;
                    }

                    if (!connected)
                    {
                        TraceWriter.TraceNoIscsiSessionsForTarget(volume.Iqn);
                    }
                }
            }
        }

        private async Task CreateDiscoveryPortalsAsync(IscsiInitiator[] initiators, Storage.IscsiPortal[] portals)
        {
            IPAddress[] sourceAddresses = initiators.SelectMany(i => i.PortAddresses).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
            // Keys are portal addresses, so two portals sharing an address make ToDictionary
            // throw.
            Dictionary<IPAddress, Storage.IscsiPortal> destinationAddresses = portals.ToDictionary(p => p.PortalAddress);
            // Every source-destination pair is counted, e.g. two IPv4 source addresses and three
            // portals report six.
            TraceWriter.TraceVerbose(string.Format("Testing {0} ISCSI connections...",
                sourceAddresses.Length * destinationAddresses.Keys.Count));
            var pathResults = await PathTester.TestAllAsync(sourceAddresses, destinationAddresses.Keys.ToArray());
            TraceWriter.TraceVerbose("Finished testing ISCSI connections.");
            pathResults.ForEach(t => TraceWriter.TraceUsingIscsiPath(t.Item1.ToString(), t.Item2.ToString()));

            foreach (var pair in pathResults)
            {
                IPAddress sourceAddress = pair.Item1;
                var targetAddress = pair.Item2.ToString();
                ushort targetPort = destinationAddresses[pair.Item2].PortalPort;
                // The first initiator owning the source address is used, and index is that
                // address's position in its PortAddresses, so its second address gives 1.
                IscsiInitiator initiator = initiators.FirstOrDefault(i => i.PortAddresses.Contains(sourceAddress));
                var index = (uint)Array.IndexOf(initiator.PortAddresses, sourceAddress);
                await IscsiManager.AddSendTargetPortalAsync(targetAddress, targetPort, initiator, index);
            }
        }

        public async Task RefreshVolumesAsync()
        {
            await IscsiManager.RefreshTargetListAsync();
        }
    }
}
