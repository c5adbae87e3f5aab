using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using PelroTo.Vss.Common.Storage;
using PelroTo.Vss.Common.Windows;
using Xunit;

namespace PelroToVss.Tests
{
    /// <summary>
    /// WindowsSystem over stubs/Wmi, each test on a host file of its own, against the stand-in
    /// cluster whose iSCSI portal listens on 127.0.0.1:3260.
    /// </summary>
    public class WindowsSystemTests : IClassFixture<WindowsSystemTests.Cluster>, IDisposable
    {
        public class Cluster : StandInCluster
        {
            public Cluster() : base("127.0.0.1") { }
        }

        private const string Volume1 = "iqn.2010-01.com.example:volume1";
        private const string Volume2 = "iqn.2010-01.com.example:volume2";
        /// <summary>
        /// Matches the InstanceName of the portal info in Host, so the iSCSI initiator found there
        /// carries this name.
        /// </summary>
        private const string Hba = @"ROOT\ISCSIPRT\0000_0";

        /// <summary>
        /// Namespace holds the WMI instances the stub serves, and each Target element lists the
        /// portals through which that target can be reached.
        /// </summary>
        private const string Host = @"<Host>
  <Namespace Name='root\wmi'>
    <Instance Class='MSiSCSIInitiator_MethodClass'><String Name='iSCSINodeName'>iqn.1991-05.com.microsoft:host</String></Instance>
    <Instance Class='MSiSCSI_PortalInfoClass'>
      <String Name='InstanceName'>ROOT\ISCSIPRT\0000_0</String>
      <Array Name='PortalInformation'>
        <Object Class='ISCSI_PortalInfo'><Object Name='IPAddr' Class='ISCSI_IP_Address'><UInt32 Name='IpV4Address'>16777343</UInt32></Object></Object>
      </Array>
    </Instance>
    <Instance Class='MSFC_FibrePortHBAAttributes'>
      <Object Name='Attributes' Class='MSFC_HBAPortAttributesResults'>
        <Bytes Name='NodeWWN'>20:00:00:25:b5:00:00:01</Bytes><Bytes Name='PortWWN'>21:00:00:25:b5:00:00:02</Bytes>
      </Object>
    </Instance>
  </Namespace>
  <Target Name='iqn.2010-01.com.example:volume1'><Portal Address='127.0.0.1' Port='3260' /></Target>
  <Target Name='iqn.2010-01.com.example:volume2'><Portal Address='127.0.0.1' Port='3260' /><Portal Address='127.0.0.6' Port='3260' /></Target>
</Host>";

        private readonly string _hostFile = Path.Combine(Path.GetTempPath(), "pelroto-wmi-" + Guid.NewGuid().ToString("N") + ".xml");
        private readonly WindowsSystem _system = new WindowsSystem();
        private readonly Cluster _standIn;
        private readonly StorageCluster _cluster;

        public WindowsSystemTests(Cluster cluster)
        {
            _standIn = cluster;
            // A constructor cannot await, so .Result blocks until the connect ends.
            _cluster = StorageCluster.CreateAsync(cluster.Configuration()).Result;
            // These variables are process-wide. The event log folder is the same one LibraryTests
            // sets, so both tests find their entries in it.
            Environment.SetEnvironmentVariable("WMI_HOST_FILE", _hostFile);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "pelroto-eventlog"));
            File.WriteAllText(_hostFile, Host);
        }

        public void Dispose()
        {
            File.Delete(_hostFile);
        }

        private XElement[] Instances(string className)
        {
            // The file is reloaded on every call, so it shows what the stub wrote since.
            return XDocument.Load(_hostFile).Descendants("Instance").Where(e => (string)e.Attribute("Class") == className).ToArray();
        }

        private static string Property(XElement instance, string name)
        {
            // Takes the first descendant with that Name at any depth, so properties nested inside
            // Array or Object elements are found too.
            return instance.Descendants().First(e => (string)e.Attribute("Name") == name).Value;
        }

        private void AddInstances(params XElement[] instances)
        {
            var document = XDocument.Load(_hostFile);
            // Appended to the root\wmi namespace, where the stub's other instances live.
            document.Root.Element("Namespace").Add(instances);
            document.Save(_hostFile);
        }

        /// <summary>
        /// A send target portal already registered for Hba on port 3260, used to set up state
        /// before a call.
        /// </summary>
        private static XElement SendTargetPortal(string address)
        {
            return XElement.Parse($@"<Instance Class='MSiSCSIInitiator_SendTargetPortalClass'><String Name='PortalAddress'>{address}</String>
                <UInt16 Name='PortalPort'>3260</UInt16><String Name='InitiatorName'>{Hba}</String><UInt32 Name='InitiatorPortNumber'>0</UInt32></Instance>");
        }

        /// <summary>
        /// A session to target whose connection carries the portal address. The disconnect test
        /// relies on these addresses to tell which portals are still in use.
        /// </summary>
        private static XElement Session(string target, string address)
        {
            return XElement.Parse($@"<Instance Class='MSiSCSIInitiator_SessionClass'><String Name='TargetName'>{target}</String>
                <Array Name='ConnectionInformation'><Object Class='MSiSCSIInitiator_ConnectionInformation'><String Name='TargetAddress'>{address}</String></Object></Array></Instance>");
        }

        [Fact]
        public async Task GetHostInitiatorsGivesTheIscsiAndFibreChannelInitiators()
        {
            var initiators = (await _system.GetHostInitiatorsAsync()).ToList();

            var fibreChannel = Assert.Single(initiators.OfType<FibreChannelInitiator>());
            // The Fibre Channel initiator takes its node and port WWNs from the
            // MSFC_FibrePortHBAAttributes instance.
            Assert.Equal(WorldWideName.Parse("20:00:00:25:b5:00:00:01"), fibreChannel.NodeWwn);
            Assert.Equal(WorldWideName.Parse("21:00:00:25:b5:00:00:02"), fibreChannel.PortWwn);
            var iscsi = Assert.Single(initiators.OfType<IscsiInitiator>());
            Assert.Equal(Hba, iscsi.InstanceName);
            // The single port address comes from the portal info's PortalInformation.
            Assert.Equal(new[] { IPAddress.Loopback }, iscsi.PortAddresses);
        }

        [Fact]
        public async Task WithoutANodeNameThereIsNoIscsiInitiatorAndTheFailureIsTraced()
        {
            var document = XDocument.Load(_hostFile);
            // Removes the instance that holds iSCSINodeName.
            document.Descendants("Instance").First(e => (string)e.Attribute("Class") == "MSiSCSIInitiator_MethodClass").Remove();
            document.Save(_hostFile);
            // Entries are counted before and after because the log folder keeps earlier ones.
            // Exactly one new entry is expected.
            Func<int> traced = () => new EventLog("Application").Entries.Cast<EventLogEntry>().Count(e => e.Message.StartsWith("Unable to obtain iSCSI IQN"));
            var tracedBefore = traced();

            var initiators = (await _system.GetHostInitiatorsAsync()).ToList();

            Assert.Empty(initiators.OfType<IscsiInitiator>());
            // The Fibre Channel initiator is still returned, so the failure drops only the iSCSI
            // one.
            Assert.Single(initiators.OfType<FibreChannelInitiator>());
            Assert.Equal(tracedBefore + 1, traced());
        }

        [Fact]
        public async Task ConnectAddsASendTargetPortalForTheReachablePathAndLogsEveryVolumeIn()
        {
            var initiators = (await _system.GetHostInitiatorsAsync()).ToArray();
            var portals = new PortalBase[]
            {
                new IscsiPortal(_cluster, IPAddress.Loopback, 3260),
                new IscsiPortal(_cluster, IPAddress.Parse("127.0.0.5"), 3260)
            };

            await _system.ValidateConnectVolumesAsync(new[] { new StorageVolume(_cluster, Volume1), new StorageVolume(_cluster, Volume2) }, initiators, portals);

            // Only one send target portal is added: the reachable loopback one.
            var sendTargetPortal = Assert.Single(Instances("MSiSCSIInitiator_SendTargetPortalClass"));
            Assert.Equal("127.0.0.1", Property(sendTargetPortal, "PortalAddress"));
            Assert.Equal(Hba, Property(sendTargetPortal, "InitiatorName"));
            // Both volumes are logged in. The names are sorted because the order of sessions is
            // not asserted.
            Assert.Equal(new[] { Volume1, Volume2 }, Instances("MSiSCSIInitiator_SessionClass").Select(s => Property(s, "TargetName")).OrderBy(n => n));
        }

        [Fact]
        public async Task APortalClusterWithoutVolumesIsSkipped()
        {
            var initiators = (await _system.GetHostInitiatorsAsync()).ToArray();
            var otherCluster = await StorageCluster.CreateAsync(_standIn.Configuration());
            var portals = new PortalBase[]
            {
                new IscsiPortal(otherCluster, IPAddress.Parse("127.0.0.6"), 3260),
                new IscsiPortal(_cluster, IPAddress.Loopback, 3260)
            };

            await _system.ValidateConnectVolumesAsync(new[] { new StorageVolume(_cluster, Volume1) }, initiators, portals);

            // Only volume1 gets a session. The other cluster's portal is skipped, so volume2 is
            // not logged in through it.
            Assert.Equal(new[] { Volume1 }, Instances("MSiSCSIInitiator_SessionClass").Select(s => Property(s, "TargetName")));
        }

        [Fact]
        public async Task AVolumeThatNoPortalListsCannotBeConnected()
        {
            var initiators = (await _system.GetHostInitiatorsAsync()).ToArray();
            // An IQN that no Target in Host lists.
            var volumes = new[] { new StorageVolume(_cluster, "iqn.2010-01.com.example:missing") };

            var ex = await Assert.ThrowsAsync<ApplicationException>(() =>
                _system.ValidateConnectVolumesAsync(volumes, initiators, new PortalBase[] { new IscsiPortal(_cluster, IPAddress.Loopback, 3260) }));

            Assert.Contains("iqn.2010-01.com.example:missing", ex.Message);
            // The failure leaves no session behind.
            Assert.Empty(Instances("MSiSCSIInitiator_SessionClass"));
        }

        [Fact]
        public async Task DisconnectLogsOutAndRemovesThePortalsLeftUnused()
        {
            AddInstances(SendTargetPortal("127.0.0.1"), SendTargetPortal("127.0.0.6"),
                Session(Volume1, "127.0.0.1"), Session(Volume2, "127.0.0.6"));

            await _system.DisconnectVolumesAsync(new[] { new StorageVolume(_cluster, Volume1) });

            Assert.Equal(new[] { Volume2 }, Instances("MSiSCSIInitiator_SessionClass").Select(s => Property(s, "TargetName")));
            Assert.Equal(new[] { "127.0.0.6" }, Instances("MSiSCSIInitiator_SendTargetPortalClass").Select(p => Property(p, "PortalAddress")));
        }

        [Fact]
        public async Task RefreshListsTheTargetsReachableThroughTheSendTargetPortals()
        {
            AddInstances(SendTargetPortal("127.0.0.6"));

            await _system.RefreshVolumesAsync();

            Assert.Equal(new[] { Volume2 }, Instances("MSiSCSIInitiator_TargetClass").Select(t => Property(t, "TargetName")));
        }
    }
}
