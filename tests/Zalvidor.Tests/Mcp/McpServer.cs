using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Mcp;

/// The built zalvidor-mcp, started over stdio by a real MCP client, with a temporary folder as
/// its one root. The test PDFs are written there by hand.
public sealed class McpServer : IAsyncLifetime
{
    public readonly string Root = Directory.CreateTempSubdirectory("zalvidor-mcp-").FullName;
    public McpClient Client = null!;
    /// More of zalvidor-mcp's options, e.g. --live-pid.
    public string[] Extra = [];

    public async Task InitializeAsync() =>
        Client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "zalvidor",
            Command = Path.Combine(AppContext.BaseDirectory, "zalvidor-mcp"),
            Arguments = ["--root", Root, .. Extra],
        }));

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        Directory.Delete(Root, true);
    }

    public async Task<CallToolResult> Raw(string tool, object? args = null) => await
        Client.CallToolAsync(tool, args == null ? new Dictionary<string, object?>()
            : args.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(args)));

    /// A tool's JSON answer; a tool error fails the test with its message.
    public async Task<JsonNode> Call(string tool, object? args = null)
    {
        var r = await Raw(tool, args);
        var text = r.Content.OfType<TextContentBlock>().First().Text;
        Assert.False(r.IsError == true, text);
        return JsonNode.Parse(text)!;
    }

    public async Task<string> Open(string path) => (string)(await Call("zalvidor_open", new { path }))["doc"]!;

    public string In(string name) => Path.Combine(Root, name);

    /// A PDF of US-letter pages, each given as its content stream (Helvetica is /F1).
    public string Pdf(string name, params string[] pages)
    {
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{5 + 2 * i} 0 R"))}] /Count {pages.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        foreach (var c in pages)
            objs.AddRange([TestPdf.Stream(c), $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count + 1} 0 R >>"]);
        File.WriteAllBytes(In(name), TestPdf.Write([.. objs]));
        return In(name);
    }

    /// Two pages of text: the fox on page 1, the dog on page 2.
    public string Text(string name) => Pdf(name,
        "BT /F1 18 Tf 72 700 Td (The quick brown fox) Tj ET",
        "BT /F1 18 Tf 72 700 Td (jumps over the lazy dog) Tj ET");
}
