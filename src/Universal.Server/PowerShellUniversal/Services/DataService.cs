/*
 * Declares an empty DataService class that has no members, state or behavior.
 */
namespace PowerShellUniversal.Services;

public class DataService
{
}
