using System.Linq;

namespace Ember.Infrastructure;

/// <summary>
/// Formats compact bottom-chrome metadata by joining only non-blank fragments.
/// </summary>
public static class ViewerBottomChromeTextFormatter
{
    private const string Separator = "  ·  ";

    /// <summary>
    /// Null or blank parts are dropped and the rest trimmed. For example, [" a ", "", "b"] gives "a
    /// ·  b", and no usable parts give an empty string.
    /// </summary>
    public static string JoinParts(IEnumerable<string> parts)
    {
        return string.Join(
            Separator,
            parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()));
    }
}
