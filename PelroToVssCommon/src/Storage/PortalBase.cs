namespace PelroTo.Vss.Common.Storage
{
    /// <summary>
    /// A storage cluster's portal through which a host reaches its volumes.
    /// </summary>
    public abstract class PortalBase
    {
        protected PortalBase(StorageCluster parentCluster)
        {
            ParentCluster = parentCluster;
        }

        public StorageCluster ParentCluster { get; }

        public abstract string Identifier { get; }

        public abstract PortalState State { get; }
    }
}
