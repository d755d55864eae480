using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace EmberOptimizer
{
    /// <summary>
    /// Three pages over Engine: Overview (scan and live CPU/RAM), Settings (catalog with state,
    /// apply) and Recovery (backups, preview, restore). In test mode the window is filled but
    /// starts no timer, so --ui-test and --preview run headless.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly HardwareInfo hardware;
        private List<TweakRow> rows;

        public MainWindow(bool testMode)
        {
            InitializeComponent();
            hardware = Engine.Scan();
            HardwareText.Text = string.Join(Environment.NewLine, new[]
            {
                "Processor: " + hardware.Cpu + " (" + hardware.Cores + " cores, " + hardware.Threads + " threads)",
                "Ryzen 5 7600X: " + (hardware.IsTargetCpu ? "yes" : "no"),
                "Graphics: " + hardware.Gpu,
                "Graphics driver: " + hardware.Driver,
                "Memory: " + hardware.Ram + ", " + hardware.RamSpeed,
                "Storage: " + hardware.Storage,
                "Free space: " + hardware.StorageFree,
                "Windows: " + hardware.Os,
                "Motherboard: " + hardware.Board,
                "Scanned: " + hardware.ScanTime
            });
            WarningList.ItemsSource = hardware.Warnings;
            // The first sample only sets the CPU baseline, so the line shows RAM at once and CPU
            // from the first tick.
            ShowSample();
            LoadSettings();
            LoadRecovery();
            if (!testMode)
            {
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                timer.Tick += (sender, e) => ShowSample();
                timer.Start();
                Closed += (sender, e) => timer.Stop();
            }
        }

        /// <summary>
        /// Selects the page whose header is the given name, in any case: Overview, Settings or
        /// Recovery.
        /// </summary>
        public void ShowPage(string page)
        {
            TabItem item = Pages.Items.OfType<TabItem>().FirstOrDefault(x => string.Equals((string)x.Header, page, StringComparison.OrdinalIgnoreCase));
            if (item == null) throw new ArgumentException("Unknown page: " + page + ". Pages: Overview, Settings, Recovery.");
            Pages.SelectedItem = item;
        }

        /// <summary>
        /// Checks that every page opens by name and that the controls each page uses were filled.
        /// Throws one exception listing every failure, joined by "; ", as CatalogChecks does.
        /// </summary>
        public List<string> RunUiSelfTest()
        {
            var failures = new List<string>();
            foreach (string page in new[] { "Overview", "Settings", "Recovery" })
            {
                ShowPage(page);
                if (((TabItem)Pages.SelectedItem).Content == null) failures.Add("Empty page: " + page);
            }
            ShowPage("Overview");
            if (!HardwareText.Text.Contains(hardware.Cpu) || WarningList.Items.Count != hardware.Warnings.Count)
                failures.Add("Overview does not show the hardware scan");
            if (!LiveText.Text.StartsWith("CPU ")) failures.Add("Overview has no CPU/RAM line");
            int categories = rows.Select(x => x.Tweak.Category).Distinct().Count();
            if (TweakList.Items.Count != Catalog.All().Count || TweakList.Items.Groups == null || TweakList.Items.Groups.Count != categories)
                failures.Add("Settings does not list the whole catalog by category");
            if (rows.Any(x => string.IsNullOrEmpty(x.State))) failures.Add("Settings rows without a state");
            if (BackupList.Items.Count != Engine.GetBackups().Count) failures.Add("Recovery does not list the backups");
            if (string.IsNullOrEmpty(PreviewText.Text)) failures.Add("Recovery has no restore preview");

            if (failures.Count > 0)
            {
                throw new InvalidOperationException(string.Join("; ", failures));
            }

            return new List<string>
            {
                "PASS: Pages Overview, Settings and Recovery open by name.",
                "PASS: Overview shows the hardware scan, " + hardware.Warnings.Count + " scan warnings and a CPU/RAM line.",
                "PASS: Settings lists " + rows.Count + " entries in " + categories + " categories, each with its state.",
                "PASS: Recovery lists " + BackupList.Items.Count + " backups and a restore preview."
            };
        }

        private void ShowSample()
        {
            RuntimeSample sample = Engine.Sample();
            LiveText.Text = "CPU " + (sample.CpuPercent < 0 ? "measuring" : sample.CpuPercent.ToString("0") + "%") + " · RAM " +
                (sample.RamPercent < 0 ? "unavailable" : sample.UsedRamGb.ToString("0.0") + " of " + sample.TotalRamGb.ToString("0.0") + " GB (" + sample.RamPercent.ToString("0") + "%)");
        }

        private void LoadSettings()
        {
            List<Tweak> tweaks = Catalog.All();
            Dictionary<string, TweakStatus> states = Engine.Inspect(tweaks).ToDictionary(x => x.Id);
            // Recommended settings not yet active start checked; app removals never do.
            rows = tweaks.Select(x => new TweakRow
            {
                Tweak = x,
                State = states[x.Id].State,
                Detail = states[x.Id].Detail,
                Checked = x.Recommended && states[x.Id].State == "Available"
            }).ToList();
            var view = new ListCollectionView(rows);
            view.GroupDescriptions.Add(new PropertyGroupDescription("Tweak.Category"));
            TweakList.ItemsSource = view;
        }

        private void LoadRecovery()
        {
            BackupList.ItemsSource = Engine.GetBackups().Select(Path.GetFileName).ToList();
            PreviewText.Text = Report(Engine.PreviewLatestRestore());
        }

        private static string Report(OperationResult result)
        {
            return string.Join(Environment.NewLine, new[] { result.Message }.Concat(result.Details ?? new List<string>()));
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            List<Tweak> settings = rows.Where(x => x.Checked && x.Tweak.Kind == "Registry").Select(x => x.Tweak).ToList();
            List<Tweak> apps = rows.Where(x => x.Checked && x.Tweak.Kind == "Appx").Select(x => x.Tweak).ToList();
            var report = new List<string>();
            // With nothing checked, Engine.Apply gives its own "choose" message.
            if (settings.Count > 0 || apps.Count == 0) report.Add(Report(Engine.Apply(settings)));
            // App removal is its own batch and needs its own yes, because Recovery cannot undo it.
            if (apps.Count > 0)
            {
                if (MessageBox.Show(this, "Remove these apps for this Windows account?\n\n" + string.Join("\n", apps.Select(x => x.Title)) +
                    "\n\nTheir local data may be lost, and Recovery cannot reinstall them.", "Ember Optimizer", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    report.Add(Report(Engine.Apply(apps)));
                else report.Add("App removal cancelled. No apps were removed.");
            }
            SettingsResult.Text = string.Join(Environment.NewLine + Environment.NewLine, report);
            LoadSettings();
            LoadRecovery();
        }

        private void Guide_Click(object sender, RoutedEventArgs e)
        {
            // The shell opens both ms-settings: pages and https addresses.
            var row = (TweakRow)((FrameworkElement)sender).DataContext;
            Process.Start(new ProcessStartInfo(row.Tweak.SettingsUri) { UseShellExecute = true });
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            RecoveryResult.Text = Report(Engine.RestoreLatest());
            LoadRecovery();
            LoadSettings();
        }

        /// <summary>
        /// One row of the Settings list: a catalog entry with its inspected state.
        /// </summary>
        public class TweakRow
        {
            public Tweak Tweak { get; set; }
            public string State { get; set; }
            public string Detail { get; set; }
            public bool Checked { get; set; }
            public Visibility CheckVisibility { get { return Tweak.Kind == "Guide" ? Visibility.Collapsed : Visibility.Visible; } }
            public Visibility GuideVisibility { get { return Tweak.Kind == "Guide" ? Visibility.Visible : Visibility.Collapsed; } }
        }
    }
}
