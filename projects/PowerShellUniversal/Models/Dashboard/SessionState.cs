using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using PowerShellUniversal;

namespace UniversalDashboard.Models
{
    /// <summary>
    /// One user's session in an app: who the user is, the pages open in the session, and the
    /// downloads waiting to be fetched. LastTouched is updated on use so idle sessions can be
    /// ended.
    /// </summary>
    public class SessionState
    {
        public string Id { get; set; }

        public ClaimsPrincipal ClaimsPrincipal { get; set; }

        public string AppToken { get; set; }

        public string ApiUrl { get; set; }

        public List<KeyValue> QueryString { get; set; } = new List<KeyValue>();

        public SecurityContext SecurityContext { get; set; }

        public DateTime LastTouched { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Pages by page id.
        /// </summary>
        public ConcurrentDictionary<string, PageState> Pages { get; set; } = new ConcurrentDictionary<string, PageState>();

        /// <summary>
        /// Downloads by id, each fetched once.
        /// </summary>
        public ConcurrentDictionary<string, SessionDownload> Downloads { get; set; } = new ConcurrentDictionary<string, SessionDownload>();

        /// <summary>
        /// The endpoints registered on every page of the session.
        /// </summary>
        public IEnumerable<AbstractEndpoint> GetEndpoints()
        {
            return Pages.Values.SelectMany(page => page.Endpoints.Values);
        }

        /// <summary>
        /// Removes and returns the download with the given id; false when there is none.
        /// </summary>
        public bool TryTakeDownload(string id, out SessionDownload download)
        {
            if (id == null)
            {
                download = null;
                return false;
            }

            return Downloads.TryRemove(id, out download);
        }
    }
}
