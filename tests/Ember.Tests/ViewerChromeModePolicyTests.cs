/*
 * Tests how the viewer chrome mode cycles and what it resolves to when there is no filmstrip.
 */
using Ember.Infrastructure;
using Ember.Models;
using Xunit;

namespace Ember.Tests;

public class ViewerChromeModePolicyTests
{
    [Fact]
    public void CycleWrapsAndFallsBackWithoutFilmstrip()
    {
        Assert.Equal(ChromeMode.Pinned, ViewerChromeModePolicy.GetNextMode(ChromeMode.Auto, true));
        // ManualReveal is last in the cycle and wraps back to Auto.
        Assert.Equal(ChromeMode.Auto, ViewerChromeModePolicy.GetNextMode(ChromeMode.ManualReveal, true));
        // Without a filmstrip, StripOnly moves to Pinned.
        Assert.Equal(ChromeMode.Pinned, ViewerChromeModePolicy.GetNextMode(ChromeMode.StripOnly, false));
        Assert.Equal(ChromeMode.Pinned, ViewerChromeModePolicy.ResolveEffectiveMode(ChromeMode.Auto, false));
    }
}
