/*
 * Wraps MSiSCSIInitiator_TargetLoginOptions, the embedded object that
 * IscsiSendTargetPortal.LoginOptions reads and assigns. All properties are read-only except
 * LoginFlags, so a new instance from CreateInstance can only have its login flags set through this
 * wrapper.
 */
namespace PelroTo.Vss.Common.Windows.Wmi
{
    using System.Management;

    [WmiClass("root\\wmi", "MSiSCSIInitiator_TargetLoginOptions")]
    public class IscsiTargetLoginOptions : WmiClassBase
    {
        internal IscsiTargetLoginOptions(ManagementBaseObject wmiInstance) : base(wmiInstance)
        {
        }

        public static IscsiTargetLoginOptions CreateInstance()
        {
            return new IscsiTargetLoginOptions(WmiClassBase.CreateInstance<IscsiTargetLoginOptions>());
        }

        public uint InformationSpecified
        {
            // Every uint getter unboxes directly, so reading a property that holds null throws
            // NullReferenceException.
            get { return (uint)WmiInstance["InformationSpecified"]; }
        }

        public uint AuthType
        {
            get { return (uint)WmiInstance["AuthType"]; }
        }

        public uint DataDigest
        {
            get { return (uint)WmiInstance["DataDigest"]; }
        }

        public uint DefaultTime2Retain
        {
            get { return (uint)WmiInstance["DefaultTime2Retain"]; }
        }

        public uint DefaultTime2Wait
        {
            get { return (uint)WmiInstance["DefaultTime2Wait"]; }
        }

        public uint HeaderDigest
        {
            get { return (uint)WmiInstance["HeaderDigest"]; }
        }

        public uint MaximumConnections
        {
            get { return (uint)WmiInstance["MaximumConnections"]; }
        }

        public uint Version
        {
            get { return (uint)WmiInstance["Version"]; }
        }

        public uint LoginFlags
        {
            get { return (uint)WmiInstance["LoginFlags"]; }
            // LoginFlags is the only setting this wrapper can change; the new value is written
            // straight into the underlying WMI object.
            set { WmiInstance["LoginFlags"] = value; }
        }
    }
}
