/*
 * Both extensions return a new ClaimsPrincipal instead of changing the input. Each source
 * identity's claims and claim types are copied into a fresh ClaimsIdentity, and the extra claims
 * are added to that copy. AddPermissions adds "PSUPermission" claims and keeps only the primary
 * identity. AddRoles keeps every identity but adds role claims to the primary one alone. A null
 * list returns the caller's principal unchanged.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;

namespace PowerShellUniversal.Authentication {
    public static class ClaimsPrincipalExtensions {
        private const string Issuer = "https://www.issuer.example";

        public static ClaimsPrincipal AddPermissions(this ClaimsPrincipal claimsPrincipal, IEnumerable<string> permissions) {
            if (claimsPrincipal is null)
                throw new ArgumentNullException(nameof(claimsPrincipal));

            // Null means there is nothing to add, so the original instance comes back rather than
            // a copy; an empty list still produces a copy.
            if (permissions is null)
                return claimsPrincipal;

            if (claimsPrincipal.Identity is not ClaimsIdentity claimsIdentity)
                throw new ArgumentException("Invalid claim identity");

            var id = new ClaimsIdentity(claimsIdentity.Claims, claimsIdentity.AuthenticationType,
                claimsIdentity.NameClaimType, claimsIdentity.RoleClaimType);

            foreach (var permission in permissions) {
                id.AddClaim(new System.Security.Claims.Claim("PSUPermission", permission, "http://www.w3.org/2001/XMLSchema#string", Issuer));  
            }

            // Only the single rebuilt identity is wrapped, so any secondary identities on the
            // input principal are dropped here.
            return new ClaimsPrincipal(id);
        }

        public static ClaimsPrincipal AddRoles(this ClaimsPrincipal claimsPrincipal, IEnumerable<string> roles) {
            if (claimsPrincipal is null)
                throw new ArgumentNullException(nameof(claimsPrincipal));

            if (roles is null)
                return claimsPrincipal;

            if (claimsPrincipal.Identity is not ClaimsIdentity claimsIdentity)
                throw new ArgumentException("Invalid claim identity");

            var identities = new List<ClaimsIdentity>();

            // Create a new ClaimsIdentity for each identity with new roles on the primary identity
            foreach (var identity in claimsPrincipal.Identities) {
                var id = new ClaimsIdentity(identity.Claims, identity.AuthenticationType,
                identity.NameClaimType, identity.RoleClaimType);
                
                // Reference comparison picks out the primary identity. The role claims use that
                // identity's own RoleClaimType so that IsInRole recognises them.
                if (identity == claimsIdentity) {
                    // Add new roles
                    foreach (var role in roles) {
                        id.AddClaim(new System.Security.Claims.Claim(identity.RoleClaimType, role, "http://www.w3.org/2001/XMLSchema#string", Issuer));
                    }
                }

                identities.Add(id);
            }
            
            return new ClaimsPrincipal(identities);
        }
    }
}
