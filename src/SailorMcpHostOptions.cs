namespace Sailor.AI.Integration.McpHost;

/// <summary>
/// Options for the Sailor MCP host, bound from the <c>SailorMcpHost</c> configuration
/// section of the consuming host; all properties have defaults.
/// </summary>
public sealed class SailorMcpHostOptions
{
    /// <summary>
    /// Delegated Stingray username that approval-gated <em>write</em> tools execute as
    /// over service-to-service calls to the native API. Defaults to <c>sailor</c>.
    /// </summary>
    public string? Caller { get; set; } = "sailor";

    /// <summary>
    /// MCP endpoint path mapped by <see cref="SailorMcpHostExtensions.MapSailorMcpHost"/>.
    /// Defaults to the legacy <c>/api/mcp</c> path.
    /// </summary>
    public string McpPath { get; set; } = "/api/mcp";

}
