/*
 * Adds a storage cluster configuration. Credentials come either as clear text or as a
 * PSCredential. The cmdlet then contacts the cluster to confirm the settings and learn its ID and
 * name, persists the configuration, and writes it to the pipeline. The cluster call happens before
 * anything is stored, so if it throws, nothing is persisted.
 */
using System;
using System.Management.Automation;
using PelroTo.Vss.Common.Configuration;
using PelroTo.Vss.Common.Encryption;
using PelroTo.Vss.Common.Exceptions;
using PelroTo.Vss.Common.Storage;

namespace PelroTo.Vss.Common.Powershell
{
    /// <summary>
    /// Defines a PowerShell cmdlet that adds cluster configuration information to the properties file.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "SFVSSClusterConfiguration")]
    public class NewSfvssClusterConfigurationCmdlet : ConfigCmdletBase
    {
        /// <summary>
        /// MvipAddress belongs to every parameter set, Username and Password form the ClearText
        /// set, and Credential forms the Secure set, so a call supplies one of the two credential
        /// forms.
        /// </summary>
        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty] public string MvipAddress { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "ClearText")]
        [ValidateNotNullOrEmpty] public string Username { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "ClearText")]
        [ValidateNotNullOrEmpty] public string Password { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Secure")]
        [ValidateNotNull] public PSCredential Credential { get; set; }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty] public string SnapshotPrefix { get; set; }

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty] public string ClonePrefix { get; set; }

        protected override void BeginProcessing()
        {
            // Get the username and password.
            string username;
            System.Security.SecureString password;

            // ParameterSetName holds the set PowerShell resolved from the supplied arguments, and
            // anything other than Secure is handled as ClearText.
            if (this.ParameterSetName.Equals("Secure"))
            {
                username = this.Credential.UserName;
                password = this.Credential.Password;
            }
            else
            {
                username = this.Username;
                // A whitespace-only password passes ValidateNotNullOrEmpty but makes
                // ToSecureString throw ArgumentNullException.
                password = this.Password.ToSecureString();
            }

            // Omitted prefixes fall back to the local machine name, so with neither parameter
            // given both prefixes equal the host name.
            var clusterConfig = new ClusterConfiguration()
            {
                MvipAddress = this.MvipAddress,
                Username = username,
                Password = password,
                SnapshotPrefix = this.SnapshotPrefix ?? Environment.MachineName,
                ClonePrefix = this.ClonePrefix ?? Environment.MachineName,
            };

            // Verify the specified configuration and query for the storage cluster ID and name.
            var storageCluster = RunSync(() => StorageCluster.CreateAsync(clusterConfig));

            // The ID and name come from the cluster's own reply, not from user input, and are set
            // before persistence so the stored record carries them.
            clusterConfig.ClusterId = storageCluster.ClusterId;
            clusterConfig.ClusterName = storageCluster.ClusterName;

            // Get the configuration provider instance.
            IClusterConfigurationProvider configProvider = GetConfigurationProvider();

            // Persist the configuration instance.
            var result = RunSync(() => configProvider.AddClusterConfigurationAsync(clusterConfig));

            // If persistence was not successful, throw an exception.
            if (!result)
            {
                // A false result from the provider is raised as a duplicate of the named cluster
                // instead of passing silently.
                throw new DuplicateClusterException(clusterConfig.ClusterName);
            }

            // The written object carries the password as a SecureString, not as clear text.
            WriteObject(clusterConfig);
        }
    }
}
