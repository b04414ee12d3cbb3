using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UniversalLicensing;

namespace Daldevel.Licensing;

/// <summary>
/// Represent an activation ID.
/// It's a unique identifier that identify in a unique way a deployment of the product.
/// It's use to identify activatioin against online server and for related licensing operations.
/// </summary>
public partial class LicenseActivationId
{
    [GeneratedRegex("^[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}-[A-Z0-9]{5}$")]
    private static partial Regex activation();

    /// <summary>
    /// Validate if an ID is formated correctly.
    /// </summary>
    /// <param name="activationId">An activation id.</param>
    /// <returns>True if the format follow the expected format.</returns>
    public static bool IsValidFormat(string activationId)
            => activation().IsMatch(activationId);

    /// <summary>
    /// Reformat a string to set the right dashes (-) delimiters.
    /// </summary>
    /// <param name="activationId">An activation ID</param>
    /// <returns>The correctly formated activation ID or an empty string if it cannot be converted.</returns>
    public static string Format(string activationId)
    {
        // Non-alphanumeric characters, including any existing dashes, are dropped and letters
        // uppercased, so "abcde fghij..." becomes "ABCDEFGHIJ...".
        string lettersAndDigitsUpper = new string([.. activationId.ToUpper()
                                   .Where(char.IsLetterOrDigit)]);
        // Fewer than 25 usable characters cannot fill five groups; anything past the 25th is
        // ignored.
        if (lettersAndDigitsUpper.Length < 25)
            return string.Empty;

        // 25 characters plus 4 dashes need 29, so 35 leaves room without growing.
        var sb = new StringBuilder(35);
        for (int i = 0; i < 25; i++)
        {
            sb.Append(lettersAndDigitsUpper[i]);
            // Adds a dash after positions 4, 9, 14 and 19 only; the i < 24 check keeps a dash off
            // the end.
            if ((i + 1) % 5 == 0 && i < 24)
                sb.Append('-');
        }

        activationId = sb.ToString();

        // Letters outside A-Z, such as accented ones, pass IsLetterOrDigit but fail the pattern,
        // giving an empty string.
        return IsValidFormat(activationId) ? activationId : string.Empty;
    }
}
