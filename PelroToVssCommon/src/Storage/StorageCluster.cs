/*
 * Identifies a storage cluster by calling its JSON-RPC GetClusterInfo method over HTTPS, with
 * basic authentication built from a ClusterConfiguration. The constructor is private, so
 * CreateAsync is the only way to get an instance. It posts one request and turns a 401 into
 * UnauthorizedAccessException, any other failing status into the exception thrown by
 * EnsureSuccessStatusCode, and a JSON-RPC error object into ApplicationException. It then builds
 * the cluster from the reply's uniqueID and name, and keeps no connection after the call.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelroTo.Vss.Common.Configuration;
using PelroTo.Vss.Common.Encryption;

namespace PelroTo.Vss.Common.Storage
{
    /// <summary>
    /// A storage cluster reached through the JSON-RPC API at its management address.
    /// </summary>
    public class StorageCluster
    {
        private const string ApiVersion = "7.0";

        private StorageCluster(string clusterId, string clusterName)
        {
            ClusterId = clusterId;
            ClusterName = clusterName;
        }

        public string ClusterId { get; }

        public string ClusterName { get; }

        /// <summary>
        /// Connects with the configuration's address and credentials and asks the cluster for its
        /// unique id and name.
        /// </summary>
        public static async Task<StorageCluster> CreateAsync(ClusterConfiguration configuration, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // Clusters serve self-signed certificates, so the cluster's certificate is accepted.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true };

            using (var client = new HttpClient(handler))
            {
                // The password becomes plain text only to build the header: user name and password
                // are joined with a colon, UTF-8 encoded, then Base64 encoded as Basic
                // authentication requires.
                var credentials = Encoding.UTF8.GetBytes(configuration.Username + ":" + configuration.Password.ToUnsecureString());
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));

                // The id is fixed at 1 because each client sends only this one request.
                var request = new JObject { ["method"] = "GetClusterInfo", ["params"] = new JObject(), ["id"] = 1 };
                var uri = String.Format("https://{0}/json-rpc/{1}", configuration.MvipAddress, ApiVersion);

                using (var response = await client.PostAsync(uri, new StringContent(request.ToString(), Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false))
                {
                    // Checked before EnsureSuccessStatusCode so that a refused login gives its own
                    // exception instead of a general HTTP failure.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedAccessException(String.Format("The cluster at [{0}] refused the user name or password.", configuration.MvipAddress));
                    }

                    response.EnsureSuccessStatusCode();
                    var reply = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

                    // A reply with a success status can still carry an error object, so it is
                    // checked before result is read.
                    if (reply["error"] != null)
                    {
                        throw new ApplicationException(String.Format("The cluster at [{0}] returned an error: {1}", configuration.MvipAddress, reply["error"]["message"]));
                    }

                    // A reply missing result or clusterInfo makes this indexing throw instead of
                    // returning a partly filled cluster.
                    var clusterInfo = reply["result"]["clusterInfo"];
                    return new StorageCluster((string)clusterInfo["uniqueID"], (string)clusterInfo["name"]);
                }
            }
        }
    }
}
