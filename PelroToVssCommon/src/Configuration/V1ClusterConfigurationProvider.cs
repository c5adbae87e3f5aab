using System.Security.Cryptography;
using System.Xml.Linq;

namespace PelroTo.Vss.Common.Configuration
{
    /// <summary>
    /// The old configuration store: passwords are protected for this machine, without a key
    /// container.
    /// </summary>
    public class V1ClusterConfigurationProvider : XmlClusterConfigurationProvider
    {
        public V1ClusterConfigurationProvider(string filePath)
            : base(filePath)
        {
            CreateIfMissing();
        }

        protected override byte[] Protect(XElement store, byte[] data)
        {
            return ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
        }

        protected override byte[] Unprotect(XElement store, byte[] data)
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
        }
    }
}
