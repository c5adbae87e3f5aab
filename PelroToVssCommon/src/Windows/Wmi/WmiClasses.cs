/*
 * Wraps instances of root\wmi classes for Fibre Channel HBAs and the Microsoft iSCSI initiator in
 * typed classes, each keeping the raw ManagementBaseObject in WmiClassBase. Classes with a static
 * GetInstances or GetInstance query their WMI class through the base helper and wrap every result.
 * The rest are only built from objects embedded in another instance, such as port attributes,
 * portals, portal groups and connection information. Properties read the named WMI property on
 * every access, and embedded-object properties build new wrappers each time. Two classes also
 * invoke WMI methods on the underlying ManagementObject.
 */
namespace PelroTo.Vss.Common.Windows.Wmi
{
    using System;
    using System.Linq;
    using System.Management;

    [WmiClass(@"root\wmi", "MSFC_FCAdapterHBAAttributes")]
    public class FcAdapterHbaAttributes : WmiClassBase
    {
        internal FcAdapterHbaAttributes(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        /// <summary>
        /// Each queried instance is wrapped into a new array; an empty query gives an empty array.
        /// </summary>
        public static FcAdapterHbaAttributes[] GetInstances() => GetInstances<FcAdapterHbaAttributes>().Select(i => new FcAdapterHbaAttributes(i)).ToArray();

        /// <summary>
        /// Each accessor uses as, so a missing property or one of another type reads as null rather
        /// than throwing.
        /// </summary>
        public string Manufacturer => WmiInstance["Manufacturer"] as string;
        public string Model => WmiInstance["Model"] as string;
        public string InstanceName => WmiInstance["InstanceName"] as string;
    }

    /// <summary>
    /// This class has no GetInstances and is only built from the embedded Attributes object of
    /// FibrePortHbaAttributes.
    /// </summary>
    [WmiClass(@"root\wmi", "MSFC_HBAPortAttributesResults")]
    public class FcHbaPortAttributesResults : WmiClassBase
    {
        internal FcHbaPortAttributesResults(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        /// <summary>
        /// The WWNs are returned as the raw byte arrays WMI supplies, without formatting.
        /// </summary>
        public byte[] PortWwn => WmiInstance["PortWWN"] as byte[];
        public byte[] NodeWwn => WmiInstance["NodeWWN"] as byte[];

    }

    [WmiClass(@"root\wmi", "MSFC_FibrePortHBAAttributes")]
    public class FibrePortHbaAttributes : WmiClassBase
    {
        internal FibrePortHbaAttributes(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        public static FibrePortHbaAttributes[] GetInstances() => GetInstances<FibrePortHbaAttributes>().Select(i => new FibrePortHbaAttributes(i)).ToArray();

        /// <summary>
        /// The embedded value is cast with as, so anything that is not an object reaches the
        /// wrapper as null.
        /// </summary>
        public FcHbaPortAttributesResults Attributes => new FcHbaPortAttributesResults(WmiInstance["Attributes"] as ManagementBaseObject);
        public string InstanceName => WmiInstance["InstanceName"] as string;
    }

    [WmiClass(@"root\wmi", "MSiSCSIInitiator_ConnectionInformation")]
    public class IscsiConnectionInformation : WmiClassBase
    {
        internal IscsiConnectionInformation(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        public string TargetAddress => WmiInstance["TargetAddress"] as string;
    }

    [WmiClass(@"root\wmi", "MSiSCSI_HBAInformation")]
    public class IscsiHbaInformation : WmiClassBase
    {
        public static IscsiHbaInformation[] GetInstances() => GetInstances<IscsiHbaInformation>().Select(i => new IscsiHbaInformation(i)).ToArray();

        internal IscsiHbaInformation(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        public string VendorId => WmiInstance["VendorID"] as string;
        public string VendorModel => WmiInstance["VendorModel"] as string;
        public string InstanceName => WmiInstance["InstanceName"] as string;
    }

    [WmiClass(@"root\wmi", "MSiSCSI_PortalInfoClass")]
    public class IscsiHbaPortalInfo : WmiClassBase
    {
        public static IscsiHbaPortalInfo[] GetInstances() => GetInstances<IscsiHbaPortalInfo>().Select(i => new IscsiHbaPortalInfo(i)).ToArray();

        internal IscsiHbaPortalInfo(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        public string InstanceName => WmiInstance["InstanceName"] as string;

        /// <summary>
        /// Unlike Portals and ConnectionInformation, this returns null rather than throwing when
        /// the embedded array is absent.
        /// </summary>
        public IscsiPortalInfo[] PortalInformation
        {
            get
            {
                var managementBaseObjects = WmiInstance["PortalInformation"] as ManagementBaseObject[];
                if (managementBaseObjects == null)
                    return null;
                return managementBaseObjects.Select(i => new IscsiPortalInfo(i)).ToArray();
            }
        }
    }

    [WmiClass(@"root\wmi", "ISCSI_IP_Address")]
    public class IscsiIpAddress : WmiClassBase
    {
        internal IscsiIpAddress(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        /// <summary>
        /// The IPv4 address arrives as a nullable uint that is null when WMI gives no value; the
        /// IPv6 form is a byte array.
        /// </summary>
        public uint? IpV4Address => WmiInstance["IpV4Address"] as uint?;
        public byte[] IpV6Address => WmiInstance["IpV6Address"] as byte[];

    }

    [WmiClass(@"root\wmi", "MSiSCSIInitiator_MethodClass")]
    public class IscsiMethods : WmiClassBase
    {
        /// <summary>
        /// SingleOrDefault gives null when the class has no instance and throws
        /// InvalidOperationException if WMI returns more than one.
        /// </summary>
        public static IscsiMethods GetInstance() => GetInstances<IscsiMethods>().Select(i => new IscsiMethods(i)).SingleOrDefault();

        internal IscsiMethods(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        public string iSCSINodeName => WmiInstance["iSCSINodeName"] as string;

        public void RefreshTargetList()
        {
            // Method calls need a ManagementObject, so this cast fails if the wrapped object is
            // only a ManagementBaseObject.
            var managementObject = (ManagementObject)WmiInstance;
            ManagementBaseObject inParameters = managementObject.GetMethodParameters("RefreshTargetList");
            // The output of this call is not read here.
            managementObject.InvokeMethod("RefreshTargetList", inParameters,
                null);
        }
    }

    [WmiClass(@"root\wmi", "MSiSCSIInitiator_PersistentLoginClass")]
    public class IscsiPersistentLogin : WmiClassBase
    {
        public static IscsiPersistentLogin[] GetInstances() => GetInstances<IscsiPersistentLogin>().Select(i => new IscsiPersistentLogin(i)).ToArray();

        internal IscsiPersistentLogin(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        public string TargetName => WmiInstance["TargetName"] as string;
    }

    [WmiClass(@"root\wmi", "MSiSCSIInitiator_Portal")]
    public class IscsiPortal : WmiClassBase
    {
        internal IscsiPortal(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        public string Address => WmiInstance["Address"] as string;
        /// <summary>
        /// Port is unboxed directly, so a null Port value throws instead of reading as zero.
        /// </summary>
        public UInt16 Port => (UInt16)WmiInstance["Port"];
        public string SymbolicName => WmiInstance["SymbolicName"] as string;
    }

    [WmiClass(@"root\wmi", "MSiSCSIInitiator_PortalGroup")]
    public class IscsiPortalGroup : WmiClassBase
    {
        internal IscsiPortalGroup(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        /// <summary>
        /// A missing Portals array makes Select throw ArgumentNullException, since the null from as
        /// is passed straight to it.
        /// </summary>
        public IscsiPortal[] Portals => (WmiInstance["Portals"] as ManagementBaseObject[])
            .Select(i => new IscsiPortal(i)).ToArray();
    }

    [WmiClass(@"root\wmi", "MSiSCSIInitiator_SessionClass")]
    public class IscsiSession : WmiClassBase
    {
        public static IscsiSession[] GetInstances() => GetInstances<IscsiSession>().Select(i => new IscsiSession(i)).ToArray();

        internal IscsiSession(ManagementBaseObject wmiInstance) : base(wmiInstance) { }

        /// <summary>
        /// This follows the same pattern as Portals: each embedded connection object gets a new
        /// wrapper, and a null array throws.
        /// </summary>
        public IscsiConnectionInformation[] ConnectionInformation =>
            (WmiInstance["ConnectionInformation"] as ManagementBaseObject[])
            .Select(i => new IscsiConnectionInformation(i)).ToArray();

        public string TargetName => WmiInstance["TargetName"] as string;

        /// <summary>
        /// Logs this session out through WMI; a failure status from the initiator throws.
        /// </summary>
        public void Logout()
        {
            var managementObject = (ManagementObject)WmiInstance;
            ManagementBaseObject inParameters = managementObject.GetMethodParameters("Logout");
            // InvokeMethod returns the out-parameters object, and its ReturnValue is unboxed as
            // uint; zero means success, and any other value is reported with the target name.
            var returnValue = (uint)managementObject.InvokeMethod("Logout", inParameters, null)["ReturnValue"];
            if (returnValue != 0)
                throw new ApplicationException(String.Format("Unable to log out of iSCSI target {0}: status {1}", TargetName, returnValue));
        }
    }
}
