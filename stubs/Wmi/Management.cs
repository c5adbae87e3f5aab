// Stand-in for WMI on a Windows host (System.Management), with the Microsoft iSCSI initiator and
// Fibre Channel HBAs. Only the types and members that the project calls are here. The host is an
// XML file named by the environment variable WMI_HOST_FILE (its format is in HostFile.cs); every
// answer comes from that file and the calls made, and every change is written back to it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(string wmiNamespace, string className)
        {
            Namespace = wmiNamespace;
            ClassName = className;
        }

        internal string Namespace { get; }

        internal string ClassName { get; }

        internal Dictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return Properties.TryGetValue(propertyName, out var value) ? value : null; }
            set { Properties[propertyName] = value; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string wmiNamespace, string className, XElement stored)
            : base(wmiNamespace, className)
        {
            Stored = stored;
        }

        /// <summary>
        /// The instance as the host file holds it; null until a new instance is put.
        /// </summary>
        internal XElement Stored { get; set; }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(Namespace, "__PARAMETERS");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            HostFile.Invoke(this, methodName, inParameters);
            var outParameters = new ManagementBaseObject(Namespace, "__PARAMETERS");
            outParameters["ReturnValue"] = 0u;
            return outParameters;
        }

        public void Put()
        {
            HostFile.Put(this);
        }

        public void Delete()
        {
            HostFile.Delete(this);
        }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>
        /// The path is "namespace:class", for example "root\wmi:MSiSCSIInitiator_Portal".
        /// </summary>
        public ManagementClass(string path)
            : base(path.Substring(0, path.LastIndexOf(':')), path.Substring(path.LastIndexOf(':') + 1), null)
        {
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(Namespace, ClassName, null);
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _scope;
        private readonly string _className;

        /// <summary>
        /// Only queries of the form "SELECT * FROM class" are understood.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _className = queryString.Split(' ').Last();
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(HostFile.Query(_scope, _className));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly IList<ManagementObject> _instances;

        internal ManagementObjectCollection(IList<ManagementObject> instances)
        {
            _instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return _instances.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
