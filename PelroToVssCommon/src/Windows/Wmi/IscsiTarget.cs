/*
 * Wraps MSiSCSIInitiator_TargetClass objects read from root\wmi, exposing the target name and its
 * portal groups.
 */
namespace PelroTo.Vss.Common.Windows.Wmi
{
    using System.Linq;
    using System.Management;

    [WmiClass("root\\wmi", "MSiSCSIInitiator_TargetClass")]
    public class IscsiTarget : WmiClassBase
    {
        internal IscsiTarget(ManagementBaseObject wmiInstance) : base(wmiInstance)
        {
        }

        public static IscsiTarget[] GetInstances()
        {
            return WmiClassBase.GetInstances<IscsiTarget>().Select(i => new IscsiTarget(i)).ToArray();
        }

        public string TargetName
        {
            get { return WmiInstance["TargetName"] as string; }
        }

        public IscsiPortalGroup[] PortalGroups
        {
            // If PortalGroups is null, the as-cast yields null and Select throws
            // ArgumentNullException; otherwise each embedded object is wrapped in a new
            // IscsiPortalGroup on every read.
            get { return (WmiInstance["PortalGroups"] as ManagementBaseObject[]).Select(i => new IscsiPortalGroup(i)).ToArray(); }
        }
    }
}
