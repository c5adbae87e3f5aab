/*
 * Lists every stored cluster configuration. Once, before any pipeline input, it fetches them
 * through the base class provider and writes them to the pipeline.
 */
using System.Management.Automation;
using PelroTo.Vss.Common.Configuration;

namespace PelroTo.Vss.Common.Powershell
{
    /// <summary>
    /// Defines a PowerShell cmdlet that queries the cluster configuration information.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "SFVSSClusterConfiguration")]
    public class GetSfvssClusterConfigurationCmdlet : ConfigCmdletBase
    {
        protected override void BeginProcessing()
        {
            IClusterConfigurationProvider configProvider = GetConfigurationProvider();

            var results = RunSync(() => configProvider.GetClusterConfigurationsAsync());

            // The true flag enumerates the result, so each configuration becomes its own pipeline
            // object instead of one collection.
            WriteObject(results, true);
        }
    }
}
