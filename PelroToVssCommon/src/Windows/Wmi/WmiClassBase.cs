namespace PelroTo.Vss.Common.Windows.Wmi
{
    using System.Linq;
    using System.Management;
    using System.Reflection;

    /// <summary>
    /// Base of the wrappers over WMI instances; each wrapper names its WMI namespace and class
    /// with <see cref="WmiClassAttribute"/>.
    /// </summary>
    public abstract class WmiClassBase
    {
        protected WmiClassBase(ManagementBaseObject wmiInstance)
        {
            WmiInstance = wmiInstance;
        }

        protected internal ManagementBaseObject WmiInstance { get; }

        /// <summary>
        /// Queries every instance of T's WMI class.
        /// </summary>
        protected static ManagementObject[] GetInstances<T>() where T : WmiClassBase
        {
            var wmiClass = typeof(T).GetCustomAttribute<WmiClassAttribute>();

            using (var searcher = new ManagementObjectSearcher(wmiClass.WmiNamespace, "SELECT * FROM " + wmiClass.ClassName))
            using (var instances = searcher.Get())
            {
                return instances.Cast<ManagementObject>().ToArray();
            }
        }

        /// <summary>
        /// Makes a new instance of T's WMI class; nothing is stored until it is put.
        /// </summary>
        protected internal static ManagementObject CreateInstance<T>() where T : WmiClassBase
        {
            var wmiClass = typeof(T).GetCustomAttribute<WmiClassAttribute>();

            using (var managementClass = new ManagementClass(wmiClass.WmiNamespace + ":" + wmiClass.ClassName))
            {
                return managementClass.CreateInstance();
            }
        }
    }
}
