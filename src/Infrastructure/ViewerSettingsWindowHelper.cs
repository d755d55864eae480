/*
 * Activates the settings window the caller holds, or else opens a new one on the General section,
 * owned by owner, stores it through setWindow and clears it when it closes.
 */
using System;
using System.Windows;
using Ember.Models;
using Ember.ViewModels;
using Ember.Windows;

namespace Ember.Infrastructure;

public static class ViewerSettingsWindowHelper
{
    public static void ShowOrActivate(
        Window owner,
        SettingsWindow? settingsWindow,
        Action<SettingsWindow?> setWindow,
        Action<SettingsWindowViewModel>? configureViewModel = null)
    {
        if (settingsWindow is not null)
        {
            settingsWindow.Activate();
            return;
        }

        settingsWindow = new SettingsWindow(SettingsSection.General)
        {
            Owner = owner
        };

        // Clearing the caller's reference on close makes the next call create a new window instead
        // of activating a closed one.
        settingsWindow.Closed += (_, _) =>
        {
            setWindow(null);
        };

        // The hook runs only when the DataContext is a SettingsWindowViewModel, and before the
        // window is shown.
        if (settingsWindow.DataContext is SettingsWindowViewModel vm)
        {
            configureViewModel?.Invoke(vm);
        }

        setWindow(settingsWindow);
        settingsWindow.Show();
    }
}
