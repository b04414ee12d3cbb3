/*
 * Declares how dashboard sessions are tracked. A session is started from an id, page id, user
 * claims, app token, API URL, query-string pairs and security context. It can then be found by
 * session id or by connection id, and page-level variables are read and written through it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using PowerShellUniversal;
using UniversalDashboard.Models;

namespace UniversalDashboard.Interfaces
{
    public interface ISessionManager
    {
        SessionState StartSession(string id, string pageId, ClaimsPrincipal claimsPrincipal, string appToken, string apiUrl, 
                List<KeyValue> queryString, SecurityContext securityContext);
        /// <summary>
        /// Ending a session takes the connection id as well as the session id.
        /// </summary>
        void EndSession(string id, string connectionId);
        bool SessionExists(string id);
        SessionState GetSession(string id);
        PageState GetPage(string sessionId, string pageId);
        /// <summary>
        /// Variables are addressed by session id, page id and name together.
        /// </summary>
        object GetVariable(string sessionId, string pageId, string name);
        void SetVariable(string sessionId, string pageId, string name, object value);
        bool VariableExists(string sessionId, string pageId, string name);
        void RemoveVariable(string sessionId, string pageId, string name);
        SessionState GetSessionByConnectionId(string connectionId);
        PageState GetPageByConnectionId(string connectionId);
        ConcurrentDictionary<string, SessionState> Sessions { get; }
        /// <summary>
        /// The timeout is passed as a TimeSpan, and callers await the returned Task.
        /// </summary>
        Task ClearTimedOutSessionsAsync(TimeSpan timespan);
    }
}
