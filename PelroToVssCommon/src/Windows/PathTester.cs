namespace PelroTo.Vss.Common.Windows
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    /// <summary>
    /// Finds the network paths over which the host reaches iSCSI portals.
    /// </summary>
    public static class PathTester
    {
        private const int IscsiPort = 3260;
        private const int ConnectTimeoutMilliseconds = 3000;

        /// <summary>
        /// Tries every (source, destination) pair at once and returns the pairs from which a TCP
        /// connection bound to the source reaches the destination's iSCSI port in time.
        /// </summary>
        public static async Task<Tuple<IPAddress, IPAddress>[]> TestAllAsync(IPAddress[] sources, IPAddress[] destinations)
        {
            var pairs = sources.SelectMany(s => destinations.Select(d => Tuple.Create(s, d))).ToArray();
            var results = await Task.WhenAll(pairs.Select(TestAsync));

            return pairs.Where((pair, i) => results[i]).ToArray();
        }

        private static async Task<bool> TestAsync(Tuple<IPAddress, IPAddress> pair)
        {
            try
            {
                using (var client = new TcpClient(new IPEndPoint(pair.Item1, 0)))
                {
                    var connect = client.ConnectAsync(pair.Item2, IscsiPort);
                    return await Task.WhenAny(connect, Task.Delay(ConnectTimeoutMilliseconds)) == connect && client.Connected;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
