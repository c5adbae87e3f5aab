/*
 * Exercises the config tool's view models against a real V2 store that lives in a temp file and
 * key container of each test's own. The test class itself serves as the message and exception
 * service, collecting every warning, error and exception text in _messages so a test can require
 * that none appeared. A ClusterSetViewModel is built over the store. Tests either save through a
 * ClusterViewModel's command or seed the store directly and call LoadClustersAsync, then check
 * that view model state and store contents agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PelroTo.Vss.Common.Configuration;
using PelroTo.Vss.Common.Encryption;
using PelroTo.Vss.ConfigTool;
using PelroTo.Vss.ConfigTool.ViewModel;
using Xunit;

namespace PelroToVss.Tests
{
    /// <summary>
    /// The config tool's view models on the paths that touch no WPF type, over a real store.
    /// </summary>
    public class ConfigToolTests : IClassFixture<ConfigToolTests.Cluster>, IDisposable, IMessageService, IExceptionService
    {
        public class Cluster : StandInCluster
        {
            public Cluster() : base("127.0.0.4") { }
        }

        private readonly Cluster _cluster;
        /// <summary>
        /// Both names carry a fresh GUID, and xUnit builds one instance per test, so each test has
        /// its own file and key container.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "pelroto-tool-" + Guid.NewGuid().ToString("N") + ".xml");
        private readonly string _container = "PelroToVssTool" + Guid.NewGuid().ToString("N");
        private readonly List<string> _messages = new List<string>();
        private readonly IClusterConfigurationProvider _store;
        private readonly ClusterSetViewModel _clusterSet;

        public ConfigToolTests(Cluster cluster)
        {
            _cluster = cluster;
            // create is true, so a missing file still yields a store rather than null.
            _store = ConfigUtils.GetV2ConfigurationProvider(true, _file, _container);
            _clusterSet = new ClusterSetViewModel(_store, this, this);
        }

        public void Dispose()
        {
            // Clearing the container drops this test's key, and deleting the file removes the
            // encrypted passwords with it.
            PublicPrivateEncryptionProvider.ClearKeyContainer(_container);
            File.Delete(_file);
        }

        void IMessageService.DisplayWarningMessage(string message) => _messages.Add(message);

        void IMessageService.DisplayErrorMessage(string message) => _messages.Add(message);

        /// <summary>
        /// The exception is recorded instead of terminating the process. Tests that assert
        /// _messages is empty fail on it.
        /// </summary>
        void IExceptionService.LogUnhandledExceptionAndTerminate(Exception ex) => _messages.Add(ex.ToString());

        private async Task StoreTheClusterAndLoadAsync()
        {
            var configuration = _cluster.Configuration();
            configuration.ClusterId = _cluster.ClusterId;
            configuration.ClusterName = _cluster.ClusterName;
            await _store.AddClusterConfigurationAsync(configuration);
            await _clusterSet.LoadClustersAsync();
        }

        [Fact]
        public async Task ASavedNewClusterLandsInTheStoreAndTheList()
        {
            // As CreateNewCluster makes it, then filled in as the user does.
            var cluster = new ClusterViewModel(new ClusterConfiguration { ClusterName = "New Cluster", SnapshotPrefix = "snap", ClonePrefix = "clone" },
                _clusterSet, this, this);
            _clusterSet.SelectedCluster = cluster;
            cluster.MvipAddress = _cluster.Address;
            cluster.Username = StandInCluster.Username;
            cluster.Password = StandInCluster.Password.ToSecureString();
            // Saving is enabled once the address, user name and password are filled in.
            Assert.True(cluster.SaveEnabled);

            // The command is cast to IAsyncCommand so the test can await the whole save before
            // checking its results.
            await ((IAsyncCommand)cluster.SaveClusterCommand).ExecuteAsync(null);

            Assert.Empty(_messages);
            Assert.Equal(StorageClusterState.Valid, cluster.State);
            Assert.Equal(_cluster.ClusterId, Assert.Single(_clusterSet.Clusters).ClusterId);
            var stored = Assert.Single(await _store.GetClusterConfigurationsAsync());
            Assert.Equal(_cluster.ClusterName, stored.ClusterName);
            Assert.Equal(StandInCluster.Password, stored.Password.ToUnsecureString());
            // With the saved cluster selected, removal becomes enabled.
            Assert.True(_clusterSet.RemoveEnabled);
        }

        [Fact]
        public async Task StoredClustersAreLoadedConnectedAndRemoved()
        {
            await StoreTheClusterAndLoadAsync();

            var cluster = Assert.Single(_clusterSet.Clusters);
            // Loading from the store leaves the cluster Valid without any save.
            Assert.Equal(StorageClusterState.Valid, cluster.State);
            Assert.True(_clusterSet.RefreshEnabled);

            _clusterSet.SelectedCluster = cluster;
            // Removal acts on the selected cluster, which is why the selection is set first.
            await ((IAsyncCommand)_clusterSet.RemoveClusterCommand).ExecuteAsync(null);

            Assert.Empty(_messages);
            Assert.Empty(_clusterSet.Clusters);
            Assert.Empty(await _store.GetClusterConfigurationsAsync());
        }

        [Fact]
        public async Task ANewClusterWithAListedIdIsRefusedAndShownInvalid()
        {
            await StoreTheClusterAndLoadAsync();
            // Same address, and therefore the same cluster ID, as the cluster already stored and
            // listed.
            var duplicate = new ClusterViewModel(_cluster.Configuration(), _clusterSet, this, this);
            _clusterSet.SelectedCluster = duplicate;

            // The error text itself is a WPF resource, which cannot be looked up here.
            await ((IAsyncCommand)duplicate.SaveClusterCommand).ExecuteAsync(null);

            // The refused save leaves the state Invalid and ClusterId null, and neither the list
            // nor the store gains a second entry.
            Assert.Equal(StorageClusterState.Invalid, duplicate.State);
            Assert.Null(duplicate.ClusterId);
            Assert.Single(_clusterSet.Clusters);
            Assert.Single(await _store.GetClusterConfigurationsAsync());
        }
    }
}
