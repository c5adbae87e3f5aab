using System;
using System.Threading;
using System.Threading.Tasks;
using PelroTo.Vss.Common.Storage;
using Xunit;

namespace PelroToVss.Tests
{
    public class StorageClusterTests : IClassFixture<StorageClusterTests.Cluster>
    {
        public class Cluster : StandInCluster
        {
            public Cluster() : base("127.0.0.2") { }
        }

        private readonly Cluster _cluster;

        public StorageClusterTests(Cluster cluster)
        {
            _cluster = cluster;
        }

        [Fact]
        public async Task CreateAsyncReturnsTheClustersIdAndName()
        {
            var storageCluster = await StorageCluster.CreateAsync(_cluster.Configuration());

            Assert.Equal(_cluster.ClusterId, storageCluster.ClusterId);
            Assert.Equal(_cluster.ClusterName, storageCluster.ClusterName);
        }

        [Fact]
        public async Task AWrongPasswordThrowsAReadableMessage()
        {
            // The stub was started with the fixture's password, so "wrong" is refused.
            var ex = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => StorageCluster.CreateAsync(_cluster.Configuration("wrong")));

            Assert.Contains("refused the user name or password", ex.Message);
        }

        [Fact]
        public async Task ACancelledTokenEndsTheConnect()
        {
            // The token is cancelled before the call. ThrowsAny also accepts derived types such as
            // TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => StorageCluster.CreateAsync(_cluster.Configuration(), new CancellationToken(true)));
        }

        [Fact]
        public async Task AnAddressWhereNoClusterListensFails()
        {
            var configuration = _cluster.Configuration();
            configuration.MvipAddress = "127.0.0.9";

            await Assert.ThrowsAnyAsync<Exception>(() => StorageCluster.CreateAsync(configuration));
        }
    }
}
