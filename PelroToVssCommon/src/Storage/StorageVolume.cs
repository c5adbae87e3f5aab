namespace PelroTo.Vss.Common.Storage
{
    /// <summary>
    /// A volume of a storage cluster, reached as the iSCSI target named by its IQN.
    /// </summary>
    public class StorageVolume
    {
        public StorageVolume(StorageCluster parentCluster, string iqn)
        {
            ParentCluster = parentCluster;
            Iqn = iqn;
        }

        public StorageCluster ParentCluster { get; }

        public string Iqn { get; }
    }
}
