/*
 * Supplies one string, the API URL, through GetApiUrl.
 */
namespace PowerShellUniversal
{
    public interface IApiUrlService
    {
        string GetApiUrl();
    }
}
