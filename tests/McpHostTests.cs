using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Xunit;

namespace Sailor.AI.Integration.McpHost.Tests;

/// <summary>The consumer's tools: they report what the library hands them.</summary>
[McpServerToolType]
public sealed class ProbeTools(ISailorCallContext calls, SailorApprovalAccessor approvals, IHttpClientFactory clients)
{
    [McpServerTool, Description("The current call.")]
    public string Call() => $"{calls.Call?.ExecutionMode}|{approvals.GetApproval()}";

    [McpServerTool, Description("What the downstream API saw.")]
    public Task<string> Downstream() => clients.CreateClient("users").GetStringAsync("echo");
}

public class McpHostTests
{
    private const string Issuer = "test-issuer";
    private const string System = "test-system";
    private const string Key = "a-test-signing-key-of-at-least-32-bytes";

    private static string Token(string key = Key, string audience = System) =>
        new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = audience,
            Expires = DateTime.UtcNow.AddMinutes(5),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256)
        });

    /// <summary>One loopback downstream API for all hosts: it echoes the Authorization it saw.</summary>
    private static readonly Lazy<Task<WebApplication>> Downstream = new(async () =>
    {
        var downstream = WebApplication.CreateBuilder();
        downstream.WebHost.UseUrls("http://127.0.0.1:0");
        var api = downstream.Build();
        api.MapGet("/echo", (HttpRequest request) => request.Headers.Authorization.ToString());
        await api.StartAsync();
        return api;
    });

    private static async Task<WebApplication> Start(string? mcpPath = null)
    {
        var api = await Downstream.Value;
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["UserManagement:Issuer"] = Issuer,
            ["UserManagement:SigningKey"] = Key
        });
        if (mcpPath is not null) builder.Configuration["SailorMcpHost:McpPath"] = mcpPath;
        builder.AddSailorMcpHost<ProbeTools>("probe-server", System);
        builder.Services.AddUserApiClient("users", new Uri(api.Urls.First() + "/"));
        var app = builder.Build();
        app.MapSailorMcpHost("probe-server", "Probe");
        await app.StartAsync();
        return app;
    }

    private static Task<McpClient> Connect(WebApplication app, string path = "/api/mcp", string? approval = null)
    {
        var headers = new Dictionary<string, string>
        {
            ["Authorization"] = "Bearer " + Token(),
            ["X-Sailor-Execution-Mode"] = "interactive"
        };
        if (approval is not null) headers["X-Sailor-Approval"] = approval;
        return McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(app.Urls.First() + path),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = headers
        }));
    }

    private static async Task<string> CallTool(McpClient client, string name)
    {
        var result = await client.CallToolAsync(name);
        return ((TextContentBlock)result.Content.Single()).Text;
    }

    [Fact]
    public async Task ToolsAnswerThroughMcpWithTheEstablishedCall()
    {
        await using var app = await Start();

        await using (var client = await Connect(app))
        {
            Assert.Equal("probe-server", client.ServerInfo?.Name);
            Assert.Equal("interactive|None", await CallTool(client, "call"));
        }
        await using (var client = await Connect(app, approval: "Approved"))
        {
            Assert.Equal("interactive|Approved", await CallTool(client, "call"));
        }
    }

    [Fact]
    public async Task UserApiClientForwardsTheCallersToken()
    {
        await using var app = await Start();
        await using var client = await Connect(app);

        string seen = await CallTool(client, "downstream");

        Assert.StartsWith("Bearer ", seen);
        Assert.Equal(System, new JsonWebToken(seen["Bearer ".Length..]).Audiences.Single());
    }

    [Fact]
    public async Task HealthAnswersWithoutAToken()
    {
        await using var app = await Start();
        using var http = new HttpClient();

        string body = await http.GetStringAsync(app.Urls.First() + "/health");

        Assert.Equal("""{"status":"ok","service":"probe-server"}""", body);
    }

    [Fact]
    public async Task McpPathSettingMovesTheEndpoint()
    {
        await using var app = await Start("/tools/mcp");

        await using (var client = await Connect(app, "/tools/mcp"))
        {
            Assert.Equal("interactive|None", await CallTool(client, "call"));
        }
        Assert.StartsWith("HTTP/1.1 404", await Send(app, "/api/mcp", $"Authorization: Bearer {Token()}\r\nX-Sailor-Execution-Mode: x"));
    }

    [Fact]
    public async Task CallersWithoutAValidTokenGet401()
    {
        await using var app = await Start();

        foreach (string auth in new[] { "", $"Authorization: Bearer {Token(key: Key + "-other")}\r\n",
                     $"Authorization: Bearer {Token(audience: "other-system")}\r\n" })
        {
            Assert.StartsWith("HTTP/1.1 401", await Send(app, "/api/mcp", auth + "X-Sailor-Execution-Mode: x"));
        }
    }

    [Theory]
    [InlineData("", "X-Sailor-Execution-Mode", "was not supplied")]
    [InlineData("X-Sailor-Execution-Mode: a\r\nX-Sailor-Execution-Mode: b", "X-Sailor-Execution-Mode", "more than once")]
    [InlineData("X-Sailor-Execution-Mode: a,b", "X-Sailor-Execution-Mode", "more than once")]
    [InlineData("X-Sailor-Execution-Mode:  ", "X-Sailor-Execution-Mode", "was empty")]
    [InlineData("X-Sailor-Execution-Mode: aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "X-Sailor-Execution-Mode", "size limit")]
    [InlineData("X-Sailor-Execution-Mode: a\tb", "X-Sailor-Execution-Mode", "control character")]
    [InlineData("X-Sailor-Execution-Mode: a\r\nX-Sailor-Approval: a\r\nX-Sailor-Approval: b", "X-Sailor-Approval", "more than once")]
    [InlineData("X-Sailor-Execution-Mode: a\r\nX-Sailor-Approval: maybe", "X-Sailor-Approval", "must be 'approved'")]
    public async Task HeaderProblemsGive400NamingTheHeader(string headers, string name, string problem)
    {
        await using var app = await Start();

        string response = await Send(app, "/api/mcp", $"Authorization: Bearer {Token()}\r\n{headers}");

        Assert.StartsWith("HTTP/1.1 400", response);
        Assert.Contains($"{name} ", response);
        Assert.Contains(problem, response);
    }

    /// <summary>Sends a raw request, so that headers arrive exactly as written.</summary>
    private static async Task<string> Send(WebApplication app, string path, string headers)
    {
        var uri = new Uri(app.Urls.First());
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, uri.Port);
        await using var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(
            $"POST {path} HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\nContent-Length: 0\r\n{headers}\r\n\r\n"));
        return await new StreamReader(stream).ReadToEndAsync();
    }
}
