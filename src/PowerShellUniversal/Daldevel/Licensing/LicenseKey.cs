using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Daldevel.Licensing;

/// <summary>
/// License key model
/// </summary>
public partial class LicenseKey
{
    /// <summary>
    /// Two or three dot-separated base64url segments; the last may be empty, so "a.b." matches.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9\-_]+\.[A-Za-z0-9\-_]+\.[A-Za-z0-9\-_]*$")]
    private static partial Regex LicenseKeyRegex();

    /// <summary>
    /// Validate if an ID is formated correctly.
    /// </summary>
    /// <param name="licenseKey">An license key.</param>
    /// <returns>True if the format follow the expected format.</returns>
    public static bool IsValidFormat(string licenseKey)
            => LicenseKeyRegex().IsMatch(licenseKey);

    /// <summary>
    /// Convert a license key to base64 to have a more sane string that can be used as representation.
    /// </summary>
    /// <param name="bytes">Binary of the license info.</param>
    /// <returns></returns>
    public static string ToBase64(byte[] bytes)
    {
        string str = Convert.ToBase64String(bytes);

        // Padding is dropped, so 5 bytes give 8 characters, not "xxxxxx==".
        str = str.Replace("=", string.Empty); // remove alignment
        str = str.Replace('+', '-'); // support URL encoding
        str = str.Replace('/', '_'); // support URL encoding
        return str;
    }

    /// <summary>
    /// Convert the bese 64 form to the normal encoding/form.
    /// </summary>
    /// <param name="some">Encoded string.</param>
    /// <returns></returns>
    public static byte[] FromBase64(string some)
    {
        some = some.Replace('_', '/').Replace('-', '+');
        some = some.Trim();
        // Padding is rebuilt from the length: remainder 2 needs "==", 3 needs "=".
        string mod4 = some.TrimEnd('=');
        switch (mod4.Length % 4)
        {
            case 0:
                break; // No pad chars in this case
            case 2:
                mod4 += "==";
                break; // Two pad chars
            case 3:
                mod4 += "=";
                break; // One pad char
            // A remainder of 1 can never come from whole bytes.
            default:
                throw new FormatException("Illegal base64url string.");
        }

        try
        {
            // Undecodable input falls back to its ASCII bytes rather than throwing.
            return Convert.FromBase64String(mod4);
        }
        catch
        {
            // expected ascii encoding
            return Encoding.ASCII.GetBytes(mod4);
        }
    }
}
