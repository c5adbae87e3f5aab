/*
 * Removes a stored cluster configuration matched by cluster ID. It honours -WhatIf, -Confirm and
 * -Force, and throws when no stored configuration has that ID.
 */
using System;
using System.Linq;
using System.Management.Automation;
using PelroTo.Vss.Common.Configuration;

namespace PelroTo.Vss.Common.Powershell
{
    /// <summary>
    /// Defines a PowerShell cmdlet that removes cluster configuration information from the properties file.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "SFVSSClusterConfiguration", SupportsShouldProcess = true)]
    public class RemoveSfvssClusterConfigurationCmdlet : ConfigCmdletBase
    {
        /// <summary>
        /// Binding by property name lets objects that carry a ClusterId, such as those from the Get
        /// cmdlet, be piped in, and ProcessRecord then runs once per piped object.
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string ClusterId { get; set; }

        [Parameter]
        public SwitchParameter Force { get; set; }

        protected override void ProcessRecord()
        {
            IClusterConfigurationProvider configProvider = GetConfigurationProvider();

            var results = RunSync(() => configProvider.GetClusterConfigurationsAsync());

            // String.Equals compares ordinally and case-sensitively, so an ID differing only in
            // letter case finds no match.
            var config = results.FirstOrDefault(c => String.Equals(c.ClusterId, this.ClusterId));

            if (config != null)
            {
                if (ShouldProcess(config.ClusterName))
                {
                    // ShouldProcess covers -WhatIf and -Confirm, and unless -Force is set,
                    // ShouldContinue adds a second prompt before the removal.
                    if (this.Force || ShouldContinue(String.Empty, String.Empty))
                    {
                        RunSync(() => configProvider.RemoveClusterConfigurationAsync(this.ClusterId));
                    }
                }
            }
            else
            {
                throw new ItemNotFoundException("No configuration matching the specified cluster ID was found.");
            }
        }
    }
}
