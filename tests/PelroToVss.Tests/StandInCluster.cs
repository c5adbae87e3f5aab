/*
 * Starts the stubs/StorageCluster program with dotnet on the address a subclass gives, and kills
 * it on Dispose. Each test class derives a nested Cluster with its own loopback address and takes
 * it as an xUnit class fixture. The constructor blocks until the stub's first output line and
 * throws unless that line says "listening", so tests only run against a stub that is ready. The
 * name, ID, user name and password passed on the command line are the values tests later expect
 * back.
 */
using System;
using System.Diagnostics;
using System.IO;
using PelroTo.Vss.Common.Configuration;
using PelroTo.Vss.Common.Encryption;

namespace PelroToVss.Tests
{
    /// <summary>
    /// Runs stubs/StorageCluster on a loopback address for the length of a test class.
    /// </summary>
    public abstract class StandInCluster : IDisposable
    {
        public const string Username = "admin";
        /// <summary>
        /// The braces make the password a format pattern as well, and tests compare it verbatim
        /// wherever it comes back.
        /// </summary>
        public const string Password = "s3cret{0}";

        private readonly Process _process;

        protected StandInCluster(string address)
        {
            Address = address;
            ClusterName = "cluster-" + address;
            // The first eight hex digits of a new GUID, so each fixture has a fresh ID.
            ClusterId = Guid.NewGuid().ToString("N").Substring(0, 8);
            var standIn = Path.Combine(RepositoryRoot, "stubs", "StorageCluster", "bin", "Debug", "net10.0", "StorageCluster.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{standIn}\" {address} {ClusterName} {ClusterId} {Username} {Password}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // ReadLine blocks until the first line arrives. It returns null if the stub's output
            // ends first.
            var ready = _process.StandardOutput.ReadLine();
            if (ready == null || !ready.Contains("listening"))
            {
                throw new InvalidOperationException("The stand-in cluster did not start on " + address);
            }
        }

        public string Address { get; }

        public string ClusterName { get; }

        public string ClusterId { get; }

        /// <summary>
        /// Walks up from the test binaries to the first folder holding PelroToVss.slnx. If no
        /// ancestor holds it, Parent becomes null and the loop throws a NullReferenceException.
        /// </summary>
        public static string RepositoryRoot
        {
            get
            {
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "PelroToVss.slnx")))
                {
                    directory = directory.Parent;
                }
                return directory.FullName;
            }
        }

        /// <summary>
        /// ClusterId and ClusterName are left unset, and tests that need them copy them from the
        /// fixture. The password can be overridden, for example to send a wrong one.
        /// </summary>
        public ClusterConfiguration Configuration(string password = Password)
        {
            return new ClusterConfiguration
            {
                MvipAddress = Address,
                Username = Username,
                Password = password.ToSecureString(),
                SnapshotPrefix = "snap",
                ClonePrefix = "clone"
            };
        }

        public void Dispose()
        {
            // Waiting after Kill makes sure the stub has ended before the fixture is gone.
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
