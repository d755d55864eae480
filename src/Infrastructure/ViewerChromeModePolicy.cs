/*
 * Turns a requested chrome mode into one that can be shown, and cycles through the modes. Auto and
 * StripOnly depend on the filmstrip, so they are allowed only when the filmstrip is eligible.
 * Otherwise they fall back to Pinned, and the cycle shrinks to Pinned and ManualReveal. Labels and
 * toast texts are chosen from the effective mode.
 */
using Ember.Models;

namespace Ember.Infrastructure;

public static class ViewerChromeModePolicy
{
    private static readonly ChromeMode[] FilmstripCycleOrder =
    [
        ChromeMode.Auto,
        ChromeMode.Pinned,
        ChromeMode.StripOnly,
        ChromeMode.ManualReveal
    ];

    private static readonly ChromeMode[] NoFilmstripCycleOrder =
    [
        ChromeMode.Pinned,
        ChromeMode.ManualReveal
    ];

    public static bool UsesFilmstripMode(ChromeMode mode)
    {
        return mode is ChromeMode.Auto or ChromeMode.StripOnly;
    }

    /// <summary>
    /// Example: StripOnly with no eligible filmstrip resolves to Pinned, while ManualReveal is
    /// returned unchanged whether or not the filmstrip is eligible.
    /// </summary>
    public static ChromeMode ResolveEffectiveMode(ChromeMode requestedMode, bool isFilmstripEligible)
    {
        if (isFilmstripEligible || !UsesFilmstripMode(requestedMode))
        {
            return requestedMode;
        }

        return ChromeMode.Pinned;
    }

    public static bool CanSelectMode(ChromeMode mode, bool isFilmstripEligible)
    {
        return !UsesFilmstripMode(mode) || isFilmstripEligible;
    }

    public static ChromeMode[] GetAvailableModes(bool isFilmstripEligible)
    {
        return isFilmstripEligible ? FilmstripCycleOrder : NoFilmstripCycleOrder;
    }

    /// <summary>
    /// A mode missing from the current cycle restarts it at the first entry, so StripOnly without a
    /// filmstrip gives Pinned. Otherwise the index wraps: ManualReveal with a filmstrip (index 3)
    /// gives (3 + 1) % 4 = 0, which is Auto.
    /// </summary>
    public static ChromeMode GetNextMode(ChromeMode currentEffectiveMode, bool isFilmstripEligible)
    {
        var modes = GetAvailableModes(isFilmstripEligible);
        var currentIndex = Array.IndexOf(modes, currentEffectiveMode);
        if (currentIndex < 0)
        {
            return modes[0];
        }

        return modes[(currentIndex + 1) % modes.Length];
    }

    public static string GetLabel(ChromeMode effectiveMode)
    {
        // Auto, and any value not listed, falls to the default label.
        return effectiveMode switch
        {
            ChromeMode.StripOnly => "Filmstrip Only",
            ChromeMode.Pinned => "Toolbar Only",
            ChromeMode.ManualReveal => "Hidden",
            _ => "Toolbar + Filmstrip"
        };
    }

    public static string GetToastText(ChromeMode effectiveMode)
    {
        return effectiveMode switch
        {
            ChromeMode.StripOnly => "Overlay: filmstrip only · Shift+Tab to change",
            ChromeMode.Pinned => "Overlay: toolbar only",
            ChromeMode.ManualReveal => "Overlay: hidden",
            _ => "Overlay: toolbar + filmstrip"
        };
    }
}
