/*
 * Theme choice: follow the system, light or dark.
 */
namespace PowerShellUniversal;

public enum ThemePreference
{
    System,
    Light,
    Dark
}
