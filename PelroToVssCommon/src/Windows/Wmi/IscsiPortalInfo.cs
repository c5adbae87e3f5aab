/*
 * Wraps an ISCSI_PortalInfo object from root\wmi and exposes its embedded IPAddr object, building
 * a new IscsiIpAddress wrapper on every read.
 */
namespace PelroTo.Vss.Common.Windows.Wmi
{
    using System.Management;

    [WmiClass("root\\wmi", "ISCSI_PortalInfo")]
    public class IscsiPortalInfo : WmiClassBase
    {
        internal IscsiPortalInfo(ManagementBaseObject wmiInstance) : base(wmiInstance)
        {
        }

        public IscsiIpAddress IpAddress
        {
            get { return new IscsiIpAddress(WmiInstance["IPAddr"] as ManagementBaseObject); }
        }
    }
}
