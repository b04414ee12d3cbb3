/*
 * Returns user sessions filtered by the request's Source, UserName and ComputerName fields, newest
 * connection first. BuildPredicate starts from a constant true and ANDs on one expression-tree
 * filter per non-empty field, then applies the finished lambda to the database's session table
 * before sorting. Each field filter compares lower-cased text and accepts an exact value or a
 * leading and/or trailing '*' wildcard. Patterns using '?' or brackets throw
 * NotSupportedException.
 */
using PowerShellUniversal.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace PowerShellUniversal.Configuration;

[Service(typeof(IUserSessionService), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped, true)]
public class UserSessionGrpcService : IUserSessionService
{
    private readonly IDatabase _database;

    public UserSessionGrpcService(IDatabase database)
    {
        _database = database;
    }

    [Permission("platform.usersessions", "read")]
    public async Task<IEnumerable<UserSession>> GetAll(UserSessionRequest request)
    {
        // The query below runs synchronously; this await only makes the method a real async
        // method.
        await Task.CompletedTask;
        return _database.UserSessions.Where(BuildPredicate(request)).ToEnumerable().OrderByDescending(session => session.ConnectedTime);
    }

    private static Expression<Func<UserSession, bool>> BuildPredicate(UserSessionRequest request)
    {
        var session = Expression.Parameter(typeof(UserSession), "session");
        // Seeding with true means a request with no usable filters produces a lambda that matches
        // every session.
        Expression predicate = Expression.Constant(true);

        predicate = AddFilter(predicate, BuildStringFilter(session, nameof(UserSession.Source), request.Source));
        predicate = AddFilter(predicate, BuildStringFilter(session, nameof(UserSession.UserName), request.UserName));
        predicate = AddFilter(predicate, BuildStringFilter(session, nameof(UserSession.ComputerName), request.ComputerName));

        return Expression.Lambda<Func<UserSession, bool>>(predicate, session);
    }

    private static Expression AddFilter(Expression predicate, Expression? filter)
    {
        // A null filter means that field adds no restriction, so the predicate is returned
        // unchanged.
        return filter == null ? predicate : Expression.AndAlso(predicate, filter);
    }

    private static Expression? BuildStringFilter(ParameterExpression session, string propertyName, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return null;
        }

        filter = filter.Trim();
        // A lone "*" after trimming matches everything, so it adds no condition.
        if (filter == "*")
        {
            return null;
        }

        // This exception propagates out of GetAll to the caller.
        if (filter.Contains('?') || filter.Contains('[') || filter.Contains(']'))
        {
            throw new NotSupportedException("Only exact matches and '*' wildcards are supported for user session filters.");
        }

        var startsWithWildcard = filter.StartsWith("*");
        var endsWithWildcard = filter.EndsWith("*");
        // Trim('*') strips every leading and trailing star, so "  *Admin* " becomes "admin" with
        // both wildcard flags set, and "**" becomes empty and is dropped below. A star inside the
        // text, as in "a*b", stays and is matched literally.
        var value = filter.Trim('*').ToLowerInvariant();

        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        var property = Expression.Property(session, propertyName);
        // The null check is combined with AndAlso, which short-circuits, so ToLower is never
        // called on a null property and such sessions simply fail the filter.
        var notNull = Expression.NotEqual(property, Expression.Constant(null, typeof(string)));
        var loweredProperty = Expression.Call(property, nameof(string.ToLower), Type.EmptyTypes);
        var constant = Expression.Constant(value);

        Expression match;
        // "*x*" maps to Contains, "*x" to EndsWith, "x*" to StartsWith, and plain "x" to equality,
        // all against the lower-cased property.
        if (startsWithWildcard && endsWithWildcard)
        {
            match = Expression.Call(loweredProperty, nameof(string.Contains), Type.EmptyTypes, constant);
        }
        else if (startsWithWildcard)
        {
            match = Expression.Call(loweredProperty, nameof(string.EndsWith), Type.EmptyTypes, constant);
        }
        else if (endsWithWildcard)
        {
            match = Expression.Call(loweredProperty, nameof(string.StartsWith), Type.EmptyTypes, constant);
        }
        else
        {
            match = Expression.Equal(loweredProperty, constant);
        }

        return Expression.AndAlso(notNull, match);
    }
}
