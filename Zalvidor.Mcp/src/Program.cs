using System.Reflection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Zalvidor.Mcp;

/// The server's start: one Workspace for the command line's folders, the three tool classes over
/// it, MCP on stdin/stdout until the client closes it.
public static class Program
{
    public static async Task Main(string[] args)
    {
        bool any = Workspace.AnyFolderFrom(args);
        using var ws = new Workspace(Workspace.RootsFrom(args), any);
        Live.Configure(args, any ? null : ws.Roots);
        var options = new McpServerOptions
        {
            ServerInfo = new Implementation { Name = "zalvidor", Version = Workspace.Version },
            ToolCollection = [],
        };
        foreach (object t in new object[] { new ZalvidorTools(ws), new MoreTools(ws), new LiveTools(ws) })
            foreach (var m in t.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                if (m.IsDefined(typeof(McpServerToolAttribute)))
                    options.ToolCollection.Add(McpServerTool.Create(m, t));
        await using var server = McpServer.Create(new StdioServerTransport(options), options);
        await server.RunAsync();
    }
}
