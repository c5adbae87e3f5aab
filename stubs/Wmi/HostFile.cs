// Stand-in for WMI: the host file and what the iSCSI initiator service does with it.
//
// <Host>
//   <Namespace Name="root\wmi">
//     <Instance Class="MSiSCSIInitiator_MethodClass">
//       <String Name="iSCSINodeName">iqn.1991-05.com.microsoft:host1</String>
//     </Instance>
//     <Instance Class="MSiSCSI_PortalInfoClass">
//       <String Name="InstanceName">ROOT\ISCSIPRT\0000_0</String>
//       <Array Name="PortalInformation">
//         <Object Class="ISCSI_PortalInfo">
//           <Object Name="IPAddr" Class="ISCSI_IP_Address"><UInt32 Name="IpV4Address">16777343</UInt32></Object>
//         </Object>
//       </Array>
//     </Instance>
//   </Namespace>
//   <Target Name="iqn.2010-01.com.example:volume1"><Portal Address="127.0.0.1" Port="3260" /></Target>
// </Host>
//
// Values are <String>, <UInt16>, <UInt32>, <Bytes> (hex bytes joined by ':'), <Object Class=".."> and
// <Array> of <Object>. A <Target> is a target that the host can discover: RefreshTargetList lists it
// once a send-target portal has one of its portal addresses, and Login reaches it through those.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// Loads the file named by WMI_HOST_FILE on every call, under one lock, and answers queries by
    /// turning each &lt;Instance&gt; of a namespace into a ManagementObject with Read. Put, Delete
    /// and Invoke go through Change, which reloads the file, adds the namespace element when
    /// absent, applies the edit and saves. Each ManagementObject keeps its element as read or last
    /// put in Stored, and Find locates it again by comparing that copy with the file. Invoke
    /// refreshes targets, logs in and logs out by adding or removing instances built from the
    /// file's &lt;Target&gt; entries.
    /// </summary>
    internal static class HostFile
    {
        private const string TargetClass = "MSiSCSIInitiator_TargetClass";
        private const string SessionClass = "MSiSCSIInitiator_SessionClass";
        private const string SendTargetPortalClass = "MSiSCSIInitiator_SendTargetPortalClass";

        private static readonly object FileLock = new object();

        private static string Path
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("WMI_HOST_FILE");
                if (String.IsNullOrEmpty(path))
                {
                    throw new ManagementException("No WMI host: set WMI_HOST_FILE to the host file.");
                }
                return path;
            }
        }

        public static IList<ManagementObject> Query(string wmiNamespace, string className)
        {
            lock (FileLock)
            {
                return Instances(Space(XDocument.Load(Path), wmiNamespace), className)
                    .Select(e => Read(new ManagementObject(wmiNamespace, className, e), e))
                    .ToList();
            }
        }

        public static void Put(ManagementObject instance)
        {
            Change(instance.Namespace, (document, space) =>
            {
                var element = Write("Instance", null, instance);
                if (instance.Stored == null)
                {
                    space.Add(element);
                }
                else
                {
                    Find(space, instance).ReplaceWith(element);
                }
                instance.Stored = new XElement(element);
            });
        }

        public static void Delete(ManagementObject instance)
        {
            Change(instance.Namespace, (document, space) => Find(space, instance).Remove());
        }

        public static void Invoke(ManagementObject instance, string methodName, ManagementBaseObject inParameters)
        {
            Change(instance.Namespace, (document, space) =>
            {
                switch (instance.ClassName + "." + methodName)
                {
                    case "MSiSCSIInitiator_MethodClass.RefreshTargetList":
                        RefreshTargetList(document, space);
                        break;
                    case TargetClass + ".Login":
                        Login(document, space, (string)instance["TargetName"], (ManagementBaseObject)inParameters["TargetPortal"]);
                        break;
                    case SessionClass + ".Logout":
                        Find(space, instance).Remove();
                        break;
                    default:
                        throw new ManagementException(String.Format("Method {0} is not supported by class {1}.", methodName, instance.ClassName));
                }
            });
        }

        private static void RefreshTargetList(XDocument document, XElement space)
        {
            Instances(space, TargetClass).Remove();
            var sendTargetAddresses = Instances(space, SendTargetPortalClass)
                .Select(e => (string)Read(new ManagementBaseObject(null, null), e)["PortalAddress"]).ToList();

            // No portal is asked over the network, unlike the iSCSI initiator: a <Target> is
            // listed when one of its portal addresses equals, ignoring case and port, a
            // send-target portal's PortalAddress, and all earlier target instances were removed
            // first.
            foreach (var target in document.Root.Elements("Target"))
            {
                var portals = target.Elements("Portal").ToList();
                if (portals.Any(p => sendTargetAddresses.Contains((string)p.Attribute("Address"), StringComparer.OrdinalIgnoreCase)))
                {
                    space.Add(new XElement("Instance", new XAttribute("Class", TargetClass),
                        Value("String", "TargetName", (string)target.Attribute("Name")),
                        new XElement("Array", new XAttribute("Name", "PortalGroups"),
                            new XElement("Object", new XAttribute("Class", "MSiSCSIInitiator_PortalGroup"),
                                new XElement("Array", new XAttribute("Name", "Portals"),
                                    portals.Select(p => new XElement("Object", new XAttribute("Class", "MSiSCSIInitiator_Portal"),
                                        Value("String", "Address", (string)p.Attribute("Address")),
                                        Value("UInt16", "Port", (string)p.Attribute("Port")))))))));
                }
            }
        }

        private static void Login(XDocument document, XElement space, string targetName, ManagementBaseObject targetPortal)
        {
            var address = targetPortal == null ? null : targetPortal["Address"] as string;
            // No connection is made: a login succeeds only when the file lists the requested
            // address under the target, and the session records that address and the port listed
            // for it.
            var portal = document.Root.Elements("Target")
                .Where(t => (string)t.Attribute("Name") == targetName)
                .Elements("Portal")
                .FirstOrDefault(p => String.Equals((string)p.Attribute("Address"), address, StringComparison.OrdinalIgnoreCase));
            if (portal == null)
            {
                throw new ManagementException(String.Format("Target {0} cannot be reached through portal {1}.", targetName, address));
            }

            space.Add(new XElement("Instance", new XAttribute("Class", SessionClass),
                Value("String", "TargetName", targetName),
                new XElement("Array", new XAttribute("Name", "ConnectionInformation"),
                    new XElement("Object", new XAttribute("Class", "MSiSCSIInitiator_ConnectionInformation"),
                        Value("String", "TargetAddress", address),
                        Value("UInt16", "TargetPort", (string)portal.Attribute("Port"))))));
        }

        private static void Change(string wmiNamespace, Action<XDocument, XElement> change)
        {
            lock (FileLock)
            {
                var document = XDocument.Load(Path);
                var space = Space(document, wmiNamespace);
                if (space == null)
                {
                    space = new XElement("Namespace", new XAttribute("Name", wmiNamespace));
                    document.Root.AddFirst(space);
                }
                change(document, space);
                document.Save(Path);
            }
        }

        private static XElement Space(XDocument document, string wmiNamespace)
        {
            return document.Root.Elements("Namespace")
                .FirstOrDefault(n => String.Equals((string)n.Attribute("Name"), wmiNamespace, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<XElement> Instances(XElement space, string className)
        {
            return space == null
                ? Enumerable.Empty<XElement>()
                : space.Elements("Instance").Where(e => String.Equals((string)e.Attribute("Class"), className, StringComparison.OrdinalIgnoreCase));
        }

        private static XElement Find(XElement space, ManagementObject instance)
        {
            // Instances are matched by their whole stored XML, not by key properties as WMI does,
            // so an instance changed in the file since it was read is no longer found.
            var element = instance.Stored == null ? null : space.Elements("Instance").FirstOrDefault(e => XNode.DeepEquals(e, instance.Stored));
            if (element == null)
            {
                throw new ManagementException("Not found");
            }
            return element;
        }

        private static T Read<T>(T instance, XElement element) where T : ManagementBaseObject
        {
            foreach (var property in element.Elements())
            {
                instance[(string)property.Attribute("Name")] = ReadValue(property, instance.Namespace);
            }
            return instance;
        }

        private static object ReadValue(XElement value, string wmiNamespace)
        {
            switch (value.Name.LocalName)
            {
                case "String":
                    return value.Value;
                case "UInt16":
                    return UInt16.Parse(value.Value, CultureInfo.InvariantCulture);
                case "UInt32":
                    return UInt32.Parse(value.Value, CultureInfo.InvariantCulture);
                case "Bytes":
                    return value.Value.Split(':').Select(b => Convert.ToByte(b, 16)).ToArray();
                case "Object":
                    return Read(new ManagementBaseObject(wmiNamespace, (string)value.Attribute("Class")), value);
                case "Array":
                    return value.Elements().Select(e => (ManagementBaseObject)ReadValue(e, wmiNamespace)).ToArray();
                default:
                    throw new ManagementException("Unknown value type " + value.Name.LocalName);
            }
        }

        private static XElement Write(string tag, string name, ManagementBaseObject instance)
        {
            return new XElement(tag, name == null ? null : new XAttribute("Name", name), new XAttribute("Class", instance.ClassName),
                instance.Properties.Where(p => p.Value != null).Select(p => WriteValue(p.Key, p.Value)));
        }

        private static XElement WriteValue(string name, object value)
        {
            if (value is ManagementBaseObject embedded)
            {
                return Write("Object", name, embedded);
            }
            if (value is ManagementBaseObject[] array)
            {
                return new XElement("Array", new XAttribute("Name", name), array.Select(o => Write("Object", null, o)));
            }
            if (value is byte[] bytes)
            {
                return Value("Bytes", name, String.Join(":", bytes.Select(b => b.ToString("x2"))));
            }
            return Value(value.GetType().Name, name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static XElement Value(string type, string name, string value)
        {
            return new XElement(type, new XAttribute("Name", name), value);
        }
    }
}
