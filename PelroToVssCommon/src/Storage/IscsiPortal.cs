/*
 * Describes an iSCSI target portal of a cluster by IP address and TCP port, and requires a
 * non-null address.
 */
using System;
using System.Net;

namespace PelroTo.Vss.Common.Storage
{
    public class IscsiPortal : PortalBase
    {
        public IscsiPortal(StorageCluster parentCluster, IPAddress portalAddress, ushort portalPort)
            : base (parentCluster)
        {
            if (portalAddress == null)
            {
                throw new ArgumentNullException("portalAddress");
            }
            PortalAddress = portalAddress;
            PortalPort = portalPort;
        }

        public IPAddress PortalAddress { get; }
        public ushort PortalPort { get; }

        /// <summary>
        /// The port is left out, so portals on one address but different ports share an identifier.
        /// </summary>
        public override string Identifier => PortalAddress.ToString();

        /// <summary>
        /// This is a fixed value, since no state is passed in.
        /// </summary>
        public override PortalState State => PortalState.Online;
    }
}
