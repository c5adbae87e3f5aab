using System;
using System.IO;

namespace PelroTo.Vss.Common.Configuration
{
    public static class ConfigUtils
    {
        /// <summary>
        /// Returns the store kept in the new configuration file, or null when create is false and
        /// the file does not exist. With create true a missing file is started empty.
        /// </summary>
        public static IClusterConfigurationProvider GetV2ConfigurationProvider(bool create, string fileName, string containerName)
        {
            var filePath = GetV2ConfigurationFilePath(fileName);

            return create || File.Exists(filePath) ? new V2ClusterConfigurationProvider(filePath, containerName) : null;
        }

        /// <summary>
        /// Returns the store kept in the old configuration file, or null when create is false and
        /// the file does not exist.
        /// </summary>
        public static IClusterConfigurationProvider GetV1ConfigurationProvider(bool create, string fileName)
        {
            var filePath = GetV1ConfigurationFilePath(fileName);

            return create || File.Exists(filePath) ? new V1ClusterConfigurationProvider(filePath) : null;
        }

        /// <summary>
        /// A plain file name is kept in the product's folder under the common application data
        /// folder; a rooted path is used as it is.
        /// </summary>
        public static string GetV2ConfigurationFilePath(string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelroTo", "VSS", fileName);
        }

        /// <summary>
        /// A plain file name is kept beside the program; a rooted path is used as it is.
        /// </summary>
        public static string GetV1ConfigurationFilePath(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }
    }
}
