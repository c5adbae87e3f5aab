/*
 * Migrates cluster configurations from a v1 configuration file into a v2 one. The async method
 * returns false and changes nothing if a v2 configuration already exists or no v1 configuration is
 * found. Otherwise it clears the key container, creates the v2 directory if needed, copies every
 * v1 cluster into the v2 provider and deletes the v1 file. The synchronous wrapper blocks on that
 * task and returns 0 or -1.
 */
namespace PelroTo.Vss.Core.Converter
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using Common.Configuration;
    using Common.Encryption;
    using Common.Tracing;

    public static class ConfigurationConverter
    {
        public static async Task<bool> UpgradeConfigurationAsync(string v1Filename, string v2Filename, string containerName = null)
        {
            if (String.IsNullOrWhiteSpace(v1Filename)) throw new ArgumentNullException("v1Filename");
            if (String.IsNullOrWhiteSpace(v2Filename)) throw new ArgumentNullException("v2Filename");

            var v2Provider = ConfigUtils.GetV2ConfigurationProvider(false, v2Filename, containerName);
            // A v2 configuration that already exists means there is nothing to do, so a repeat
            // call after a successful upgrade ends here.
            if (v2Provider != null)
            {
                return false;
            }

            var v1Provider = ConfigUtils.GetV1ConfigurationProvider(false, v1Filename);
            if (v1Provider == null)
            {
                return false;
            }

            // This runs only after both checks pass, so an existing v2 setup never has its
            // container cleared.
            PublicPrivateEncryptionProvider.ClearKeyContainer(containerName);

            var fileInfo = new FileInfo(ConfigUtils.GetV2ConfigurationFilePath(v2Filename));

            if (fileInfo.DirectoryName == null)
            {
                throw new InvalidOperationException("The configuration file location is invalid!");
            }
            
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }

            v2Provider = ConfigUtils.GetV2ConfigurationProvider(true, v2Filename, containerName);

            foreach (var config in await v1Provider.GetClusterConfigurationsAsync())
            {
                // A rejected cluster is traced as a duplicate and the loop continues, so one clash
                // does not stop the rest.
                if (!await v2Provider.AddClusterConfigurationAsync(config))
                {
                    TraceWriter.TraceUpgradeDuplicateCluster(config == null ? null : config.ClusterName);
                }
            }

            try
            {
                File.Delete(ConfigUtils.GetV1ConfigurationFilePath(v1Filename));
            }
            catch (Exception ex)
            {
                TraceWriter.TraceUnexpectedException("An exception occurred while upgrading the configuration.", ex);
            }

            return true;
        }

        public static int UpgradeConfiguration(string v1Filename, string v2Filename, string containerName = null)
        {
            try
            {
                // Blocking on Result wraps exceptions in an AggregateException, which the catch
                // below turns into -1; a skipped upgrade still returns 0.
                if(Task.Run(() => UpgradeConfigurationAsync(v1Filename, v2Filename, containerName)).Result)
                {
                    TraceWriter.TraceConfigurationUpgradeSuccessful();
                }

                return 0;
            }
            catch (Exception ex)
            {
                TraceWriter.TraceUnexpectedException("An error occurred while trying to upgrade the PelroTo VSS Hardware Provider configuration.", ex);

                return -1;
            }
        }
    }
}
