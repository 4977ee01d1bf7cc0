using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sailor.AI.Integration.McpHost;

/// <summary>
/// Defence-in-depth validation that runs inside the protected tool boundary:
/// untrusted tool/model input is never spliced into OData as a raw string.
/// Each helper returns either a validated literal or a primitive value, or throws.
/// </summary>
public static class McpArgumentValidation
{
    // Allowed OData key/filter literal content: letters, digits, space and a small
    // token/expression charset sufficient for identifiers like record codes & names.
    private static readonly Regex SafeTokenPattern =
        new(@"^[A-Za-z0-9 _\-\.@:]{1,128}$", RegexOptions.Compiled);

    /// <summary>
    /// Lightweight sort-direction normalizer. Accepts only empty, asc, or desc
    /// (case-insensitive); anything else is rejected rather than emitted into OData.
    /// </summary>
    public static string NormalizeSortDirection(string? sortedDir)
    {
        string raw = (sortedDir ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        // Output is always lowercase: " DESC " returns "desc".
        if (string.Equals(raw, "asc", StringComparison.OrdinalIgnoreCase))
            return "asc";
        if (string.Equals(raw, "desc", StringComparison.OrdinalIgnoreCase))
            return "desc";

        throw new ArgumentException("sortedDir must be asc, desc, or empty.");
    }

    /// <summary>
    /// Lightweight comma-separated column selector. Blank input yields an empty list.
    /// Entries are trimmed, limited to 128 characters, free of control characters
    /// and de-duplicated case-insensitively.
    /// </summary>
    public static List<string> ParseColumnSelection(string? columns)
    {
        if (string.IsNullOrWhiteSpace(columns))
            return new List<string>();

        return columns
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(column =>
            {
                if (column.Length > 128)
                    throw new ArgumentException("Column names must be 128 characters or fewer.");
                if (column.Any(char.IsControl))
                    throw new ArgumentException("Column names cannot contain control characters.");
                return column;
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Returns a sanitised literal safe to embed in OData, or throws.</summary>
    public static string SafeLiteral(string? value, string argName)
    {
        string v = (value ?? "").Trim();
        // Trimming happens before the match, so the 1..128 limit applies to the trimmed text;
        // "  AB-1  " returns "AB-1", while null or blank input fails because the pattern needs at
        // least one character.
        if (!SafeTokenPattern.IsMatch(v))
            throw new ArgumentException(
                $"Value for {argName} contains unsupported characters. Allowed: letters, digits, space and _-.@: (128 max).");
        return v;
    }

    public static Guid ParseRequiredGuid(string? value, string argName)
    {
        // Guid.Empty is rejected like an unparsable value, so a required id is never the all-zero
        // GUID.
        if (!Guid.TryParse((value ?? "").Trim(), out var id) || id == Guid.Empty)
            throw new ArgumentException($"{argName} must be a non-empty GUID.");
        return id;
    }

    public static Guid? ParseOptionalGuid(string? value, string argName)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!Guid.TryParse(value.Trim(), out var id))
            throw new ArgumentException($"{argName} must be a GUID when provided.");
        // Unlike the required form, an all-zero GUID is treated as absent and yields null instead
        // of throwing.
        return id == Guid.Empty ? null : id;
    }

    /// <summary>
    /// Valid JSON that is not an array ({}, 5 or null) throws ArgumentException; malformed JSON
    /// throws JsonException from Parse instead.
    /// </summary>
    public static JsonArray ParseJsonArray(string? json, string argumentName) =>
        string.IsNullOrWhiteSpace(json)
            ? new JsonArray()
            : JsonNode.Parse(json) as JsonArray
                ?? throw new ArgumentException($"{argumentName} must be a JSON array.");
}
