/*
 * Builds a web host that serves UserTools over MCP as "sailor-users", with a users API client
 * whose base address comes from configuration.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Sailor.AI.Integration.McpHost;
using Sailor.AI.Integration.McpHost.Example;

var builder = WebApplication.CreateBuilder(args);
builder.AddSailorMcpHost<UserTools>("sailor-users", "sailor-users");
// The ! only silences the null warning; an absent UsersApi:BaseAddress still makes the Uri
// constructor throw at startup.
builder.Services.AddUserApiClient("users", new Uri(builder.Configuration["UsersApi:BaseAddress"]!),
    builder.Environment.IsDevelopment());
var app = builder.Build();
app.MapSailorMcpHost("sailor-users", "Sailor users");
app.Run();
