/*
 * Unit tests that fix the argument checks the tools rely on: literal and sort-direction
 * validation, column parsing, Guid parsing with its empty-Guid rules, and JSON array parsing.
 */
using System;
using System.Text.Json;
using Xunit;

namespace Sailor.AI.Integration.McpHost.Tests;

public class McpArgumentValidationTests
{
    [Fact]
    public void SafeLiteralTrimsAndRejectsUnsafeText()
    {
        // Surrounding spaces are trimmed, while letters, digits, inner spaces, hyphen, underscore,
        // dot, at sign and colon all survive.
        Assert.Equal("AB-1 x_y.z@q:1", McpArgumentValidation.SafeLiteral("  AB-1 x_y.z@q:1 ", "code"));
        // A single quote would close the OData string literal, so it is rejected.
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.SafeLiteral("a' or 1 eq 1", "code"));
        // Whitespace-only text and a 129-character value are both rejected.
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.SafeLiteral(" ", "code"));
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.SafeLiteral(new string('a', 129), "code"));
    }

    [Fact]
    public void SortDirectionIsNormalisedOrRejected()
    {
        // Null yields an empty string, which ListUsers then trims out of the order clause.
        Assert.Equal("", McpArgumentValidation.NormalizeSortDirection(null));
        Assert.Equal("desc", McpArgumentValidation.NormalizeSortDirection(" DESC "));
        Assert.Equal("asc", McpArgumentValidation.NormalizeSortDirection("Asc"));
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.NormalizeSortDirection("up"));
    }

    [Fact]
    public void ColumnSelectionIsTrimmedDeduplicatedAndChecked()
    {
        Assert.Empty(McpArgumentValidation.ParseColumnSelection(" "));
        // Blank entries are dropped, and "name" repeats "Name" case-insensitively, so the first
        // spellings are kept in order: Name, Code.
        Assert.Equal(["Name", "Code"], McpArgumentValidation.ParseColumnSelection(" Name, ,Code,name "));
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.ParseColumnSelection("a\u0001b"));
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.ParseColumnSelection(new string('a', 129)));
    }

    [Fact]
    public void GuidsAreParsedWithTheirEmptyRules()
    {
        var id = Guid.NewGuid();
        Assert.Equal(id, McpArgumentValidation.ParseRequiredGuid($" {id} ", "id"));
        // The required form rejects Guid.Empty, while the optional form below maps both it and
        // blank text to null.
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.ParseRequiredGuid(Guid.Empty.ToString(), "id"));
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.ParseRequiredGuid("nope", "id"));

        Assert.Equal(id, McpArgumentValidation.ParseOptionalGuid(id.ToString(), "id"));
        Assert.Null(McpArgumentValidation.ParseOptionalGuid(" ", "id"));
        Assert.Null(McpArgumentValidation.ParseOptionalGuid(Guid.Empty.ToString(), "id"));
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.ParseOptionalGuid("nope", "id"));
    }

    [Fact]
    public void JsonArrayIsParsedOrRejected()
    {
        // Null gives an empty list. A non-array root throws ArgumentException, while malformed
        // JSON surfaces the parser's JsonException.
        Assert.Empty(McpArgumentValidation.ParseJsonArray(null, "rows"));
        Assert.Equal(2, McpArgumentValidation.ParseJsonArray("[1,{}]", "rows").Count);
        Assert.Throws<ArgumentException>(() => McpArgumentValidation.ParseJsonArray("{}", "rows"));
        Assert.ThrowsAny<JsonException>(() => McpArgumentValidation.ParseJsonArray("[", "rows"));
    }
}
