using System.Windows;
using Ember.Models;
using Ember.ViewModels;

namespace Ember.Windows;

public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsSection initialSection)
    {
        InitializeComponent();
        DataContext = new SettingsWindowViewModel();
        SectionTabs.SelectedIndex = (int)initialSection;
    }
}
