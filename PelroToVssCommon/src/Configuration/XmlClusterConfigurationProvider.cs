/*
 * Keeps cluster configurations as Cluster elements under a ClusterConfigurations root in one XML
 * file. Every call reads the whole file again, and every change rewrites it. The three public
 * operations run on the thread pool under one static lock shared by every instance of every
 * derived store, so their reads and writes within the process never interleave. Passwords pass
 * through the derived class's Protect and Unprotect, which receive the document root so they can
 * read key material kept for the whole store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using PelroTo.Vss.Common.Encryption;
using PelroTo.Vss.Common.Exceptions;
using PelroTo.Vss.Common.Tracing;

namespace PelroTo.Vss.Common.Configuration
{
    /// <summary>
    /// Keeps cluster configurations in an XML file, one Cluster element each. Derived stores
    /// decide how the passwords are protected.
    /// </summary>
    public abstract class XmlClusterConfigurationProvider : IClusterConfigurationProvider
    {
        /// <summary>
        /// Static, so it serializes access across all instances and derived types, even those with
        /// different file paths.
        /// </summary>
        private static readonly object FileLock = new object();

        protected XmlClusterConfigurationProvider(string filePath)
        {
            FilePath = filePath;
        }

        private string FilePath { get; }

        #region IClusterConfigurationProvider

        public Task<IEnumerable<ClusterConfiguration>> GetClusterConfigurationsAsync()
        {
            return Task.Run(() =>
            {
                lock (FileLock)
                {
                    // Load unprotects every password, so one password that fails to decrypt makes
                    // the whole read fail and the file be renamed.
                    Load(out var clusters);
                    return clusters.AsEnumerable();
                }
            });
        }

        public Task<bool> AddClusterConfigurationAsync(ClusterConfiguration configuration)
        {
            return Task.Run(() =>
            {
                lock (FileLock)
                {
                    var document = Load(out var clusters);
                    // Duplicates are found by ordinal string equality of ClusterId, so ids that
                    // differ only in case are both stored.
                    if (clusters.Any(c => c.ClusterId == configuration.ClusterId))
                    {
                        return false;
                    }

                    // The root is passed so Protect can read the store's key element; the new
                    // Cluster is appended after it is built.
                    document.Root.Add(ToElement(document.Root, configuration));
                    Save(document);
                    return true;
                }
            });
        }

        public Task RemoveClusterConfigurationAsync(string clusterId)
        {
            return Task.Run(() =>
            {
                lock (FileLock)
                {
                    var document = Load(out _);
                    // Removes every matching Cluster; the file is rewritten even when nothing
                    // matched.
                    document.Root.Elements("Cluster").Where(e => (string)e.Element("ClusterId") == clusterId).Remove();
                    Save(document);
                }
            });
        }

        #endregion

        #region Password protection

        protected abstract byte[] Protect(XElement store, byte[] data);

        protected abstract byte[] Unprotect(XElement store, byte[] data);

        protected virtual XDocument CreateEmptyStore()
        {
            return new XDocument(new XElement("ClusterConfigurations"));
        }

        #endregion

        /// <summary>
        /// Not called from the base constructor: CreateEmptyStore is virtual, and an override may
        /// read fields that the derived constructor sets only after the base one returns.
        /// </summary>
        protected void CreateIfMissing()
        {
            lock (FileLock)
            {
                if (!File.Exists(FilePath))
                {
                    Save(CreateEmptyStore());
                }
            }
        }

        /// <summary>
        /// Reads the file and every configuration in it. A file that cannot be read is traced,
        /// renamed with an .invalid extension and replaced by an empty store before the failure is
        /// reported.
        /// </summary>
        private XDocument Load(out List<ClusterConfiguration> clusters)
        {
            try
            {
                var document = XDocument.Load(FilePath);
                clusters = document.Root.Elements("Cluster").Select(e => FromElement(e)).ToList();
                return document;
            }
            catch (Exception ex)
            {
                TraceWriter.TraceInvalidConfigurationFile(ex.Message);

                // For example, clusters.xml becomes clusters.invalid; an older .invalid file is
                // deleted first so that the move does not fail.
                var invalidPath = Path.ChangeExtension(FilePath, ".invalid");
                File.Delete(invalidPath);
                File.Move(FilePath, invalidPath);
                // The empty store replaces the bad file so the next call starts empty, but this
                // call still throws.
                Save(CreateEmptyStore());

                throw new ConfigurationException(String.Format("The cluster configuration file [{0}] could not be read and was renamed to [{1}]: {2}",
                    FilePath, invalidPath, ex.Message), ex);
            }
        }

        private void Save(XDocument document)
        {
            // Creates the folder tree on first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            document.Save(FilePath);
        }

        private XElement ToElement(XElement store, ClusterConfiguration configuration)
        {
            // The password is encoded as UTF-16 before protection; FromElement decodes with the
            // same encoding, so the two must change together.
            var password = Protect(store, Encoding.Unicode.GetBytes(configuration.Password.ToUnsecureString()));

            return new XElement("Cluster",
                new XElement("ClusterId", configuration.ClusterId),
                new XElement("MvipAddress", configuration.MvipAddress),
                new XElement("ClusterName", configuration.ClusterName),
                new XElement("Username", configuration.Username),
                new XElement("Password", Convert.ToBase64String(password)),
                new XElement("SnapshotPrefix", configuration.SnapshotPrefix),
                new XElement("ClonePrefix", configuration.ClonePrefix));
        }

        private ClusterConfiguration FromElement(XElement cluster)
        {
            // Uses the element's own document root, the same root that ToElement passed to
            // Protect.
            var password = Unprotect(cluster.Document.Root, Convert.FromBase64String((string)cluster.Element("Password")));

            return new ClusterConfiguration
            {
                ClusterId = (string)cluster.Element("ClusterId"),
                MvipAddress = (string)cluster.Element("MvipAddress"),
                ClusterName = (string)cluster.Element("ClusterName"),
                Username = (string)cluster.Element("Username"),
                Password = Encoding.Unicode.GetString(password).ToSecureString(),
                SnapshotPrefix = (string)cluster.Element("SnapshotPrefix"),
                ClonePrefix = (string)cluster.Element("ClonePrefix")
            };
        }
    }
}
