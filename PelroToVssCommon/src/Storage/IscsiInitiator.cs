using System.Net;

namespace PelroTo.Vss.Common.Storage
{
    /// <summary>
    /// An iSCSI initiator HBA of the host, with the addresses of its ports.
    /// </summary>
    public class IscsiInitiator : InitiatorBase
    {
        public IscsiInitiator(string instanceName, IPAddress[] portAddresses)
        {
            InstanceName = instanceName;
            PortAddresses = portAddresses;
        }

        /// <summary>
        /// The HBA's WMI instance name, which names the initiator in send-target portals and logins.
        /// </summary>
        public string InstanceName { get; }

        public IPAddress[] PortAddresses { get; }
    }
}
