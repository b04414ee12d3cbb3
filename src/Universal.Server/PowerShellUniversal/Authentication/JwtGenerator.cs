/*
 * Issues AppToken records carrying signed JWTs for an identity. Each Generate overload reads
 * Jwt:Audience, Jwt:Issuer and Jwt:SigningKey from configuration on every call. It throws
 * ArgumentException if any setting is empty or the identity has no name. The values then go to
 * JsonWebTokenHelper, which signs with HMAC-SHA256 using the signing key padded to 32 bytes when
 * shorter. The overloads differ in how roles arrive, as a comma-separated string or an array, and
 * in whether the caller sets the expiry or it defaults to one year from now.
 */
using System;
using Microsoft.Extensions.Configuration;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// This is a JwtGenerator that will be used to generate a JWT token for the user.
/// </summary>
public class JwtGenerator : IJwtGenerator
{
    private IConfiguration configuration;
    
    /// <summary>
    /// This is the constructor for the JwtGenerator.
    /// </summary>
    /// <param name="configuration"></param>
    public JwtGenerator(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// This method will generate a JWT token for the user.
    /// </summary>
    /// <param name="identity"></param>
    /// <param name="role"></param>
    /// <param name="expiration"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public AppToken Generate(Identity identity, string role, DateTime expiration)
    {
        // Settings are read on each call rather than stored in the constructor.
        var jwtAudience = configuration["Jwt:Audience"];
        if (string.IsNullOrEmpty(jwtAudience))
        {
            throw new ArgumentException("Audience is not set in the configuration.");
        }

        var jwtIssuer = configuration["Jwt:Issuer"];
        if (string.IsNullOrEmpty(jwtIssuer))
        {
            throw new ArgumentException("Issuer is not set in the configuration.");
        }

        var jwtSigningKey = configuration["Jwt:SigningKey"];
        if (string.IsNullOrEmpty(jwtSigningKey))
        {
            throw new ArgumentException("SigningKey is not set in the configuration.");
        }
        
        if (identity.Name is null)
        {
            throw new ArgumentException("Identity name is null.");
        }

        JsonWebTokenHelper helper = new(jwtAudience, jwtIssuer, jwtSigningKey);

        // The audience is also used as the token's "sub" claim. The role string is split on commas
        // without trimming, so "Admin,,Operator" gives ["Admin","Operator"] while "Admin,
        // Operator" gives ["Admin"," Operator"].
        string token = helper.GenerateJwt(identity.Name, expiration, jwtAudience, role.Split(",", StringSplitOptions.RemoveEmptyEntries));
        // Expiration records the requested value, but the helper caps the token's own expiry at
        // 2038-01-01, so a later request leaves the two different.
        return new AppToken()
        {
            Token = token,
            Created = DateTime.UtcNow,
            Identity = identity,
            Expiration = expiration,
            Role = role
        };
    }

    /// <summary>
    /// This method will generate a JWT token for the user.
    /// </summary>
    /// <param name="identity"></param>
    /// <param name="roles"></param>
    /// <param name="expiration"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public AppToken Generate(Identity identity, string[] roles, DateTime expiration)
    {
        var jwtAudience = configuration["Jwt:Audience"];
        if (string.IsNullOrEmpty(jwtAudience))
        {
            throw new ArgumentException("Audience is not set in the configuration.");
        }

        var jwtIssuer = configuration["Jwt:Issuer"];
        if (string.IsNullOrEmpty(jwtIssuer))
        {
            throw new ArgumentException("Issuer is not set in the configuration.");
        }

        var jwtSigningKey = configuration["Jwt:SigningKey"];
        if (string.IsNullOrEmpty(jwtSigningKey))
        {
            throw new ArgumentException("SigningKey is not set in the configuration.");
        }
        
        if (identity.Name is null)
        {
            throw new ArgumentException("Identity name is null.");
        }

        JsonWebTokenHelper helper = new(jwtAudience, jwtIssuer, jwtSigningKey);

        // The array is passed as is; the helper skips null or empty entries when adding role
        // claims.
        string token = helper.GenerateJwt(identity.Name, expiration, jwtAudience, roles);
        // Roles are joined with ", ", so ["Admin","Operator"] is stored as "Admin, Operator".
        return new AppToken()
        {
            Token = token,
            Created = DateTime.UtcNow,
            Identity = identity,
            Expiration = expiration,
            Role = string.Join(", ", roles)
        };
    }

    /// <summary>
    /// This method will generate a JWT token for the user.
    /// </summary>
    /// <param name="identity"></param>
    /// <param name="roles"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public AppToken Generate(Identity identity, params string[] roles)
    {
        var jwtAudience = configuration["Jwt:Audience"];
        if (string.IsNullOrEmpty(jwtAudience))
        {
            throw new ArgumentException("Audience is not set in the configuration.");
        }

        var jwtIssuer = configuration["Jwt:Issuer"];
        if (string.IsNullOrEmpty(jwtIssuer))
        {
            throw new ArgumentException("Issuer is not set in the configuration.");
        }

        var jwtSigningKey = configuration["Jwt:SigningKey"];
        if (string.IsNullOrEmpty(jwtSigningKey))
        {
            throw new ArgumentException("SigningKey is not set in the configuration.");
        }
        
        if (identity.Name is null)
        {
            throw new ArgumentException("Identity name is null.");
        }

        JsonWebTokenHelper helper = new(jwtAudience, jwtIssuer, jwtSigningKey);

        // With no roles the params array is empty, so the token carries only the name, hash and
        // sub claims, and Role is stored as an empty string.
        string token = helper.GenerateJwt(identity.Name, DateTime.UtcNow.AddYears(1), jwtAudience, roles);
        // Expiration is set by its own call to UtcNow.AddYears(1), separate from the one passed to
        // GenerateJwt.
        return new AppToken()
        {
            Token = token,
            Created = DateTime.UtcNow,
            Identity = identity,
            Expiration = DateTime.UtcNow.AddYears(1),
            Role = string.Join(", ", roles)
        };
    }
}
