/*
 * Saves a job's security context encrypted with ASP.NET Core Data Protection in a Hangfire storage
 * hash keyed by job id, so the job can rebuild it later. Persist turns the identity, roles,
 * permissions and delegation roles into JSON, protects it, and writes it to the hash's Context
 * field. Restore reads that field, unprotects it, looks the identity up in the database and has
 * the auth cache build a new context. Remove deletes the hash. Restore returns null when nothing
 * was persisted for that job id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using Hangfire;
using Microsoft.AspNetCore.DataProtection;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility.Persistence.Extensions;

namespace PowerShellUniversal.Automation
{
    internal static class JobSecurityContextProtection
    {
        private const string HashPrefix = "psu:job-security-context:";
        private const string Purpose = "PowerShellUniversal.Automation.JobSecurityContext.v1";
        private const string ContextField = "Context";

        public static void Persist(
            JobStorage jobStorage,
            Microsoft.AspNetCore.DataProtection.IDataProtectionProvider dataProtectionProvider,
            long jobId,
            SecurityContext securityContext)
        {
            // A context with no identity cannot be stored. Null roles or permissions are saved as
            // empty arrays.
            var identity = securityContext.Identity
                ?? throw new InvalidOperationException("The job security context does not include an identity.");
            var payload = new Payload(
                identity.Id,
                identity.Name,
                securityContext.Roles?.ToArray() ?? Array.Empty<string>(),
                securityContext.Permissions?.ToArray() ?? Array.Empty<string>(),
                securityContext.DelegationRoles.ToArray());

            // The protector is bound to the job id, so data protected for job 5 fails to unprotect
            // when read as job 6.
            var protector = CreateProtector(dataProtectionProvider, jobId);
            var protectedContext = protector.Protect(JsonSerializer.Serialize(payload));
            using var connection = jobStorage.GetConnection();
            connection.SetRangeInHash(GetHashKey(jobId), new Dictionary<string, string>
            {
                [ContextField] = protectedContext
            });
        }

        public static SecurityContext Restore(
            JobStorage jobStorage,
            Microsoft.AspNetCore.DataProtection.IDataProtectionProvider dataProtectionProvider,
            IDatabase database,
            IIntegratedAuthCache authCache,
            long jobId)
        {
            using var connection = jobStorage.GetConnection();
            var entries = connection.GetAllEntriesFromHash(GetHashKey(jobId));
            if (entries == null || !entries.TryGetValue(ContextField, out var protectedContext))
            {
                return null;
            }

            var protector = CreateProtector(dataProtectionProvider, jobId);
            var payload = JsonSerializer.Deserialize<Payload>(protector.Unprotect(protectedContext))
                ?? throw new InvalidOperationException("The protected job security context is invalid.");
            // A positive stored id is looked up directly. Otherwise the identity is found by name,
            // so an id of 0 falls back to the name.
            var identity = payload.IdentityId > 0
                ? database.Get<Identity>(payload.IdentityId)
                : database.GetTable<Identity>().GetByName(payload.IdentityName);
            if (identity == null)
            {
                throw new InvalidOperationException("The job security context identity no longer exists.");
            }

            // Roles and permissions come from the stored payload, not from the identity as it is
            // now.
            return authCache.CreateContext(identity, payload.Roles, payload.Permissions, payload.DelegationRoles);
        }

        public static void Remove(JobStorage jobStorage, long jobId)
        {
            using var connection = jobStorage.GetConnection();
            // The removal takes effect only when Commit runs.
            using var transaction = connection.CreateWriteTransaction();
            transaction.RemoveHash(GetHashKey(jobId));
            transaction.Commit();
        }

        private static Microsoft.AspNetCore.DataProtection.IDataProtector CreateProtector(
            Microsoft.AspNetCore.DataProtection.IDataProtectionProvider provider,
            long jobId)
            => provider.CreateProtector(Purpose, jobId.ToString(CultureInfo.InvariantCulture));

        private static string GetHashKey(long jobId) => $"{HashPrefix}{jobId}";

        /// <summary>
        /// These property names shape the stored JSON, so renaming one stops contexts already
        /// stored from restoring.
        /// </summary>
        private sealed record Payload(
            long IdentityId,
            string IdentityName,
            string[] Roles,
            string[] Permissions,
            string[] DelegationRoles);
    }
}
