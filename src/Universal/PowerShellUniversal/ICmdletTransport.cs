/*
 * Declares the calls a cmdlet makes to get, post, upload and delete data, and to stop the server.
 */
namespace PowerShellUniversal
{
    public interface ICmdletTransport
    {
        T GetSingle<T>();
        T Get<T>(long id, string controller, params string[] additionalRouteParams);
        /// <summary>
        /// Only TParent must be an IModel here; Delete also requires this of TChild.
        /// </summary>
        void Post<TParent, TChild>(TParent parent, TChild child) where TParent : IModel;
        void Post(string controller, string[] routeParameters);
        void PostFile(string controller, string path, string[] routeParameters);
        void Delete<TParent, TChild>(TParent parent, TChild child) where TParent : IModel where TChild : IModel;
        void StopServer();
    }
}
