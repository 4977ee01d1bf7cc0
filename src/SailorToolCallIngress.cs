/*
 * Middleware that, for requests under the configured MCP path, requires an authenticated user and
 * reads the execution-mode and approval headers. It stores a SailorCall feature for later code,
 * then passes the request on. Any failure ends the request with a challenge or with a 400 whose
 * text names the header.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Sailor.AI.Integration.Contracts.Mutations;

namespace Sailor.AI.Integration.McpHost;

/// <summary>
/// Establishes the <see cref="SailorCall"/> for requests to the MCP path, after authentication
/// and before the MCP transport. Other paths pass through untouched.
/// </summary>
internal sealed class SailorToolCallIngress(RequestDelegate next, IOptions<SailorMcpHostOptions> options)
{
    private const string ExecutionModeHeader = "X-Sailor-Execution-Mode";
    private const string ApprovalHeader = "X-Sailor-Approval";
    private const int MaxHeaderBytes = 64;

    public async Task InvokeAsync(HttpContext context)
    {
        // Paths outside the MCP path skip every check below, including authentication.
        if (!context.Request.Path.StartsWithSegments(options.Value.McpPath))
        {
            await next(context);
            return;
        }

        if (context.User.Identity?.IsAuthenticated != true)
        {
            // The tests expect a 401 here when there is no token or the token has the wrong key or
            // audience.
            await context.ChallengeAsync();
            return;
        }

        SailorHeaderProblem problem =
            SailorHeaderReader.TryReadSingle(context.Request.Headers, ExecutionModeHeader, MaxHeaderBytes, out string mode);
        if (problem != SailorHeaderProblem.None)
        {
            await Reject(context, $"{ExecutionModeHeader} {SailorHeaderReader.Describe(problem)}.");
            return;
        }

        problem = SailorHeaderReader.TryReadOptional(context.Request.Headers, ApprovalHeader, MaxHeaderBytes, out string? approval);
        if (problem != SailorHeaderProblem.None)
        {
            await Reject(context, $"{ApprovalHeader} {SailorHeaderReader.Describe(problem)}.");
            return;
        }

        // The comparison is case-insensitive, so "Approved" passes; any other supplied value gets
        // a 400.
        if (approval is not null && !string.Equals(approval, "approved", StringComparison.OrdinalIgnoreCase))
        {
            await Reject(context, $"{ApprovalHeader} must be 'approved' when supplied.");
            return;
        }

        // Only an absent approval header yields None, and the feature is set only after every
        // check has passed.
        context.Features.Set(new SailorCallFeature(
            new SailorCall(mode, approval is null ? MutationApproval.None : MutationApproval.Approved)));
        await next(context);
    }

    private static Task Reject(HttpContext context, string message)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return context.Response.WriteAsync(message);
    }
}
