// Stand-in for the outside RedWood.Core masking library, which no package registry serves. It holds
// only the member that PriroTec.Mcp.Logging calls, SensitivePatternMasker.Mask.
using System.Text.RegularExpressions;

namespace RedWood.Core.Compliance.Masking;

/// <summary>
/// Replaces the values after secret-sounding keys (JSON <c>"key":"value"</c> or <c>key=value</c>) and the
/// token after <c>Bearer </c> with <c>[REDACTED]</c>. A runaway match ends in <see cref="RegexMatchTimeoutException"/>.
/// </summary>
public class SensitivePatternMasker
{
    private const string Key = @"[\w-]*(?:password|secret|token|api[_-]?key|authorization)[\w-]*";
    private static readonly TimeSpan _matchTimeout = TimeSpan.FromMilliseconds(250);

    private static readonly Regex _jsonValue = new($@"(""{Key}""\s*:\s*)""(?:[^""\\]|\\.)*""", RegexOptions.IgnoreCase, _matchTimeout);
    private static readonly Regex _keyValue = new($@"\b({Key}=)[^&\s""]+", RegexOptions.IgnoreCase, _matchTimeout);
    private static readonly Regex _bearer = new(@"(Bearer\s+)[\w\-.~+/]+=*", RegexOptions.IgnoreCase, _matchTimeout);

    /// <summary>Returns <paramref name="input"/> with every secret value replaced by <c>[REDACTED]</c>.</summary>
    public string Mask(string input)
    {
        var masked = _jsonValue.Replace(input, "$1\"[REDACTED]\"");
        masked = _keyValue.Replace(masked, "$1[REDACTED]");
        return _bearer.Replace(masked, "$1[REDACTED]");
    }
}
