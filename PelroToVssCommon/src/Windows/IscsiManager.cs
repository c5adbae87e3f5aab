/*
 * Wraps the Microsoft iSCSI initiator's WMI classes to list HBAs, manage send-target portals, list
 * targets, log in to them and log out their sessions. Each operation runs its WMI work inside
 * Task.Run and returns an array or a materialized list, so all enumeration happens on the pool
 * thread. LoginTargetAsync joins the two kinds of object these methods return: an IscsiTarget from
 * GetIscsiTargetsAsync and an IscsiSendTargetPortal whose address, initiator, port number and
 * login options it reuses. DisconnectTargetAsync works from a target IQN alone.
 */
namespace PelroTo.Vss.Common.Windows
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Threading.Tasks;
    using PelroTo.Vss.Common.Storage;
    using PelroTo.Vss.Common.Tracing;
    using PelroTo.Vss.Common.Windows.Wmi;

    /// <summary>
    /// The Microsoft iSCSI initiator, driven through its WMI classes. WMI calls are synchronous, so
    /// each one runs on the thread pool.
    /// </summary>
    public static class IscsiManager
    {
        /// <summary>
        /// One initiator per iSCSI HBA; none when the host has no iSCSI node name, which means the
        /// initiator service is not running.
        /// </summary>
        public static Task<IEnumerable<IscsiInitiator>> GetIscsiInitiatorsAsync()
        {
            return Task.Run(() =>
            {
                var methods = IscsiMethods.GetInstance();
                // methods may be null; the ?. makes a missing instance count the same as an empty
                // node name.
                if (String.IsNullOrEmpty(methods?.iSCSINodeName))
                {
                    TraceWriter.TraceUnableObtainIqn();
                    return Enumerable.Empty<IscsiInitiator>();
                }

                // An HBA with no PortalInformation gets an empty address list, and ports without
                // an IPv4 address are dropped, so an HBA can list fewer addresses than it has
                // ports.
                return IscsiHbaPortalInfo.GetInstances()
                    .Select(hba => new IscsiInitiator(hba.InstanceName, (hba.PortalInformation ?? new IscsiPortalInfo[0])
                        .Select(p => p.IpAddress.IpV4Address)
                        .Where(a => a.HasValue)
                        .Select(a => new IPAddress(a.Value))
                        .ToArray()))
                    .ToList()
                    .AsEnumerable();
            });
        }

        public static Task<IscsiSendTargetPortal[]> GetIscsiSendTargetPortalsAsync()
        {
            return Task.Run(() => IscsiSendTargetPortal.GetInstances());
        }

        public static Task AddSendTargetPortalAsync(string address, ushort port, IscsiInitiator initiator, uint portNumber)
        {
            return Task.Run(() =>
            {
                // The new instance is stored only by the Put call, so address, port, initiator
                // name and port number must all be set before it.
                var portal = IscsiSendTargetPortal.CreateInstance();
                portal.PortalAddress = address;
                portal.PortalPort = port;
                portal.InitiatorName = initiator.InstanceName;
                portal.InitiatorPortNumber = portNumber;
                ((ManagementObject)portal.WmiInstance).Put();
            });
        }

        public static Task RemoveSendTargetPortalAsync(IscsiSendTargetPortal portal)
        {
            return Task.Run(() => ((ManagementObject)portal.WmiInstance).Delete());
        }

        /// <summary>
        /// The send-target portals whose address no session is connected to.
        /// </summary>
        public static Task<IscsiSendTargetPortal[]> GetUnusedSendTargetPortalsAsync()
        {
            return Task.Run(() =>
            {
                // Gathered into a list once, so testing each portal below does not query the
                // sessions again.
                var usedAddresses = IscsiSession.GetInstances()
                    .SelectMany(s => s.ConnectionInformation)
                    .Select(c => c.TargetAddress)
                    .ToList();

                // A portal counts as unused when its address text matches no session target
                // address, ignoring case; the port is not compared, so portals sharing an address
                // get the same result.
                return IscsiSendTargetPortal.GetInstances()
                    .Where(p => !usedAddresses.Contains(p.PortalAddress, StringComparer.InvariantCultureIgnoreCase))
                    .ToArray();
            });
        }

        public static Task RefreshTargetListAsync()
        {
            return Task.Run(() => IscsiMethods.GetInstance().RefreshTargetList());
        }

        public static Task<IscsiTarget[]> GetIscsiTargetsAsync()
        {
            return Task.Run(() => IscsiTarget.GetInstances());
        }

        /// <summary>
        /// Logs in to the target through the send-target portal's address, initiator and options.
        /// A failed login is traced and gives false.
        /// </summary>
        public static Task<bool> LoginTargetAsync(IscsiTarget target, IscsiSendTargetPortal portal)
        {
            return Task.Run(() =>
            {
                try
                {
                    // A new WMI portal object used only as the TargetPortal argument; only address
                    // and port are filled.
                    var targetPortal = WmiClassBase.CreateInstance<Wmi.IscsiPortal>();
                    targetPortal["Address"] = portal.PortalAddress;
                    targetPortal["Port"] = portal.PortalPort;

                    var targetInstance = (ManagementObject)target.WmiInstance;
                    var inParameters = targetInstance.GetMethodParameters("Login");
                    inParameters["TargetPortal"] = targetPortal;
                    inParameters["InitiatorInstance"] = portal.InitiatorName;
                    inParameters["InitiatorPortNumber"] = portal.InitiatorPortNumber;
                    inParameters["LoginOptions"] = portal.LoginOptions.WmiInstance;
                    // Success means only that InvokeMethod returned without throwing; the method's
                    // output parameters are not read.
                    targetInstance.InvokeMethod("Login", inParameters, null);
                    return true;
                }
                catch (Exception ex)
                {
                    // Every exception, bad arguments included, is traced and turned into false, so
                    // callers see only the boolean.
                    TraceWriter.TraceIscsiLogonFailed(target.TargetName, portal.InitiatorName, portal.InitiatorPortNumber, portal.PortalAddress, ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Logs out every session of the target.
        /// </summary>
        public static Task DisconnectTargetAsync(string iqn)
        {
            // Sessions are matched by exact, case-sensitive target name; a target with no sessions
            // leads to no logout.
            return Task.Run(() => IscsiSession.GetInstances().Where(s => s.TargetName == iqn).ForEach(s => s.Logout()));
        }
    }
}
