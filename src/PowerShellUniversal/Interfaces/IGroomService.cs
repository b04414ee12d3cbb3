/*
 * Single asynchronous Groom operation that takes no arguments.
 */
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

public interface IGroomService
{
    Task Groom();
}
