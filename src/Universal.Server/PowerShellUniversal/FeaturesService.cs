/*
 * Answers feature flag queries from the first Settings row, read anew on each call; with no
 * settings row, no experimental feature is enabled and no feature is disabled.
 */
using System.Linq;

namespace PowerShellUniversal
{
    public partial class FeaturesService : IFeaturesService
    {
        private readonly IDatabase _database;

        public FeaturesService(IDatabase database)
        {
            _database = database;
        }
        
        public bool IsExperimentalFeatureEnabled(ExperimentalFeatures feature)
        {
            var settings = _database.Settings.FirstOrDefault();
            
            if (settings == null)
            {
                return false;
            }
            
            // HasFlag needs every bit of the argument set, so a combined value passes only if all
            // its flags are on.
            return settings.ExperimentalFeatures.HasFlag(feature);
        }

        public bool IsFeatureDisabled(Features feature)
        {
            var settings = _database.Settings.FirstOrDefault();
            
            if (settings == null)
            {
                return false;
            }
            
            return settings.DisabledFeatures.HasFlag(feature);
        }
    }
}
