/*
 * Describes a Fibre Channel storage portal belonging to a cluster, built from a required node and
 * port world wide name and a state the caller supplies.
 */
using System;

namespace PelroTo.Vss.Common.Storage
{
    public class FibreChannelPortal : PortalBase
    {
        /// <summary>
        /// Null names are rejected before any property is set.
        /// </summary>
        public FibreChannelPortal(StorageCluster parentCluster, WorldWideName nodeWwn, WorldWideName portWwn, PortalState state) : base (parentCluster)
        {
            if (nodeWwn == null)
            {
                throw new ArgumentNullException("nodeWwn");
            }
            if (portWwn == null)
            {
                throw new ArgumentNullException("portWwn");
            }
            NodeWwn = nodeWwn;
            PortWwn = portWwn;
            State = state;
        }

        public WorldWideName NodeWwn { get; }
        public WorldWideName PortWwn { get; }
        public override PortalState State { get; }

        /// <summary>
        /// Two portals on one node differ only in the part after the colon.
        /// </summary>
        public override string Identifier => string.Format("{0}:{1}", NodeWwn, PortWwn);
    }
}
