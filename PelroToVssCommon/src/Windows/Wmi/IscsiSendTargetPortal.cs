/*
 * Wraps MSiSCSIInitiator_SendTargetPortalClass objects. GetInstances wraps each object the base
 * class returns, and CreateInstance wraps a new base-created object. Every property reads or
 * writes the underlying WMI object directly, so nothing is cached here.
 */
namespace PelroTo.Vss.Common.Windows.Wmi
{
    using System.Linq;
    using System.Management;

    [WmiClass("root\\wmi", "MSiSCSIInitiator_SendTargetPortalClass")]
    public class IscsiSendTargetPortal : WmiClassBase
    {
        public static IscsiSendTargetPortal[] GetInstances()
        {
            return WmiClassBase.GetInstances<IscsiSendTargetPortal>().Select(i => new IscsiSendTargetPortal(i)).ToArray();
        }

        internal IscsiSendTargetPortal(ManagementBaseObject wmiInstance) : base(wmiInstance)
        {
        }

        public static IscsiSendTargetPortal CreateInstance()
        {
            return new IscsiSendTargetPortal(WmiClassBase.CreateInstance<IscsiSendTargetPortal>());
        }

        public string PortalAddress
        {
            get { return WmiInstance["PortalAddress"] as string; }
            set { WmiInstance["PortalAddress"] = value; }
        }

        public ushort PortalPort
        {
            // The unboxing cast throws NullReferenceException if the property holds null, and
            // InvalidCastException if it holds another numeric type.
            get { return (ushort)WmiInstance["PortalPort"]; }
            set { WmiInstance["PortalPort"] = value; }
        }

        public string InitiatorName
        {
            get { return WmiInstance["InitiatorName"] as string; }
            set { WmiInstance["InitiatorName"] = value; }
        }

        public uint InitiatorPortNumber
        {
            get { return (uint)WmiInstance["InitiatorPortNumber"]; }
            set { WmiInstance["InitiatorPortNumber"] = value; }
        }

        public string PortalSymbolicName
        {
            get { return WmiInstance["PortalSymbolicName"] as string; }
            set { WmiInstance["PortalSymbolicName"] = value; }
        }

        public uint SecurityFlags
        {
            get { return (uint)WmiInstance["SecurityFlags"]; }
            set { WmiInstance["SecurityFlags"] = value; }
        }

        public IscsiTargetLoginOptions LoginOptions
        {
            // Each read builds a new wrapper around the embedded object.
            get { return new IscsiTargetLoginOptions(WmiInstance["LoginOptions"] as ManagementBaseObject); }
            // Assigning null stores null in the WMI property; a non-null value stores the wrapped
            // object itself, not the wrapper.
            set { WmiInstance["LoginOptions"] = value?.WmiInstance; }
        }
    }
}
