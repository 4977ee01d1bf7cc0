namespace Sailor.AI.Integration.McpHost;

/// <summary>
/// Read access to the <see cref="SailorCall"/> established for the current request.
/// </summary>
public interface ISailorCallContext
{
    /// <summary>The current call, or null when none has been established.</summary>
    SailorCall? Call { get; }

    /// <summary>True when a call has been established for the current request.</summary>
    bool IsUserCall { get; }
}
