/*
 * Main chooses a mode from the first argument: headless switches write JSON results through
 * SaveJson, while any other input opens the WPF main window. The normal window is limited to one
 * instance per user by a named mutex, and "--preview" renders the window off-screen to a PNG and
 * then closes. CatalogChecks validates the tweak catalog and throws if any rule fails. Exceptions
 * raised in argument modes are written to a diagnostic file, and exceptions in a bare launch are
 * shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EmberOptimizer
{
    internal static class Program
    {
        /// <summary>
        /// WPF requires a single-threaded apartment to create Application and window objects.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Each switch needs an output path in args[1], and the first matching switch wins.
                if (args.Length > 1 && args[0] == "--scan")
                {
                    SaveJson(args[1], Engine.Scan());
                    return 0;
                }
                if (args.Length > 1 && args[0] == "--inspect")
                {
                    SaveJson(args[1], Engine.Inspect(Catalog.All()));
                    return 0;
                }
                if (args.Length > 1 && args[0] == "--catalog")
                {
                    SaveJson(args[1], Catalog.All());
                    return 0;
                }
                if (args.Length > 1 && args[0] == "--ui-test")
                {
                    var testApp = new Application();
                    var testWindow = new MainWindow(true);
                    SaveJson(args[1], new { Success = true, Details = testWindow.RunUiSelfTest() });
                    testWindow.Close();
                    testApp.Shutdown();
                    return 0;
                }
                // args[1] is resolved and passed to Engine.SelfTest, and args[2] receives the
                // JSON. CatalogChecks throws before any JSON is written if the catalog is invalid,
                // which ends in the outer catch with exit code 1.
                if (args.Length > 2 && args[0] == "--self-test")
                {
                    List<string> details = CatalogChecks();
                    OperationResult result = Engine.SelfTest(Path.GetFullPath(args[1]));
                    details.AddRange(result.Details ?? new List<string>());
                    SaveJson(args[2], new { Success = result.Success, Details = details, Message = result.Message });
                    return result.Success ? 0 : 1;
                }

                // Preview arguments: args[1] is the image path, and args[2] (page), args[3]
                // (width) and args[4] (height) are optional.
                bool preview = args.Length > 1 && args[0] == "--preview";
                using (var mutex = new Mutex(false, "Local\\EmberOptimizer.CurrentUser." + Environment.UserName))
                {
                    bool owned;
                    try
                    {
                        // WaitOne(0) returns at once. Preview short-circuits the call and so never
                        // owns the mutex, which lets a preview run beside an open window.
                        owned = preview || mutex.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex still passes ownership to this thread, so the launch
                        // continues.
                        owned = true;
                    }
                    if (!owned)
                    {
                        MessageBox.Show("Ember is already running. Use the existing window to keep changes and backups in one session.", "Ember Optimizer");
                        return 0;
                    }

                    var app = new Application();
                    app.DispatcherUnhandledException += (sender, e) =>
                    {
                        MessageBox.Show("Ember could not finish this action.\n\n" + e.Exception.Message + "\n\nReview Recovery before trying a change again.", "Ember Optimizer", MessageBoxButton.OK, MessageBoxImage.Hand);
                        // Marking the exception handled keeps the application running after the
                        // message.
                        e.Handled = true;
                    };

                    var window = new MainWindow(preview);
                    if (preview)
                    {
                        window.ShowInTaskbar = false;
                        window.WindowStartupLocation = WindowStartupLocation.Manual;
                        window.Left = -16000d;
                        window.Top = -16000d;
                        // A non-numeric size makes int.Parse throw, which lands in the outer catch
                        // and writes the diagnostic file.
                        window.Width = args.Length > 3 ? int.Parse(args[3]) : 1280;
                        window.Height = args.Length > 4 ? int.Parse(args[4]) : 850;
                        window.Loaded += (sender, e) =>
                        {
                            // ApplicationIdle defers the capture until pending layout and render
                            // work after Loaded has run.
                            window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                            {
                                try
                                {
                                    if (args.Length > 2)
                                    {
                                        window.ShowPage(args[2]);
                                    }
                                    window.UpdateLayout();
                                    var content = window.Content as FrameworkElement;
                                    // Explicit measure and arrange fix the rendered size; with the
                                    // defaults the PNG is 1280x850 pixels at 96 DPI.
                                    content.Measure(new Size(window.Width, window.Height));
                                    content.Arrange(new Rect(0d, 0d, window.Width, window.Height));
                                    content.UpdateLayout();
                                    var bitmap = new RenderTargetBitmap((int)window.Width, (int)window.Height, 96d, 96d, PixelFormats.Pbgra32);
                                    bitmap.Render(content);
                                    var encoder = new PngBitmapEncoder();
                                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                                    string imagePath = Path.GetFullPath(args[1]);
                                    Directory.CreateDirectory(Path.GetDirectoryName(imagePath));
                                    using (FileStream stream = File.Create(imagePath))
                                    {
                                        encoder.Save(stream);
                                    }
                                }
                                finally
                                {
                                    // Closing in finally lets app.Run return even when the capture
                                    // throws. The exception itself then reaches the
                                    // DispatcherUnhandledException handler.
                                    window.Close();
                                }
                            }));
                        };
                    }
                    app.Run(window);

                    // Only a non-preview run can own the mutex, and releasing a mutex that is not
                    // owned throws.
                    if (!preview)
                    {
                        mutex.ReleaseMutex();
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Any argument marks a headless run, so the error is written next to the
                // executable instead of shown. A failed write is ignored.
                if (args.Length > 0)
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ember-diagnostic.txt"), ex.ToString());
                    }
                    catch
                    {
                    }
                }
                else
                {
                    MessageBox.Show(ex.Message, "Ember could not start", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return 1;
            }
        }

        static void SaveJson(string path, object value)
        {
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // MaxJsonLength is raised so large results serialize, and the output is UTF-8 without
            // a byte order mark.
            File.WriteAllText(path, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value), new UTF8Encoding(false));
        }

        /// <summary>
        /// Gathers every failure before throwing a single exception joined with "; ", so one run
        /// reports all problems at once.
        /// </summary>
        internal static List<string> CatalogChecks()
        {
            List<Tweak> tweaks = Catalog.All();
            var failures = new List<string>();

            // Only "Registry" and "Appx" entries count toward the minimum of 51.
            if (tweaks.Count(x => x.Kind == "Registry" || x.Kind == "Appx") < 51)
            {
                failures.Add("Fewer than 51 automatic actions");
            }
            if (tweaks.Select(x => x.Id).Distinct().Count() != tweaks.Count)
            {
                failures.Add("Duplicate tweak IDs");
            }
            List<Tweak> registryTweaks = tweaks.Where(x => x.Kind == "Registry").ToList();
            // Targets are compared as lowercase path plus "\" plus value name, so "Software\A"
            // with value "X" clashes with "software\a" with value "x".
            if (registryTweaks.Select(x => (x.Path + "\\" + x.ValueName).ToLowerInvariant()).Distinct().Count() != registryTweaks.Count)
            {
                failures.Add("Overlapping registry targets");
            }

            foreach (Tweak tweak in tweaks)
            {
                if (string.IsNullOrWhiteSpace(tweak.Title) || string.IsNullOrWhiteSpace(tweak.Description) || string.IsNullOrWhiteSpace(tweak.Benefit) || string.IsNullOrWhiteSpace(tweak.Tradeoff))
                {
                    failures.Add("Missing explanation: " + tweak.Id);
                }
                if (tweak.Kind == "Registry")
                {
                    if (tweak.Path.StartsWith("HKEY", StringComparison.OrdinalIgnoreCase) || tweak.Path.Contains(".."))
                    {
                        failures.Add("Invalid HKCU-relative path: " + tweak.Id);
                    }
                }
                if (tweak.Recommended && tweak.Kind != "Registry")
                {
                    failures.Add("Non-registry automatic recommendation: " + tweak.Id);
                }
                if (tweak.Kind == "Appx")
                {
                    string[] protectedPackages = { "WindowsStore", "GamingServices", "XboxIdentityProvider", "WindowsDefender", "SecHealthUI" };
                    // A case-insensitive substring match, so "Microsoft.GamingServices" is
                    // rejected. A null PackageName is treated as empty and passes.
                    if (protectedPackages.Any(x => (tweak.PackageName ?? "").IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        failures.Add("Protected package listed: " + tweak.Id);
                    }
                }
            }

            if (failures.Count > 0)
            {
                throw new InvalidOperationException(string.Join("; ", failures));
            }

            // These lines are reached only when no check failed, and their counts come from the
            // same catalog snapshot.
            return new List<string>
            {
                "PASS: " + tweaks.Count + " unique entries; " + registryTweaks.Count + " registry settings; " + tweaks.Count(x => x.Kind == "Appx") + " optional app removals.",
                "PASS: No overlapping registry targets; explanations and tradeoffs present.",
                "PASS: Recommended profile excludes removals; core gaming/security packages excluded."
            };
        }
    }
}
