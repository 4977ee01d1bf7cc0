/*
 * Exposes two MCP tools that call the users API through the named "users" client. One builds an
 * OData query from validated arguments, and the other deletes a user only when the current call
 * carries approval.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Sailor.AI.Integration.Contracts.Mutations;

namespace Sailor.AI.Integration.McpHost.Example;

/// <summary>
/// Example tools over the downstream users API, called with the caller's forwarded token.
/// </summary>
[McpServerToolType]
public sealed class UserTools(IHttpClientFactory clients, SailorApprovalAccessor approvals)
{
    [McpServerTool, Description("Lists the users whose name starts with the given text.")]
    public Task<string> ListUsers(string nameStartsWith, string? sortedDir = null, string? columns = null)
    {
        // Validation runs before the text goes inside a quoted OData literal, and unsafe text
        // throws ArgumentException.
        string name = McpArgumentValidation.SafeLiteral(nameStartsWith, nameof(nameStartsWith));
        // An empty direction gives "Name ", which Trim reduces to "Name"; " DESC " gives "Name
        // desc".
        string orderBy = $"Name {McpArgumentValidation.NormalizeSortDirection(sortedDir)}".Trim();
        string query = $"Users?$filter={Uri.EscapeDataString($"startswith(Name,'{name}')")}" +
                       $"&$orderby={Uri.EscapeDataString(orderBy)}";
        var select = McpArgumentValidation.ParseColumnSelection(columns);
        if (select.Count > 0)
        {
            query += "&$select=" + Uri.EscapeDataString(string.Join(",", select));
        }
        return clients.CreateClient("users").GetStringAsync(query);
    }

    [McpServerTool, Description("Deletes a user. Needs the call's approval (X-Sailor-Approval: approved).")]
    public async Task<string> DeleteUser(string id)
    {
        Guid userId = McpArgumentValidation.ParseRequiredGuid(id, nameof(id));
        // The id is parsed first, so a malformed id fails before approval is checked. Anything but
        // Approved is refused before any request is sent.
        if (approvals.GetApproval() != MutationApproval.Approved)
        {
            throw new McpException($"Deleting user {userId} needs an approved call (X-Sailor-Approval: approved).");
        }
        using var response = await clients.CreateClient("users").DeleteAsync($"Users({userId})");
        // The status is returned as text rather than thrown, so a failed delete still yields a
        // result.
        return $"DELETE Users({userId}): {(int)response.StatusCode} {response.ReasonPhrase}";
    }
}
