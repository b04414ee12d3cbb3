/*
 * Refreshes Elsa's activity registry from every provider. It then refreshes again from each
 * ParallelActivityProvider, so those descriptors are applied after all the others.
 */
using Elsa.Workflows;
using PowerShellUniversal.Workflows.Activities;

namespace PowerShellUniversal.Workflows
{
    public static class PsuActivityRegistryExtensions
    {
        public static async Task RefreshDescriptorsWithPsuOverridesAsync(
            this IActivityRegistry activityRegistry,
            IEnumerable<IActivityProvider> activityProviders,
            CancellationToken cancellationToken = default)
        {
            // The list is built once, so the caller's sequence is enumerated only once across both
            // passes.
            var providers = activityProviders.ToList();

            await activityRegistry.RefreshDescriptorsAsync(providers, cancellationToken).ConfigureAwait(false);

            // This pass has to come after the full refresh above, or it would be overwritten.
            foreach (var provider in providers.Where(provider => provider is ParallelActivityProvider))
            {
                await activityRegistry.RefreshDescriptorsAsync(provider, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
