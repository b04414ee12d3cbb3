using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using UniversalAutomation;
using Microsoft.Extensions.Configuration;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// Helper for generating a JwtToken
/// </summary>
public class JsonWebTokenHelper
{
    private string jwtAudience;
    private string jwtIssuer;
    private string jwtSigningKey;
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="jwtAudience"></param>
    /// <param name="jwtIssuer"></param>
    /// <param name="jwtSigningKey"></param>
    public JsonWebTokenHelper(string jwtAudience, string jwtIssuer, string jwtSigningKey)
    {
        this.jwtAudience = jwtAudience;
        this.jwtIssuer = jwtIssuer;
        this.jwtSigningKey = jwtSigningKey;
    }

    /// <summary>
    /// Generates a JWT token.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="expiry"></param>
    /// <param name="subject"></param>
    /// <param name="roles"></param>
    /// <returns></returns>
    public string GenerateJwt(string userName, DateTime expiry, string subject, string[] roles)
    {
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.Name, userName),
            new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/hash", Guid.NewGuid().ToString()),
            new Claim("sub", subject)
        };

        // Roles must not be null. Null or empty entries are skipped and produce no role claim.
        foreach (var role in roles)
        {
            if (!string.IsNullOrEmpty(role))
            {
                claims.Add(new Claim(ClaimTypes.Role, role));
            }
        }

        // Any expiry after 1 January 2038 is clamped to that date. Callers that store their own
        // expiry value keep the unclamped one.
        if (expiry > new DateTime(2038, 01, 01))
        {
            expiry = new DateTime(2038, 01, 01);
        }

        var token = new JwtSecurityToken(
            issuer: jwtIssuer,
            audience: jwtAudience,
            claims: claims,
            notBefore: DateTime.UtcNow,
            expires: expiry,
            signingCredentials: CreateSigningCredentials());

        var tokenHandler = new JwtSecurityTokenHandler();

        return tokenHandler.WriteToken(token);
    }

    /// <summary>
    /// Crates the security key with padded bytes.
    /// </summary>
    /// <returns></returns>
    public SymmetricSecurityKey CreateSecurityKey()
    {
        // Keys shorter than 32 bytes are zero-filled on the right. For example, a 3-byte key
        // becomes those 3 bytes followed by 29 zero bytes. Keys of 32 bytes or more are used
        // unchanged.
        var keyByteArray = Encoding.UTF8.GetBytes(jwtSigningKey);
        var paddedKeyByteArray = new byte[32];

        // Ensure the key is at least 256 bits (32 bytes) by padding if necessary for the signing validation.
        // The security key here is just used to sign the token, so padding isn't a security risk.
        if (keyByteArray.Length < 32)
        {
            Array.Copy(keyByteArray, paddedKeyByteArray, keyByteArray.Length);
            Array.Fill(paddedKeyByteArray, (byte)0, keyByteArray.Length, 32 - keyByteArray.Length);
        }
        else
        {
            paddedKeyByteArray = keyByteArray;
        }

        // Return the SymmetricSecurityKey with the padded byte array
        return new SymmetricSecurityKey(paddedKeyByteArray);
    }

    /// <summary>
    /// Creates the signing creds.
    /// </summary>
    /// <returns></returns>
    private SigningCredentials CreateSigningCredentials()
    {
        // Signing and any validation that calls CreateSecurityKey derive the same bytes from the
        // same setting, so both must use the same configured key.
        var key = CreateSecurityKey();

        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        return creds;
    }
}
