/*
 * Base for the cluster configuration cmdlets. It runs their async provider and cluster calls to
 * completion from the synchronous cmdlet processing methods, and gives each cmdlet a configuration
 * provider.
 */
using System;
using System.Management.Automation;
using System.Threading.Tasks;
using PelroTo.Vss.Common.Configuration;

namespace PelroTo.Vss.Common.Powershell
{
    public class ConfigCmdletBase : PSCmdlet
    {
        protected static void RunSync(Func<Task> asyncFunc)
        {
            if (asyncFunc == null) throw new ArgumentNullException("asyncFunc");

            // Task.Run moves the work to the thread pool, so the awaits never resume on the
            // caller's context. GetResult blocks and rethrows the original exception rather than
            // an AggregateException.
            Task.Run(async () =>
            {
                await asyncFunc().ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }

        protected static T RunSync<T>(Func<Task<T>> asyncFunc)
        {
            if (asyncFunc == null) throw new ArgumentNullException("asyncFunc");

            return Task.Run(async () =>
            {
                return await asyncFunc().ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }

        protected static IClusterConfigurationProvider GetConfigurationProvider()
        {
            // A new provider is built on each call, and cmdlets keep none between invocations.
            return ConfigUtils.GetV2ConfigurationProvider(true, "clusterinfo.xml", null);
        }
    }
}
