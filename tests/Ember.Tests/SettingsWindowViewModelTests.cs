/*
 * Tests that the settings view model clamps values, saves each change to the shared preferences
 * file, raises PreferencesChanged with the property name, and merges its change into what another
 * window stored.
 */
using Ember.Models;
using Ember.Services;
using Ember.ViewModels;
using Xunit;

namespace Ember.Tests;

public class SettingsWindowViewModelTests
{
    [Fact]
    public void SlideshowIntervalIsClampedSavedAndAnnounced()
    {
        var vm = new SettingsWindowViewModel();
        string? changed = null;
        vm.PreferencesChanged += (name, prefs) => changed = name;

        // 45 is above the allowed maximum, so both the property and the saved file hold 30.
        vm.SlideshowIntervalSeconds = 45;

        Assert.Equal(30, vm.SlideshowIntervalSeconds);
        Assert.Equal(30, new SettingsService().LoadPreferences().SlideshowIntervalSeconds);
        Assert.Equal(nameof(UserPreferences.SlideshowIntervalSeconds), changed);
    }

    [Fact]
    public void ChangeKeepsFieldsSavedByAnotherWindow()
    {
        var vm = new SettingsWindowViewModel();
        var service = new SettingsService();
        var stored = service.LoadPreferences();
        // Pick whichever mode differs from the view model's value, so a field that survives the
        // save can be told apart from one the view model overwrote.
        stored.ChromeMode = vm.ChromeMode == ChromeMode.Pinned ? ChromeMode.StripOnly : ChromeMode.Pinned;
        service.SavePreferences(stored);

        vm.AlwaysOnTop = !vm.AlwaysOnTop;

        var saved = service.LoadPreferences();
        Assert.Equal(stored.ChromeMode, saved.ChromeMode);
        Assert.Equal(vm.AlwaysOnTop, saved.AlwaysOnTop);
    }
}
