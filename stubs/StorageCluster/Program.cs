// Stand-in for a storage cluster: its JSON-RPC management API and its iSCSI portal.
//   dotnet StorageCluster.dll <listen address> <cluster name> <unique id> <user name> <password>
// Serves HTTPS on the address, port 443, with a self-signed certificate made at start. POST
// /json-rpc/<version> checks basic authentication (401 otherwise), answers GetClusterInfo with this
// cluster's name and unique id, and any other method with a JSON-RPC error. Port 3260 on the same
// address accepts TCP connections as the cluster's iSCSI portal. Several can run at once on
// different loopback addresses.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length != 5)
{
    Console.Error.WriteLine("usage: StorageCluster <listen address> <cluster name> <unique id> <user name> <password>");
    return 1;
}

var address = IPAddress.Parse(args[0]);
var (clusterName, uniqueId) = (args[1], args[2]);
var expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[3] + ":" + args[4]));

using var key = RSA.Create(2048);
using var certificate = new CertificateRequest("CN=" + address, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(address, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/json-rpc/{version}", async (HttpContext context) =>
{
    if (context.Request.Headers.Authorization != expectedAuthorization)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"cluster\"";
        return;
    }

    var request = await JsonNode.ParseAsync(context.Request.Body);
    var method = (string?)request?["method"];
    var reply = new JsonObject { ["id"] = request?["id"]?.DeepClone() };
    if (method == "GetClusterInfo")
    {
        reply["result"] = new JsonObject { ["clusterInfo"] = new JsonObject { ["name"] = clusterName, ["uniqueID"] = uniqueId } };
    }
    else
    {
        reply["error"] = new JsonObject { ["code"] = 500, ["name"] = "xUnknownAPIMethod", ["message"] = "Unknown method: " + method };
    }

    context.Response.ContentType = "application/json";
    await context.Response.WriteAsync(reply.ToJsonString());
});

var iscsiPortal = new TcpListener(address, 3260);
iscsiPortal.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        using var connection = await iscsiPortal.AcceptTcpClientAsync();
    }
});

await app.StartAsync();
Console.WriteLine("Cluster {0} ({1}) is listening on https://{2}/ and {2}:3260", clusterName, uniqueId, address);
await app.WaitForShutdownAsync();
return 0;
