/*
 * Checks the cluster configuration files on disk: the V2 store with passwords encrypted under a
 * named key container, the V1 store, and the converter that upgrades one into the other. Each test
 * instance works in its own temp folder and key container, both named with a fresh GUID, and
 * Dispose deletes both. NewFile is the V2 file and OldFile the V1 file in that folder. Results are
 * read back through freshly opened providers, so they come from the file rather than from the
 * provider that wrote it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using PelroTo.Vss.Common.Configuration;
using PelroTo.Vss.Common.Encryption;
using PelroTo.Vss.Common.Exceptions;
using PelroTo.Vss.Core.Converter;
using Xunit;

namespace PelroToVss.Tests
{
    public class ConfigurationTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "pelroto-" + Guid.NewGuid().ToString("N"));
        private readonly string _container = "PelroToVssTest" + Guid.NewGuid().ToString("N");

        public ConfigurationTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            PublicPrivateEncryptionProvider.ClearKeyContainer(_container);
            Directory.Delete(_folder, true);
        }

        private string NewFile => Path.Combine(_folder, "clusterinfo.xml");

        private string OldFile => Path.Combine(_folder, "old.xml");

        private static ClusterConfiguration Cluster(string id, string password)
        {
            return new ClusterConfiguration
            {
                ClusterId = id,
                ClusterName = "name-" + id,
                MvipAddress = "10.0.0." + id.Length,
                Username = "admin",
                Password = password.ToSecureString(),
                SnapshotPrefix = "snap",
                ClonePrefix = "clone"
            };
        }

        [Fact]
        public async Task ClustersRoundTripWithTheirPasswordsEncrypted()
        {
            var store = ConfigUtils.GetV2ConfigurationProvider(true, NewFile, _container);
            Assert.True(await store.AddClusterConfigurationAsync(Cluster("a", "first-Secret")));
            Assert.True(await store.AddClusterConfigurationAsync(Cluster("bb", "second-Secret")));
            // A second add with an ID already stored returns false rather than throwing. The first
            // password is kept, since the read-back still expects "first-Secret".
            Assert.False(await store.AddClusterConfigurationAsync(Cluster("a", "other")));

            // Opened with create false through the same container, so the file must exist and its
            // passwords must decrypt with that container's key.
            var read = (await ConfigUtils.GetV2ConfigurationProvider(false, NewFile, _container).GetClusterConfigurationsAsync()).ToList();

            Assert.Equal(new[] { Cluster("a", "first-Secret"), Cluster("bb", "second-Secret") }, read);
            Assert.Equal("snap", read[1].SnapshotPrefix);
            // Both passwords contain "Secret", so the file text must hold neither of them in plain
            // form.
            Assert.DoesNotContain("Secret", File.ReadAllText(NewFile));
        }

        [Fact]
        public async Task RemoveDropsOnlyThatCluster()
        {
            var store = ConfigUtils.GetV2ConfigurationProvider(true, NewFile, _container);
            await store.AddClusterConfigurationAsync(Cluster("a", "one"));
            await store.AddClusterConfigurationAsync(Cluster("bb", "two"));

            await store.RemoveClusterConfigurationAsync("a");

            Assert.Equal(new[] { "bb" }, (await store.GetClusterConfigurationsAsync()).Select(c => c.ClusterId));
        }

        [Fact]
        public void AConfigurationWithUnsetFieldsEqualsNoOther()
        {
            var withoutPassword = Cluster("a", "one");
            withoutPassword.Password = null;

            // A default configuration, and one whose password is null, both compare unequal to a
            // fully set one. So the round-trip asserts also compare passwords.
            Assert.False(new ClusterConfiguration().Equals(Cluster("a", "one")));
            Assert.False(withoutPassword.Equals(Cluster("a", "one")));
        }

        [Fact]
        public void WithoutCreateAMissingFileGivesNoStore()
        {
            // With create false, a missing file gives null for both versions, and no file is made.
            Assert.Null(ConfigUtils.GetV2ConfigurationProvider(false, NewFile, _container));
            Assert.Null(ConfigUtils.GetV1ConfigurationProvider(false, OldFile));
            Assert.False(File.Exists(NewFile));
        }

        [Fact]
        public async Task AnUnreadableFileIsSetAsideAndAnEmptyStoreStarted()
        {
            // Cut-off XML that cannot be parsed.
            File.WriteAllText(NewFile, "<ClusterConfigurations><Cluster>");
            var store = ConfigUtils.GetV2ConfigurationProvider(true, NewFile, _container);

            // The first read throws, and the file's text is set aside as clusterinfo.invalid
            // beside it. The next read then starts from an empty store.
            await Assert.ThrowsAsync<ConfigurationException>(() => store.GetClusterConfigurationsAsync());

            Assert.Equal("<ClusterConfigurations><Cluster>", File.ReadAllText(Path.Combine(_folder, "clusterinfo.invalid")));
            Assert.Empty(await store.GetClusterConfigurationsAsync());
        }

        [Fact]
        public async Task AnotherKeyContainerCannotReadThePasswords()
        {
            await ConfigUtils.GetV2ConfigurationProvider(true, NewFile, _container).AddClusterConfigurationAsync(Cluster("a", "one"));
            var otherContainer = _container + "Other";
            try
            {
                // Opening the file under another container succeeds. The failure comes only when
                // the configurations are read back.
                var store = ConfigUtils.GetV2ConfigurationProvider(true, NewFile, otherContainer);
                await Assert.ThrowsAsync<ConfigurationException>(() => store.GetClusterConfigurationsAsync());
            }
            finally
            {
                // Dispose clears only _container, so the second container is cleared here, even
                // when the assert fails.
                PublicPrivateEncryptionProvider.ClearKeyContainer(otherContainer);
            }
        }

        [Fact]
        public async Task UpgradeMovesTheOldFileIntoTheNewOneAndSkipsDuplicates()
        {
            var oldStore = ConfigUtils.GetV1ConfigurationProvider(true, OldFile);
            await oldStore.AddClusterConfigurationAsync(Cluster("a", "one"));
            await oldStore.AddClusterConfigurationAsync(Cluster("bb", "two"));
            // The V1 file is edited as XML to append a copy of its first Cluster element, so
            // cluster "a" appears twice.
            var oldDocument = XDocument.Load(OldFile);
            oldDocument.Root.Add(oldDocument.Root.Elements("Cluster").First());
            oldDocument.Save(OldFile);

            // Returns 0 and deletes the old file. The new file holds each cluster once, in the old
            // order, so the repeated "a" was skipped.
            Assert.Equal(0, ConfigurationConverter.UpgradeConfiguration(OldFile, NewFile, _container));

            Assert.False(File.Exists(OldFile));
            var upgraded = await ConfigUtils.GetV2ConfigurationProvider(false, NewFile, _container).GetClusterConfigurationsAsync();
            Assert.Equal(new[] { Cluster("a", "one"), Cluster("bb", "two") }, upgraded);
        }

        [Fact]
        public async Task UpgradeLeavesAnExistingNewFileAlone()
        {
            await ConfigUtils.GetV1ConfigurationProvider(true, OldFile).AddClusterConfigurationAsync(Cluster("a", "one"));
            await ConfigUtils.GetV2ConfigurationProvider(true, NewFile, _container).AddClusterConfigurationAsync(Cluster("bb", "two"));

            // When the new file already exists, the async form returns false, keeps the old file,
            // and leaves the new file without cluster "a".
            Assert.False(await ConfigurationConverter.UpgradeConfigurationAsync(OldFile, NewFile, _container));

            Assert.True(File.Exists(OldFile));
            Assert.Equal(new[] { "bb" }, (await ConfigUtils.GetV2ConfigurationProvider(false, NewFile, _container).GetClusterConfigurationsAsync()).Select(c => c.ClusterId));
        }
    }
}
