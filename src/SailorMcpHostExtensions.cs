using ModelContextProtocol.Protocol;
using System;
using Stingray.UserManagement.AspNetCore;
using System.Net.Http;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Sailor.AI.Integration.McpHost;

/// <summary>
/// Wiring for an MCP server that forwards Stingray user-management requests to a
/// downstream API using the signed-in caller's bearer token. One consumer references this
/// package and gets a working endpoint — JWT bearer validation, MCP-over-HTTP, a
/// token-forwarding typed client, health + runtime logging — with no transport or assembly
/// scanning left to write.
///
/// Tools stay consumer-defined: pass the tool class. The consumer's <c>[McpServerTool]</c>
/// methods get the forwarding client from DI by constructor injection.
/// </summary>
public static class SailorMcpHostExtensions
{
    /// <summary>
    /// Registers console logging, JWT bearer authentication from the <c>UserManagement</c>
    /// configuration section (its <c>System</c> value defaults to <paramref name="system"/>),
    /// the host options, the request-scoped call context and an MCP server whose tools are
    /// taken from the assembly of the tool class <c>TTools</c>.
    /// </summary>
    public static WebApplicationBuilder AddSailorMcpHost<TTools>(this WebApplicationBuilder builder,
        string serverName, string system)
        where TTools : class
    {
        builder.Logging.AddSimpleConsole(o =>
        {
            o.SingleLine = true;
            o.TimestampFormat = "HH:mm:ss ";
        });

        var userManagementSection = builder.Configuration.GetSection("UserManagement");
        // This fills System only when it is absent or empty. It must run before the section is
        // handed to the JWT bearer setup below, so that setup sees the value.
        if (string.IsNullOrEmpty(userManagementSection["System"]))
        {
            userManagementSection["System"] = system;
        }
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddUserManagementJwtBearer(userManagementSection);

        builder.Services.AddOptions<SailorMcpHostOptions>()
            .Bind(builder.Configuration.GetSection("SailorMcpHost"));

        // Request-scoped call context and the approval read from it.
        builder.Services.AddHttpContextAccessor();
        // These can be singletons because the context reads the current request through
        // IHttpContextAccessor on every access and keeps no per-request state of its own.
        builder.Services.AddSingleton<ISailorCallContext, HttpSailorCallContext>();
        builder.Services.AddSingleton<SailorApprovalAccessor>();
        builder.Services.AddSingleton<UserCallExecutor>();

        builder.Services.AddScoped<TTools>();
        // Tools are discovered from the whole assembly of TTools, so every tool type in that
        // assembly is exposed, not only TTools.
        builder.Services.AddMcpServer(options =>
            {
                options.ServerInfo = new Implementation { Name = serverName, Version = "0.1.0" };
            })
            .WithHttpTransport()
            .WithToolsFromAssembly(typeof(TTools).Assembly);

        return builder;
    }

    /// <summary>
    /// Registers an HTTP client that calls the downstream API with the caller's bearer
    /// token forwarded. The consumer picks the name/base URL (dev certificate handling is
    /// opt-in for local work). Inject it into your tool class.
    /// </summary>
    public static IHttpClientBuilder AddUserApiClient(this IServiceCollection services, string name,
        Uri baseAddress, bool acceptDevelopmentCertificate = false)
    {
        return services.AddHttpClient(name, client => client.BaseAddress = baseAddress)
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                // Accept the downstream API's local development TLS cert. Off by default — a
                // production consumer must leave this off and trust a real chain.
                ServerCertificateCustomValidationCallback =
                    acceptDevelopmentCertificate ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator : null
            })
            .ForwardUserManagementToken();
    }

    public static WebApplication MapSailorMcpHost(this WebApplication app,
        string serverName, string displayName)
    {
        // This is mapped without any authorization requirement, so it answers callers that have no
        // token.
        app.MapGet("/health", () => Results.Ok(new { status = "ok", service = serverName }));
        // Authentication has to run before the ingress middleware so the call is established
        // against an authenticated user.
        app.UseAuthentication();

        // Establishes the call for the request before the MCP transport.
        app.UseMiddleware<SailorToolCallIngress>();

        // The options are read once at startup. A later change to SailorMcpHost:McpPath does not
        // move the endpoint until the app restarts.
        var options = app.Services.GetRequiredService<IOptions<SailorMcpHostOptions>>().Value;
        app.MapMcp(options.McpPath);

        // Urls can be empty at this point when addresses are bound later by the server, and then
        // nothing is logged.
        if (app.Urls.Any())
        {
            app.Logger.LogInformation("{DisplayName} MCP listening on: {Addresses}", displayName, string.Join(", ", app.Urls));
        }

        return app;
    }
}
