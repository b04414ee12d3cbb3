/*
 * Serves stored user sessions for reading only. The model service rejects create, update and
 * delete, and returns a single session by id or every session, newest ConnectedTime first. The
 * second service returns sessions filtered by Source, UserName and ComputerName. It turns each
 * filter text into an expression, ANDs it onto a constant true, and hands the result to the
 * database collection's Where. Matching ignores case and allows '*' only at the start or end of
 * the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IModelService<UserSession>), ServiceLifetime.Transient, true)]
    public class UserSessionService : IModelService<UserSession>
    {
        IDatabase _database;

        public UserSessionService(IDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// The three write operations always throw NotSupportedException, so no call to them can
        /// succeed whatever permissions the caller holds.
        /// </summary>
        [Permission("platform.usersessions", "create")]
        public Task<UserSession> CreateAsync(ModelOperationContext<UserSession> context)
        {
            throw new NotSupportedException("User sessions cannot be created.");
        }

        [Permission("platform.usersessions", "delete")]
        public Task DeleteAsync(ModelOperationContext<UserSession> context)
        {
            throw new NotSupportedException("User sessions cannot be deleted.");
        }

        [Permission("platform.usersessions", "update")]
        public Task<UserSession> UpdateAsync(ModelOperationContext<UserSession> context)
        {
            throw new NotSupportedException("User sessions cannot be updated.");
        }

        [Permission("platform.usersessions", "read")]
        public async Task<UserSession> Get(LongRequest id)
        {
            return await _database.UserSessions.GetAsync((long)id);
        }

        [Permission("platform.usersessions", "read")]
        public async Task<IEnumerable<UserSession>> GetAll()
        {
            // All sessions are loaded first and then sorted in memory by ConnectedTime, most
            // recent first.
            var userSessins = await _database.UserSessions.GetAsync();
            return userSessins.OrderByDescending(session => session.ConnectedTime);
        }
    }

    [Service(typeof(IUserSessionService), ServiceLifetime.Transient, true)]
    public class UserSessionGrpcService : IUserSessionService
    {
        IDatabase _database;

        public UserSessionGrpcService(IDatabase database)
        {
            _database = database;
        }

        [Permission("platform.usersessions", "read")]
        public async Task<IEnumerable<UserSession>> GetAll(UserSessionRequest request)
        {
            await Task.CompletedTask;

            // The predicate is built fresh for each request. When no filter is usable it is just
            // the constant true, so every session is returned.
            var userSessions = _database.UserSessions
                .Where(BuildPredicate(request))
                .ToEnumerable();

            return userSessions.OrderByDescending(session => session.ConnectedTime);
        }

        private static Expression<Func<UserSession, bool>> BuildPredicate(UserSessionRequest request)
        {
            var parameter = Expression.Parameter(typeof(UserSession), "session");
            // Starting from true lets AddFilter chain any number of filters with AndAlso without
            // treating the first one specially.
            Expression predicate = Expression.Constant(true);

            predicate = AddFilter(predicate, BuildStringFilter(parameter, nameof(UserSession.Source), request.Source));
            predicate = AddFilter(predicate, BuildStringFilter(parameter, nameof(UserSession.UserName), request.UserName));
            predicate = AddFilter(predicate, BuildStringFilter(parameter, nameof(UserSession.ComputerName), request.ComputerName));

            return Expression.Lambda<Func<UserSession, bool>>(predicate, parameter);
        }

        private static Expression AddFilter(Expression predicate, Expression? filter)
        {
            return filter == null ? predicate : Expression.AndAlso(predicate, filter);
        }

        private static Expression? BuildStringFilter(ParameterExpression session, string propertyName, string? filter)
        {
            // Null, empty or whitespace-only text adds no condition for this property, and neither
            // does a lone '*' after trimming.
            if (string.IsNullOrWhiteSpace(filter))
            {
                return null;
            }

            filter = filter.Trim();
            if (filter == "*")
            {
                return null;
            }

            // '?' and square brackets are rejected rather than matched literally, so the whole
            // request fails.
            if (filter.Contains('?') || filter.Contains('[') || filter.Contains(']'))
            {
                throw new NotSupportedException("Only exact matches and '*' wildcards are supported for user session filters.");
            }

            var prefix = filter.StartsWith("*");
            var suffix = filter.EndsWith("*");
            // Trim('*') strips every leading and trailing star, so '**adm' acts like '*adm'. A
            // star in the middle stays literal text. Text made only of stars leaves an empty value
            // and adds no filter.
            var value = filter.Trim('*').ToLowerInvariant();

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            var property = Expression.Property(session, propertyName);
            // The null test comes first in the AndAlso, so ToLower is never reached when the
            // property is null, and such sessions never match.
            var notNull = Expression.NotEqual(property, Expression.Constant(null, typeof(string)));
            var lower = Expression.Call(property, nameof(string.ToLower), Type.EmptyTypes);
            var constant = Expression.Constant(value);

            // Where the stars sit picks the test. For example, '*Adm*' becomes Contains("adm"),
            // '*Adm' becomes EndsWith("adm"), 'Adm*' becomes StartsWith("adm"), and 'Adm' becomes
            // equality with "adm" on the lowercased property.
            Expression valueFilter = (prefix, suffix) switch
            {
                (true, true) => Expression.Call(lower, nameof(string.Contains), Type.EmptyTypes, constant),
                (true, false) => Expression.Call(lower, nameof(string.EndsWith), Type.EmptyTypes, constant),
                (false, true) => Expression.Call(lower, nameof(string.StartsWith), Type.EmptyTypes, constant),
                _ => Expression.Equal(lower, constant)
            };

            return Expression.AndAlso(notNull, valueFilter);
        }
    }
}
