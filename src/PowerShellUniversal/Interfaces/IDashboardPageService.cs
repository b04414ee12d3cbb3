/*
 * Declares an asynchronous operation that updates a dashboard page's content using a page file.
 */
using System.Threading.Tasks;

namespace PowerShellUniversal.Interfaces
{
    public interface IDashboardPageService
    {
        Task UpdateContentAsync(DashboardPage page, string pageFile);
    }
}
