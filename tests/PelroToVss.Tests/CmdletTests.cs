using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PelroToVss.Tests
{
    /// <summary>
    /// Runs the cmdlets as a user does, through stubs/PowerShell, on the machine's store.
    /// </summary>
    public class CmdletTests : IClassFixture<CmdletTests.Cluster>, IDisposable
    {
        public class Cluster : StandInCluster
        {
            public Cluster() : base("127.0.0.3") { }
        }

        private readonly Cluster _cluster;

        public CmdletTests(Cluster cluster)
        {
            _cluster = cluster;
        }

        /// <summary>
        /// The result is ignored. A test that has already removed the entry, where Remove exits
        /// with 1, still cleans up without failing.
        /// </summary>
        public void Dispose()
        {
            Run("Remove-SFVSSClusterConfiguration -Force " + _cluster.ClusterId);
        }

        /// <summary>
        /// Run wraps the whole command line in double quotes, so neither this text nor the
        /// single-quoted password may contain a double quote.
        /// </summary>
        private string New => $"New-SFVSSClusterConfiguration -MvipAddress {_cluster.Address} -Username {StandInCluster.Username} -Password '{StandInCluster.Password}'";

        /// <summary>
        /// Returns the exit code as Item1, standard output as Item2 and standard error as Item3.
        /// The input is written and then the stream is closed, so a confirmation or credential
        /// prompt reads that text and then sees end of input instead of waiting.
        /// </summary>
        private static Tuple<int, string, string> Run(string commandLine, string input = "")
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            using (var host = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "PowerShell.exe")}\" \"{Path.Combine(folder, "PelroTo.Vss.Common.dll")}\" \"{commandLine}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }))
            {
                host.StandardInput.Write(input);
                host.StandardInput.Close();
                // Standard output is read asynchronously while standard error is read to the end.
                // This way neither pipe can fill up and block the host while the other one is
                // being drained.
                var output = host.StandardOutput.ReadToEndAsync();
                var error = host.StandardError.ReadToEnd();
                host.WaitForExit();
                return Tuple.Create(host.ExitCode, output.Result, error);
            }
        }

        [Fact]
        public void NewStoresTheClusterAndGetListsIt()
        {
            // The host prints the properties with their names padded to one width, and the asserts
            // match that spacing exactly.
            var created = Run(New + " -SnapshotPrefix daily");

            Assert.Equal(0, created.Item1);
            Assert.Contains("ClusterId      : " + _cluster.ClusterId, created.Item2);
            Assert.Contains("ClusterName    : " + _cluster.ClusterName, created.Item2);
            Assert.Contains("SnapshotPrefix : daily", created.Item2);
            // A separate host process lists the store, so the entry must have been persisted, not
            // only printed.
            Assert.Contains("ClusterId      : " + _cluster.ClusterId, Run("Get-SFVSSClusterConfiguration").Item2);
        }

        [Fact]
        public void NewForAClusterAlreadyStoredFails()
        {
            Assert.Equal(0, Run(New).Item1);

            var again = Run($"New-SFVSSClusterConfiguration -MvipAddress {_cluster.Address} -Credential {StandInCluster.Username}", StandInCluster.Password + "\n");

            Assert.Equal(1, again.Item1);
            Assert.Contains($"A duplicate connection was attempted to storage cluster [{_cluster.ClusterName}].", again.Item3);
        }

        [Fact]
        public void RemoveByIdAndByPipe()
        {
            Run(New);
            // -WhatIf prints "What if:" and leaves the entry in place, which the next steps rely
            // on.
            Assert.Contains("What if:", Run("Remove-SFVSSClusterConfiguration -WhatIf -ClusterId " + _cluster.ClusterId).Item2);
            // Without -Force, Remove asks for confirmation. Answering "n" keeps the entry and
            // answering "y" removes it.
            Run("Remove-SFVSSClusterConfiguration -ClusterId " + _cluster.ClusterId, "n\n");
            Assert.Contains(_cluster.ClusterId, Run("Get-SFVSSClusterConfiguration").Item2);

            Run("Remove-SFVSSClusterConfiguration -ClusterId " + _cluster.ClusterId, "y\n");
            Assert.DoesNotContain(_cluster.ClusterId, Run("Get-SFVSSClusterConfiguration").Item2);

            Run(New);
            // Objects listed by Get, piped into Remove, must remove the entry as well.
            Assert.Equal(0, Run("Get-SFVSSClusterConfiguration | Remove-SFVSSClusterConfiguration -Force").Item1);
            Assert.DoesNotContain(_cluster.ClusterId, Run("Get-SFVSSClusterConfiguration").Item2);
        }

        [Fact]
        public void RemoveOfAnUnknownIdFails()
        {
            // The "unknown-" prefix gives an ID that cannot match the stored one.
            var removed = Run("Remove-SFVSSClusterConfiguration -Force -ClusterId unknown-" + _cluster.ClusterId);

            Assert.Equal(1, removed.Item1);
            Assert.Contains("No configuration matching the specified cluster ID was found.", removed.Item3);
        }

        [Fact]
        public void MissingOrEmptyParametersAreRefused()
        {
            // A missing mandatory ClusterId and an empty password are both refused with exit code
            // 1 and a message on standard error.
            var missing = Run("Remove-SFVSSClusterConfiguration -Force");
            var empty = Run($"New-SFVSSClusterConfiguration -MvipAddress {_cluster.Address} -Username admin -Password ''");

            Assert.Equal(1, missing.Item1);
            Assert.Contains("missing mandatory parameters: ClusterId", missing.Item3);
            Assert.Equal(1, empty.Item1);
            Assert.Contains("Cannot validate argument on parameter 'Password'", empty.Item3);
        }
    }
}
