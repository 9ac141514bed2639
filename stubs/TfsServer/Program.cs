// Stands in for a TFS / Azure DevOps server: an in-memory HTTP server on a loopback port, seeded from a JSON data file.
// Start: dotnet run --project stubs/TfsServer -- [--port 8081] [--data path/to/tfs-data.json] [--deployment server|cloud]
using System.Text.Json.Nodes;
using TfsServer;

var port = 8081;
string deployment = null;
var dataFile = Path.Combine(AppContext.BaseDirectory, "tfs-data.json");
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port")
    {
        port = int.Parse(args[i + 1]);
    }
    else if (args[i] == "--deployment")
    {
        deployment = args[i + 1];
    }
    else if (args[i] == "--data")
    {
        dataFile = Path.GetFullPath(args[i + 1]);
    }
}

var state = ServerState.Load(JsonNode.Parse(File.ReadAllText(dataFile)).AsObject());
state.Deployment = deployment ?? state.Deployment;
var router = new Router(state);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
app.Run(router.Handle);
Console.WriteLine($"TFS stand-in listening on http://127.0.0.1:{port}/{state.VirtualDirectory} (data: {dataFile})");
app.Run();
