namespace PowerShellUniversal;

/// <summary>
/// Waits synchronously for a service call, as cmdlets and other synchronous callers do. The
/// client contracts answer with ValueTask&lt;Response&lt;T&gt;&gt;; that wrapper is unwrapped to its value.
/// A Task&lt;Response&lt;T&gt;&gt; is handed back as it is, since its callers read Type and Value themselves.
/// </summary>
public static class TaskExtensions
{
    public static T ToResult<T>(this Task<T> task) => task.GetAwaiter().GetResult();

    public static T ToResult<T>(this ValueTask<T> task) => task.AsTask().GetAwaiter().GetResult();

    public static void ToResult(this Task task) => task.GetAwaiter().GetResult();

    public static void ToResult(this ValueTask task) => task.AsTask().GetAwaiter().GetResult();

    public static T ToResult<T>(this ValueTask<Response<T>> task) => task.ToResult(false);

    /// <summary>
    /// Returns the response's value. When <paramref name="throwIfNotFound"/> is set, a response
    /// that is not a success throws instead of giving the default value.
    /// </summary>
    public static T ToResult<T>(this ValueTask<Response<T>> task, bool throwIfNotFound)
    {
        var response = task.AsTask().GetAwaiter().GetResult();
        if (response == null || response.Type != ResponseType.Success)
        {
            if (throwIfNotFound)
            {
                throw new InvalidOperationException($"{typeof(T).Name}: {response?.Type ?? ResponseType.NotFound}");
            }

            return default;
        }

        return response.Value;
    }
}
