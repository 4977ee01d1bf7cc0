using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Sailor.AI.Integration.Contracts.Mutations;

namespace Sailor.AI.Integration.McpHost;

/// <summary>
/// The facts about one Sailor call, established at the transport edge.
/// An immutable record on purpose: once minted it cannot be amended by a later
/// middleware, a tool, or anything else that can reach the request context.
/// </summary>
public sealed record SailorCall(
    string ExecutionMode,
    MutationApproval Approval);

/// <summary>
/// Carries one minted <see cref="SailorCall"/> on the HTTP request as a request feature.
/// </summary>
internal sealed class SailorCallFeature(SailorCall call)
{
    public SailorCall Call { get; } = call;
}

/// <summary>
/// Request-scoped read access to the call established for the current request.
/// It reads the request feature and never re-parses headers.
/// </summary>
internal sealed class HttpSailorCallContext(IHttpContextAccessor http) : ISailorCallContext
{
    /// <summary>
    /// Null when there is no current HttpContext or no feature has been set for the request;
    /// IsUserCall is then false.
    /// </summary>
    public SailorCall? Call =>
        http.HttpContext?.Features.Get<SailorCallFeature>()?.Call;

    public bool IsUserCall => Call is not null;
}

/// <summary>
/// Read access to the approval carried by the current call.
/// </summary>
public sealed class SailorApprovalAccessor(ISailorCallContext calls)
{
    /// <summary>
    /// The approval of the current call, or <see cref="MutationApproval.None"/> when
    /// no call has been established for the request.
    /// </summary>
    public MutationApproval GetApproval() => calls.Call?.Approval ?? MutationApproval.None;
}

/// <summary>
/// The single reading convention for a Sailor header the transport trusts. Every
/// header is read in exactly one way: exactly one instance, a value that is not
/// blank, within the given size limit in UTF-8 bytes and free of control characters
/// and commas. A violation is reported as a <see cref="SailorHeaderProblem"/>, never
/// quietly treated as a default value.
/// </summary>
internal static class SailorHeaderReader
{
    /// <summary>
    /// Reads exactly one value of the header. On any problem the value is empty.
    /// </summary>
    internal static SailorHeaderProblem TryReadSingle(IHeaderDictionary headers, string name, int maxBytes,
        out string value)
    {
        // Cleared first so that every early return leaves the out value empty, as the summary
        // promises.
        value = "";
        if (!headers.TryGetValue(name, out StringValues values) || values.Count == 0)
        {
            return SailorHeaderProblem.Missing;
        }

        if (values.Count > 1)
        {
            return SailorHeaderProblem.Multiple;
        }

        // The first entry may itself be null; IsNullOrWhiteSpace below reports that as Empty.
        string? single = values[0];
        if (string.IsNullOrWhiteSpace(single))
        {
            return SailorHeaderProblem.Empty;
        }

        // The limit counts UTF-8 bytes, not chars, so a character outside ASCII uses two to four
        // bytes of maxBytes.
        if (Encoding.UTF8.GetByteCount(single) > maxBytes)
        {
            return SailorHeaderProblem.TooLarge;
        }

        // A comma counts as Multiple because repeated headers can arrive joined into one
        // comma-separated value, which is how Describe words it.
        if (single.Contains(','))
        {
            return SailorHeaderProblem.Multiple;
        }

        foreach (char c in single)
        {
            // char.IsControl also matches CR and LF, so a value with an embedded newline is
            // rejected here.
            if (char.IsControl(c))
            {
                return SailorHeaderProblem.IllegalCharacter;
            }
        }

        value = single;
        return SailorHeaderProblem.None;
    }

    /// <summary>
    /// Reads an optional header: an absent header is not a problem and yields null;
    /// a present header must pass every rule of <see cref="TryReadSingle"/>.
    /// </summary>
    internal static SailorHeaderProblem TryReadOptional(IHeaderDictionary headers, string name, int maxBytes,
        out string? value)
    {
        SailorHeaderProblem problem = TryReadSingle(headers, name, maxBytes, out string single);
        // Only Missing becomes None. Multiple, Empty, TooLarge and IllegalCharacter still come
        // back as problems, with a null value.
        if (problem == SailorHeaderProblem.Missing)
        {
            value = null;
            return SailorHeaderProblem.None;
        }

        value = problem == SailorHeaderProblem.None ? single : null;
        return problem;
    }

    /// <summary>
    /// The default arm covers None, so this method should only be called for an actual problem.
    /// </summary>
    internal static string Describe(SailorHeaderProblem problem) => problem switch
    {
        SailorHeaderProblem.Missing => "was not supplied",
        SailorHeaderProblem.Multiple => "occurred more than once or arrived comma-joined",
        SailorHeaderProblem.Empty => "was empty",
        SailorHeaderProblem.TooLarge => "exceeded its size limit",
        SailorHeaderProblem.IllegalCharacter => "contained a control character or newline",
        _ => "was accepted"
    };
}
