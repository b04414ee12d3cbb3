/*
 * Issues signed JWTs for an identity and wraps each one in an AppToken with its creation time,
 * expiration and role text. Every overload builds a JsonWebTokenHelper from the Jwt:Audience,
 * Jwt:Issuer and Jwt:SigningKey configuration values, then passes the identity's name, expiration,
 * audience and role list. The overloads differ only in how the roles arrive and how the expiration
 * is set.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Universal.Server.Services.Authentication;
using UniversalAutomation.Common.Interfaces;
using PowerShellUniversal;

namespace UniversalAutomation.Services
{
    public class JwtGenerator : IJwtGenerator
    {
        private readonly IConfiguration _configuration;

        public JwtGenerator(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public AppToken Generate(Identity identity, string role, DateTime expiration)
        {
            var jwtHelper = new JsonWebTokenHelper(_configuration["Jwt:Audience"], _configuration["Jwt:Issuer"], _configuration["Jwt:SigningKey"]);
            // The role string is split on commas with empty entries removed for the token, while
            // Role keeps the original string; "Admin,,Reader" signs the roles Admin and Reader.
            var jwt = jwtHelper.GenerateJwt(identity.Name, expiration, _configuration["Jwt:Audience"], role.Split(",", StringSplitOptions.RemoveEmptyEntries));

            return new AppToken()
            {
                Token = jwt,
                Created = DateTime.UtcNow,
                Identity = identity,
                Expiration = expiration,
                Role = role,
            };
        }
        
        public AppToken Generate(Identity identity, string[] roles, DateTime expiration)
        {
            var jwtHelper = new JsonWebTokenHelper(_configuration["Jwt:Audience"], _configuration["Jwt:Issuer"], _configuration["Jwt:SigningKey"]);
            var jwt = jwtHelper.GenerateJwt(identity.Name, expiration, _configuration["Jwt:Audience"], roles);

            // Aggregate joins the roles with ", ", so { "Admin", "Reader" } becomes "Admin,
            // Reader"; an empty array makes Aggregate throw.
            return new AppToken()
            {
                Token = jwt,
                Created = DateTime.UtcNow,
                Identity = identity,
                Expiration = expiration,
                Role = roles.Aggregate((x, y) => x + ", " + y),
            };
        }
        
        /// <summary>
        /// With no expiration given, the token lasts one year from now; string.Join turns an empty
        /// role list into an empty Role.
        /// </summary>
        public AppToken Generate(Identity identity, params string[] roles)
        {
            var jwtHelper = new JsonWebTokenHelper(_configuration["Jwt:Audience"], _configuration["Jwt:Issuer"], _configuration["Jwt:SigningKey"]);
            var jwt = jwtHelper.GenerateJwt(identity.Name, DateTime.UtcNow.AddYears(1), _configuration["Jwt:Audience"], roles);

            return new AppToken()
            {
                Token = jwt,
                Created = DateTime.UtcNow,
                Identity = identity,
                Expiration = DateTime.UtcNow.AddYears(1),
                Role = string.Join(", ", roles),
            };
        }
    }
}
