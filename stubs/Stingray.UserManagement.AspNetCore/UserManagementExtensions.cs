// Stand-in for Stingray.UserManagement.AspNetCore, which no registry serves: it validates the
// caller's token and forwards it downstream, and issues no tokens (that is the sign-in service).
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace Stingray.UserManagement.AspNetCore;

/// <summary>Wiring of Stingray user management into an ASP.NET Core host.</summary>
public static class UserManagementExtensions
{
    /// <summary>
    /// Validates HS256 bearer tokens against the section: issuer <c>Issuer</c>, audience
    /// <c>System</c>, signing key <c>SigningKey</c> (UTF-8), lifetime checked.
    /// </summary>
    public static AuthenticationBuilder AddUserManagementJwtBearer(this AuthenticationBuilder builder,
        IConfigurationSection section) =>
        builder.AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, options =>
        {
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = section["Issuer"],
                ValidAudience = section["System"],
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(section["SigningKey"] ?? "")),
                ValidAlgorithms = [SecurityAlgorithms.HmacSha256],
                ValidateLifetime = true
            };
        });

    /// <summary>Copies the current request's <c>Authorization</c> header onto each outgoing request.</summary>
    public static IHttpClientBuilder ForwardUserManagementToken(this IHttpClientBuilder builder)
    {
        builder.Services.AddHttpContextAccessor();
        return builder.AddHttpMessageHandler(sp =>
            new ForwardTokenHandler(sp.GetRequiredService<IHttpContextAccessor>()));
    }

    private sealed class ForwardTokenHandler(IHttpContextAccessor http) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            string? authorization = http.HttpContext?.Request.Headers.Authorization;
            if (!string.IsNullOrEmpty(authorization))
            {
                request.Headers.TryAddWithoutValidation("Authorization", authorization);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
