/*
 * Collects hardware facts through WMI, samples CPU and memory load through kernel32, and applies
 * or reverts a fixed catalog of current-user registry values and per-user app removals. Registry
 * batches are journaled first: ApplyRegistry checks each tweak against the built-in catalog,
 * records typed before and after snapshots in an XML journal saved to disk before any write, then
 * writes each value only if it still equals its snapshot and re-saves the journal after every
 * entry. RestoreLatest and RestoreJournal walk that journal backwards and put the original back
 * only where the live value still equals what was written. App removal runs fixed Windows
 * PowerShell scripts and keeps a removal log that restore skips. Apply and RestoreLatest run under
 * a per-user named mutex so two such operations for one user do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace EmberOptimizer
{
    /// <summary>
    /// The only mutable static state is the set of previous CPU counters that Sample keeps between
    /// calls.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Prepended to every script run here. 'Stop' turns non-terminating cmdlet errors into
        /// exceptions, which the scripts' catch blocks turn into exit 1. The BOM-less UTF-8 console
        /// output matches the UTF-8 decoding set on the redirected streams.
        /// </summary>
        private const string PowerShellPrefix =
            "$ErrorActionPreference='Stop'; [Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); ";

        /// <summary>
        /// Case-insensitive allowlist of package names that may be removed. Validate rejects any
        /// Appx tweak outside it, and ApplyPackages checks it again just before a name is spliced
        /// into a script.
        /// </summary>
        private static readonly HashSet<string> AppPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Clipchamp.Clipchamp",
            "Microsoft.BingNews",
            "Microsoft.BingWeather",
            "Microsoft.MicrosoftSolitaireCollection",
            "Microsoft.GetHelp",
            "Microsoft.Getstarted",
            "Microsoft.WindowsFeedbackHub",
            "Microsoft.People",
            "Microsoft.YourPhone",
            "Microsoft.WindowsMaps",
            "Microsoft.MixedReality.Portal",
            "Microsoft.Microsoft3DViewer",
            "Microsoft.WindowsAlarms",
            "Microsoft.WindowsSoundRecorder",
            "Microsoft.ZuneMusic",
            "Microsoft.ZuneVideo",
            "Microsoft.Todos",
            "Microsoft.PowerAutomateDesktop",
            "Microsoft.OutlookForWindows"
        };

        /// <summary>
        /// Serializes Sample so that the read, compare and store of the previous counters are not
        /// interleaved between threads.
        /// </summary>
        private static readonly object SampleLock = new object();
        /// <summary>
        /// Counters from the previous successful GetSystemTimes call; the CPU percentage is
        /// computed from the difference against them.
        /// </summary>
        private static ulong lastIdle, lastKernel, lastUser;
        /// <summary>
        /// False until the first sample is stored, so the first Sample call reports CpuPercent as
        /// -1.
        /// </summary>
        private static bool hasCpuSample;

        /// <summary>
        /// Fills system-wide idle, kernel and user time since boot in 100-nanosecond units. Kernel
        /// time includes idle time, which the formula in Sample relies on.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

        /// <summary>
        /// The Length field of the struct must hold its own size before the call, as Sample sets
        /// it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus memory);

        /// <summary>
        /// Per-user folder under local application data. Registry journals and app-removal logs are
        /// written here, and GetBackups, RestoreLatest and ApplyPackages all use this path.
        /// </summary>
        public static string BackupRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EmberOptimizer", "backups");
            }
        }

        /// <summary>
        /// Runs seven independent WMI queries, and each one fills only its own fields. A query that
        /// fails or returns nothing leaves "Unavailable" in place and adds a warning instead of
        /// aborting the scan.
        /// </summary>
        public static HardwareInfo Scan()
        {
            // Every text field starts as "Unavailable", so a field whose query fails still has a
            // displayable value.
            var info = new HardwareInfo
            {
                Cpu = "Unavailable",
                Gpu = "Unavailable",
                Ram = "Unavailable",
                RamSpeed = "Unavailable",
                Storage = "Unavailable",
                StorageFree = "Unavailable",
                Os = "Unavailable",
                Board = "Unavailable",
                Driver = "Unavailable",
                ScanTime = DateTime.Now.ToString("g")
            };
            // There is one row per processor package, so on a two-socket machine cores and threads
            // are summed across both and the names are joined without duplicates. IsTargetCpu is
            // true only when the joined name contains the fixed model token as a whole word,
            // ignoring case.
            Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", info, "Processor",
                rows =>
                {
                    info.Cpu = JoinRows(rows, "Name");
                    info.Cores = rows.Sum(r => (int)Number(r, "NumberOfCores"));
                    info.Threads = rows.Sum(r => (int)Number(r, "NumberOfLogicalProcessors"));
                    info.IsTargetCpu = Regex.IsMatch(info.Cpu, @"\b7600X\b", RegexOptions.IgnoreCase);
                });
            Query(
                "SELECT Capacity, ConfiguredClockSpeed, Speed, SMBIOSMemoryType FROM Win32_PhysicalMemory",
                info,
                "Memory",
                rows =>
                {
                    // Capacities in bytes are summed across modules and divided by 2^30. Two
                    // modules of 17179869184 bytes give 34359738368 / 1073741824 = 32, shown as
                    // "32 GB". The DDR5 label is added only when every module reports memory type
                    // 34.
                    double total = rows.Sum(r => Number(r, "Capacity"));
                    if (total > 0)
                    {
                        info.Ram = (total / 1073741824d).ToString("0.#", CultureInfo.InvariantCulture) + " GB" +
                                   (rows.All(r => Number(r, "SMBIOSMemoryType") == 34) ? " DDR5 installed" : " installed");
                    }
                    // Each module uses its configured speed when positive and its rated speed
                    // otherwise. Zeros are dropped and duplicates merged, so modules at 4800 and
                    // 6000 give "4800 / 6000 MT/s reported", while identical modules show a single
                    // value.
                    var speeds = rows.Select(r => Number(r, "ConfiguredClockSpeed") > 0
                        ? Number(r, "ConfiguredClockSpeed")
                        : Number(r, "Speed")).Where(x => x > 0).Distinct().OrderBy(x => x).ToList();
                    if (speeds.Count > 0)
                    {
                        info.RamSpeed = string.Join(" / ", speeds.Select(
                            x => x.ToString("0", CultureInfo.InvariantCulture)).ToArray()) + " MT/s reported";
                    }
                });
            // Returns one row per display adapter; the driver list pairs each adapter name with
            // its version so several GPUs stay distinguishable.
            Query("SELECT Name, DriverVersion FROM Win32_VideoController", info, "Graphics", rows =>
            {
                info.Gpu = JoinRows(rows, "Name");
                info.Driver = string.Join("; ", rows.Select(
                    r => Value(r, "Name") + ": " + Value(r, "DriverVersion")).ToArray());
            });
            // Each physical drive's size is shown in whole GiB. A missing or zero size reads "size
            // unavailable" rather than "0 GiB".
            Query("SELECT Model, Size FROM Win32_DiskDrive", info, "Storage", rows =>
            {
                info.Storage = string.Join("; ", rows.Select(r => Value(r, "Model") +
                    (Number(r, "Size") > 0
                        ? " · " + (Number(r, "Size") / 1073741824d).ToString("0", CultureInfo.InvariantCulture) + " GiB"
                        : " · size unavailable")).ToArray());
            });
            // DriveType = 3 limits the query to local fixed disks. Free space keeps one decimal
            // and total size is shown in whole GiB.
            Query("SELECT DeviceID, FreeSpace, Size FROM Win32_LogicalDisk WHERE DriveType = 3",
                info, "Free space", rows =>
                {
                    info.StorageFree = string.Join("; ", rows.Select(
                        r => Value(r, "DeviceID") + " " + (Number(r, "FreeSpace") / 1073741824d).ToString(
                            "0.0", CultureInfo.InvariantCulture) + " GiB free / " +
                            (Number(r, "Size") / 1073741824d).ToString("0", CultureInfo.InvariantCulture) + " GiB").ToArray());
                });
            Query("SELECT Caption, Version, BuildNumber, OSArchitecture FROM Win32_OperatingSystem",
                info, "Windows", rows =>
                {
                    // Indexing the first row cannot fail, because Query invokes this callback only
                    // when at least one row came back.
                    var r = rows[0];
                    info.Os = Value(r, "Caption") + " · " + Value(r, "OSArchitecture") + " · build " + Value(r, "BuildNumber");
                });
            Query("SELECT Manufacturer, Product FROM Win32_BaseBoard", info, "Motherboard", rows =>
            {
                info.Board = string.Join("; ", rows.Select(
                    r => Value(r, "Manufacturer") + " " + Value(r, "Product")).ToArray());
            });
            return info;
        }

        /// <summary>
        /// Runs one WQL query against root\CIMV2 and copies each result's properties into a
        /// case-insensitive dictionary. Each WMI object is disposed after copying, and the rows go
        /// to receive only when the list is non-empty. Any exception becomes a warning prefixed
        /// with label, including the 12-second enumeration timeout and exceptions thrown inside
        /// receive.
        /// </summary>
        private static void Query(string query, HardwareInfo info, string label,
            Action<List<Dictionary<string, object>>> receive)
        {
            try
            {
                // ReturnImmediately = false makes the enumeration complete before iteration, so
                // Timeout bounds the whole query.
                var options = new EnumerationOptions { ReturnImmediately = false, Timeout = TimeSpan.FromSeconds(12) };
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", query, options))
                using (var set = searcher.Get())
                {
                    var rows = new List<Dictionary<string, object>>();
                    foreach (ManagementObject item in set)
                    {
                        using (item)
                        {
                            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            // Property values are stored as WMI returns them, null included; Value
                            // and Number convert them on demand.
                            foreach (var property in item.Properties) row[property.Name] = property.Value;
                            rows.Add(row);
                        }
                    }
                    if (rows.Count > 0) receive(rows);
                    else info.Warnings.Add(label + ": Windows returned no data.");
                }
            }
            catch (Exception ex) { info.Warnings.Add(label + ": " + ex.Message); }
        }

        /// <summary>
        /// Distinct removes repeated values, so two identical graphics cards show once.
        /// </summary>
        private static string JoinRows(List<Dictionary<string, object>> rows, string key)
        {
            return string.Join("; ", rows.Select(r => Value(r, key)).Distinct().ToArray());
        }

        /// <summary>
        /// Missing keys and null values both become "Unavailable". Other values are formatted with
        /// the invariant culture and trimmed of surrounding whitespace.
        /// </summary>
        private static string Value(Dictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value) || value == null) return "Unavailable";
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Missing, null or unparsable values all yield 0, which callers treat as unknown, as in
        /// the Size &gt; 0 checks.
        /// </summary>
        private static double Number(Dictionary<string, object> values, string key)
        {
            object value;
            double parsed;
            if (!values.TryGetValue(key, out value) || value == null ||
                !double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)) return 0;
            return parsed;
        }

        /// <summary>
        /// Returns CPU and RAM load as percentages, with -1 for any figure that could not be
        /// computed.
        /// </summary>
        public static RuntimeSample Sample()
        {
            lock (SampleLock)
            {
                // CPU stays -1 on the first call, and also whenever a counter moved backwards or
                // no time passed since the last sample.
                var sample = new RuntimeSample { CpuPercent = -1, RamPercent = -1 };
                FileTime idle, kernel, user;
                if (GetSystemTimes(out idle, out kernel, out user))
                {
                    ulong idleValue = idle.Value, kernelValue = kernel.Value, userValue = user.Value;
                    // The >= checks skip the delta if any counter went backwards, instead of
                    // letting unsigned subtraction wrap to a huge value.
                    if (hasCpuSample && kernelValue >= lastKernel && userValue >= lastUser && idleValue >= lastIdle)
                    {
                        // Kernel time includes idle time, so system is the total elapsed CPU time
                        // and busy = 1 - idle/total. Example: a kernel delta of 600, user delta of
                        // 400 and idle delta of 250 give system 1000 and wait 250, so CPU = 100 *
                        // (1 - 0.25) = 75. Min(system, wait) and the clamp keep the result within
                        // 0..100.
                        ulong system = (kernelValue - lastKernel) + (userValue - lastUser);
                        ulong wait = idleValue - lastIdle;
                        if (system > 0)
                        {
                            sample.CpuPercent = Math.Max(0, Math.Min(100,
                                100d * (1 - (double)Math.Min(system, wait) / system)));
                        }
                    }
                    // The counters are stored even when no percentage was produced, so the next
                    // call measures from this point.
                    lastIdle = idleValue; lastKernel = kernelValue; lastUser = userValue; hasCpuSample = true;
                }
                var memory = new MemoryStatus();
                // GlobalMemoryStatusEx requires the struct size in its first field before the
                // call.
                memory.Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
                if (GlobalMemoryStatusEx(ref memory) && memory.TotalPhysical > 0)
                {
                    // Used memory is total minus available physical memory. With 32 GiB total and
                    // 8 GiB available, this gives 24 GiB and 75 percent.
                    sample.TotalRamGb = memory.TotalPhysical / 1073741824d;
                    sample.UsedRamGb = (memory.TotalPhysical - memory.AvailablePhysical) / 1073741824d;
                    sample.RamPercent = 100d * sample.UsedRamGb / sample.TotalRamGb;
                }
                return sample;
            }
        }

        /// <summary>
        /// Reports the current state of each tweak without changing anything. Registry tweaks
        /// compare the live value with Desired, Appx tweaks are looked up in one shared package
        /// inventory, and any other kind is reported as a manual guide. A failure for one tweak
        /// leaves its state "Unknown", with the exception message as detail, and does not affect
        /// the others.
        /// </summary>
        public static List<TweakStatus> Inspect(List<Tweak> tweaks)
        {
            var results = new List<TweakStatus>();
            if (tweaks == null) return results;
            Dictionary<string, string> installed = null;
            string appError = null;
            // The PowerShell inventory runs once, and only when the list contains an Appx tweak.
            // If it fails, its error is kept and reported against each Appx tweak.
            if (tweaks.Any(t => t != null && t.Kind == "Appx"))
            {
                try { installed = InstalledPackages(); }
                catch (Exception ex) { appError = ex.Message; }
            }
            IRegistryStore registry = new WindowsRegistryStore();
            foreach (var tweak in tweaks)
            {
                // A null tweak gets an empty Id; Validate then throws, so it is reported as
                // Unknown.
                var result = new TweakStatus { Id = tweak == null ? "" : tweak.Id, State = "Unknown", Detail = "" };
                try
                {
                    // Because of the catalog check, a tweak whose path or value differs from its
                    // built-in entry reports an error rather than a state.
                    Validate(tweak); ValidateCatalog(tweak);
                    if (tweak.Kind == "Registry")
                    {
                        // A null ValueName means the key's default value, which is read under the
                        // name "".
                        bool match = Same(registry.Read(NormalizePath(tweak.Path), tweak.ValueName ?? ""), Desired(tweak));
                        result.State = match ? "Active" : "Available";
                        result.Detail = match ? "Current registry value matches this setting. Windows may still need sign-out or restart."
                            : "This setting differs from its target value. A typed backup is saved before applying.";
                    }
                    else if (tweak.Kind == "Appx")
                    {
                        // Thrown inside the per-tweak try, so each Appx tweak is reported as
                        // Unknown with the inventory error as its detail.
                        if (installed == null) throw new InvalidOperationException(appError ?? "Could not inspect installed apps.");
                        result.State = installed.ContainsKey(tweak.PackageName) ? "Installed" : "Not installed";
                        result.Detail = installed.ContainsKey(tweak.PackageName)
                            ? "Installed for the current Windows user. Removal requires a separate confirmation."
                            : "Not installed for the current Windows user.";
                    }
                    else
                    {
                        result.State = "Guide";
                        result.Detail = "Open Windows settings and review manually. Ember does not change this setting.";
                    }
                }
                catch (Exception ex) { result.Detail = ex.Message; }
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// Checks the batch as a whole, then runs it under the per-user operation lock. The checks
        /// run in order: empty batch, null items, guides, mixed app and registry kinds, unknown
        /// kinds. The first failing check is returned and nothing is changed. The kind of tweaks[0]
        /// then picks the path, which is sound because mixed batches were already refused.
        /// </summary>
        public static OperationResult Apply(List<Tweak> tweaks)
        {
            return WithOperationLock(() =>
            {
            if (tweaks == null || tweaks.Count == 0) return Failure("Choose one or more settings first.");
            if (tweaks.Any(t => t == null)) return Failure("The selection contains an invalid item.");
            if (tweaks.Any(t => t.Kind == "Guide")) return Failure("Manual guides cannot be applied in a batch. Open their settings links individually.");
            if (tweaks.Any(t => t.Kind == "Appx") && tweaks.Any(t => t.Kind != "Appx"))
                return Failure("App removal and registry settings must be reviewed in separate batches.");
            if (tweaks.Any(t => t.Kind != "Registry" && t.Kind != "Appx")) return Failure("Unsupported tweak type.");
            return tweaks[0].Kind == "Appx" ? ApplyPackages(tweaks) : ApplyRegistry(tweaks, new WindowsRegistryStore(), BackupRoot);
            });
        }

        /// <summary>
        /// Takes a session-local named mutex suffixed with the user's SID, without waiting; if
        /// another holder has it, returns a failure instead of blocking. Any exception from the
        /// action becomes a failed result. The mutex is released only if this call owned it, and is
        /// then disposed.
        /// </summary>
        private static OperationResult WithOperationLock(Func<OperationResult> action)
        {
            Mutex operationLock = null;
            bool owned = false;
            try
            {
                operationLock = new Mutex(false, @"Local\EmberOptimizer_" + CurrentSid());
                try { owned = operationLock.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                    return Failure("Another Ember operation is running for this Windows user. Try again when it finishes.");
                return action();
            }
            catch (Exception ex)
            {
                return Failure(ex.Message);
            }
            finally
            {
                // ReleaseMutex must run only when the mutex is owned, because releasing an unowned
                // mutex throws.
                if (owned && operationLock != null) operationLock.ReleaseMutex();
                if (operationLock != null) operationLock.Dispose();
            }
        }

        /// <summary>
        /// Two-phase registry apply. Phase one validates each tweak, rejects duplicates, reads the
        /// current value and keeps only differing values as "Prepared" entries. The journal with
        /// all snapshots is saved before any write, so a crash after that point still leaves a
        /// restorable backup. Phase two writes each entry only if its value still equals the
        /// snapshot, verifies the write, and re-saves the journal after every entry. testMode skips
        /// the catalog check so SelfTest can use its own ids against an in-memory store.
        /// </summary>
        private static OperationResult ApplyRegistry(List<Tweak> tweaks, IRegistryStore registry, string root,
            bool testMode = false)
        {
            var result = new OperationResult { Success = true };
            var journal = NewJournal("Registry");
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tweak in tweaks)
            {
                try
                {
                    Validate(tweak);
                    if (!testMode) ValidateCatalog(tweak);
                    string path = NormalizePath(tweak.Path);
                    string valueName = tweak.ValueName ?? "";
                    // Both keys must be new, because the same id twice, or two ids aimed at one
                    // path and value name, would make restore order ambiguous. The NUL separator
                    // cannot occur in either part, since NormalizePath and Validate reject it.
                    // Only the later duplicate fails; the first one stays prepared.
                    if (!ids.Add(tweak.Id) || !targets.Add(path + "\0" + valueName))
                        throw new InvalidOperationException("Duplicate registry setting in selection.");
                    RegistrySnapshot before = registry.Read(path, valueName);
                    RegistrySnapshot desired = Desired(tweak);
                    // Values that already match produce no journal entry, so restore never touches
                    // them.
                    if (Same(before, desired))
                    {
                        result.Details.Add(tweak.Title + ": already matches; no change.");
                        continue;
                    }
                    journal.Entries.Add(new BackupEntry
                    {
                        Id = tweak.Id,
                        Title = tweak.Title,
                        Path = path,
                        ValueName = valueName,
                        Before = before,
                        After = desired,
                        State = "Prepared"
                    });
                }
                catch (Exception ex)
                {
                    result.Success = false;
                    result.Details.Add((tweak == null ? "Unknown setting" : tweak.Title) + ": " + ex.Message);
                }
            }
            // When nothing needs changing, no journal is written. Success stays true only if no
            // tweak failed validation.
            if (journal.Entries.Count == 0)
            {
                result.Message = result.Success ? "All selected values already match. No changes were made."
                    : "No settings were changed. Review the details.";
                return result;
            }
            string file = NewJournalPath(root, "registry");
            // If the journal cannot be saved, the method returns before any write, leaving the
            // registry as it was.
            try { SaveJournal(file, journal); result.BackupPath = file; }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Backup could not be saved. No settings were changed.";
                result.Details.Add(ex.Message);
                return result;
            }
            int changed = 0;
            foreach (var entry in journal.Entries)
            {
                try
                {
                    // Compare-and-set: if another program changed the value since phase one, it is
                    // left alone rather than overwritten under a snapshot that no longer describes
                    // it.
                    if (!Same(registry.Read(entry.Path, entry.ValueName), entry.Before))
                        throw new InvalidOperationException("This value changed after the backup was read. It was left untouched.");
                    registry.Write(entry.Path, entry.ValueName, entry.After);
                    // The read-back confirms that the registry kept exactly the written type and
                    // data before the entry is marked Applied.
                    if (!Same(registry.Read(entry.Path, entry.ValueName), entry.After))
                        throw new InvalidOperationException("Windows did not retain the requested value. The backup remains available.");
                    entry.State = "Applied"; entry.Error = null; changed++;
                    result.Details.Add(entry.Title + ": applied.");
                }
                catch (Exception ex)
                {
                    entry.State = "Failed"; entry.Error = ex.Message; result.Success = false;
                    result.Details.Add(entry.Title + ": " + ex.Message);
                }
                // The journal is saved after every entry, whether it succeeded or failed, so its
                // states track what was written. When saving fails the loop stops and later values
                // stay unwritten. An applied entry still marked Prepared on disk is still handled
                // by restore, which compares live values rather than states.
                try { SaveJournal(file, journal); }
                catch (Exception ex)
                {
                    result.Success = false;
                    result.Details.Add("Journal update failed: " + ex.Message + ". Further changes stopped; the original backup can still be restored.");
                    break;
                }
            }
            // The counts cover prepared entries, not all selected tweaks. With 5 selected, 2
            // already matching and 1 write failing, the message reads "2 of 3".
            result.Message = changed + " of " + journal.Entries.Count + " changed registry settings applied. " +
                (result.Success ? "Backup saved. Sign out or restart to activate settings that require it."
                    : "Review the per-setting results. The saved backup can be restored.");
            return result;
        }

        /// <summary>
        /// Finds the newest registry journal that still has an entry not marked Restored, and
        /// restores that one journal only, under the operation lock. Files are ordered newest first
        /// by ordinal file name, which matches creation order because names begin with a
        /// fixed-width UTC timestamp. An unreadable journal stops the search instead of being
        /// skipped, so no older backup is applied past it. A journal that fails ValidateJournal
        /// throws, and the lock wrapper reports that as a failure.
        /// </summary>
        public static OperationResult RestoreLatest()
        {
            return WithOperationLock(() =>
            {
            if (!Directory.Exists(BackupRoot)) return Failure("No registry backups are available yet.");
            foreach (var file in Directory.GetFiles(BackupRoot, "*.xml")
                .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray())
            {
                BackupJournal journal;
                try { journal = LoadJournal(file); }
                catch (Exception ex) { return Failure("Could not read backup " + Path.GetFileName(file) + ": " + ex.Message
                    + ". Restore stopped to protect newer changes."); }
                if (journal.Kind == "Appx") continue; // Removal logs are not generic reinstallers.
                ValidateJournal(journal);
                // A journal whose entries are all Restored is finished, so the search moves on to
                // the next older file.
                if (journal.Entries.Any(e => e.State != "Restored"))
                    return RestoreJournal(file, journal, new WindowsRegistryStore());
            }
            return Failure("There are no pending registry backups to restore. App removal is not automatically reversible.");
            });
        }

        /// <summary>
        /// Walks entries from last to first, so values are reverted in the reverse of the order
        /// they were applied. If the live value already equals Before, the entry is marked
        /// restored. If it equals neither Before nor After, it was changed since, so it is marked
        /// Conflict and kept. Only when it still equals After is Before written back and verified.
        /// Conflict and Failed entries stay pending for a later retry, and Restored entries are
        /// skipped, so repeated calls change nothing more.
        /// </summary>
        private static OperationResult RestoreJournal(string file, BackupJournal journal, IRegistryStore registry)
        {
            var result = new OperationResult { Success = true, BackupPath = file };
            int restored = 0, conflicts = 0;
            for (int i = journal.Entries.Count - 1; i >= 0; i--)
            {
                var entry = journal.Entries[i];
                if (entry.State == "Restored") continue;
                try
                {
                    RegistrySnapshot current = registry.Read(entry.Path, entry.ValueName);
                    // This branch also covers entries left "Prepared" or "Failed" during apply,
                    // because their value was never changed.
                    if (Same(current, entry.Before))
                    {
                        entry.State = "Restored"; entry.Error = null; restored++;
                        result.Details.Add(entry.Title + ": original value already present.");
                    }
                    else if (!Same(current, entry.After))
                    {
                        entry.State = "Conflict"; entry.Error = "A newer value is present. It has been preserved.";
                        result.Success = false; conflicts++;
                        result.Details.Add(entry.Title + ": conflict; newer value left unchanged.");
                    }
                    else
                    {
                        // Writing a snapshot whose ValueExisted is false deletes the value, which
                        // undoes a tweak that created a new value.
                        registry.Write(entry.Path, entry.ValueName, entry.Before);
                        if (!Same(registry.Read(entry.Path, entry.ValueName), entry.Before))
                            throw new InvalidOperationException("Restoration could not be verified.");
                        entry.State = "Restored"; entry.Error = null; restored++;
                        result.Details.Add(entry.Title + ": original value restored.");
                    }
                }
                catch (Exception ex)
                {
                    entry.State = "Failed"; entry.Error = ex.Message; result.Success = false;
                    result.Details.Add(entry.Title + ": " + ex.Message);
                }
                // The journal is saved after every entry, so a later crash does not lose completed
                // restores. Stopping on a save failure leaves a rerun able to continue, because it
                // checks live values again.
                try { SaveJournal(file, journal); }
                catch (Exception ex)
                {
                    result.Success = false;
                    result.Details.Add("Journal update failed: " + ex.Message + ". Restore stopped; retry remains safe.");
                    break;
                }
            }
            // Conflicts take precedence in the message; Success is already false in that case.
            result.Message = restored + " registry settings restored or already original." +
                (conflicts > 0 ? " " + conflicts + " conflicts preserved; the backup remains pending." :
                    (result.Success ? " Sign out or restart if needed." : " Some entries remain pending; review details and retry."));
            return result;
        }

        /// <summary>
        /// Lists every journal file, registry and app-removal alike, newest first by ordinal file
        /// name.
        /// </summary>
        public static List<string> GetBackups()
        {
            if (!Directory.Exists(BackupRoot)) return new List<string>();
            return Directory.GetFiles(BackupRoot, "*.xml").OrderByDescending(f => Path.GetFileName(f),
                StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Read-only counterpart of RestoreLatest: it picks the same journal and lists the titles
        /// of its pending entries, without taking the lock or writing anything. Any load or
        /// validation error ends the preview with a failure message, just as it would stop
        /// RestoreLatest.
        /// </summary>
        public static OperationResult PreviewLatestRestore()
        {
            try
            {
                foreach (var file in GetBackups())
                {
                    BackupJournal journal = LoadJournal(file);
                    if (journal.Kind == "Appx") continue; // Not reversible.
                    ValidateJournal(journal);
                    var pending = journal.Entries.Where(e => e.State != "Restored").ToList();
                    if (pending.Count > 0)
                    {
                        return new OperationResult
                        {
                            Success = true,
                            BackupPath = file,
                            Message = pending.Count + " registry settings are pending in this backup.",
                            Details = pending.Select(e => e.Title).ToList()
                        };
                    }
                }
                return Failure("No pending registry backup is available. App-removal logs are not restorable backups.");
            }
            catch (Exception ex) { return Failure("The latest backup could not be validated: " + ex.Message); }
        }

        /// <summary>
        /// Stamps the journal with the creating user's SID and the machine name; ValidateJournal
        /// later refuses a journal whose stamps differ from the current ones.
        /// </summary>
        private static BackupJournal NewJournal(string kind)
        {
            return new BackupJournal
            {
                Kind = kind,
                CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                UserSid = CurrentSid(),
                MachineName = Environment.MachineName
            };
        }

        /// <summary>
        /// Falls back to the user name when the identity carries no SID. The same value names the
        /// operation mutex and stamps journals.
        /// </summary>
        private static string CurrentSid()
        {
            using (var id = WindowsIdentity.GetCurrent())
            {
                return id.User == null ? Environment.UserName : id.User.Value;
            }
        }

        /// <summary>
        /// The file name is a UTC timestamp to 100-nanosecond precision, then the kind, then a GUID
        /// as 32 hex digits. The fixed-width timestamp makes ordinal name order follow creation
        /// order, and the GUID keeps apart two journals created in the same tick.
        /// </summary>
        private static string NewJournalPath(string root, string kind)
        {
            return Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture) +
                "-" + kind + "-" + Guid.NewGuid().ToString("N") + ".xml");
        }

        /// <summary>
        /// Writes the journal to a uniquely named temp file beside the target and forces it to
        /// disk. It then swaps the temp file in with File.Replace, or moves it when the target does
        /// not exist yet. The final name therefore only ever receives a completely written file.
        /// The finally block removes the temp file if any step threw.
        /// </summary>
        private static void SaveJournal(string file, BackupJournal journal)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than overwriting an existing temp name. WriteThrough and
                // Flush(true) push the bytes to disk before the swap.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    new XmlSerializer(typeof(BackupJournal)).Serialize(stream, journal);
                    stream.Flush(true);
                }
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Refuses files over 8 MiB before parsing. The reader prohibits DTDs and has no resolver,
        /// so it loads no DTD or external resource.
        /// </summary>
        private static BackupJournal LoadJournal(string file)
        {
            var fileInfo = new FileInfo(file);
            if (fileInfo.Length > 8 * 1024 * 1024) throw new InvalidDataException("Backup exceeds the supported size.");
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(file, settings))
            {
                return (BackupJournal)new XmlSerializer(typeof(BackupJournal)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Checks a loaded journal before RestoreJournal uses it. It requires format version 1,
        /// registry kind, at most 500 entries, and the same user SID and machine as now. Each entry
        /// needs a valid unique id, an already normalized path, a legal value name, and snapshots
        /// that convert to registry data. Outside testMode, each entry must also match a catalog
        /// registry tweak by id, path, value name and desired value, so restore writes only to
        /// locations the catalog covers.
        /// </summary>
        private static void ValidateJournal(BackupJournal journal, bool testMode = false)
        {
            if (journal == null || journal.FormatVersion != 1 || journal.Kind != "Registry" ||
                journal.Entries == null || journal.Entries.Count > 500)
                throw new InvalidDataException("Unsupported registry backup format.");
            if (journal.UserSid != CurrentSid() || !string.Equals(journal.MachineName, Environment.MachineName,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This backup belongs to a different Windows user or PC.");
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in journal.Entries)
            {
                // entry.Path must equal its normalized form, so a stored "HKCU\" prefix or a path
                // NormalizePath rejects fails here. 16383 is the registry's limit on value-name
                // length.
                if (entry == null || !ValidId(entry.Id) || !ids.Add(entry.Id) ||
                    entry.Path != NormalizePath(entry.Path) || entry.ValueName == null ||
                    entry.ValueName.Length > 16383 || entry.ValueName.IndexOf('\0') >= 0 ||
                    entry.Before == null || entry.After == null)
                    throw new InvalidDataException("Invalid registry backup entry.");
                // Called only for its exceptions: each snapshot must convert to a value that
                // SetValue can write.
                SnapshotObject(entry.Before); SnapshotObject(entry.After);
                if (!testMode)
                {
                    // Catalog.All is read again for each entry.
                    var catalog = Catalog.All();
                    Tweak known = catalog.FirstOrDefault(t => t.Id == entry.Id && t.Kind == "Registry");
                    if (known == null || !string.Equals(NormalizePath(known.Path), entry.Path, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(known.ValueName ?? "", entry.ValueName, StringComparison.OrdinalIgnoreCase) ||
                        !Same(Desired(known), entry.After))
                        throw new InvalidDataException("Backup target does not match Ember's registry catalog.");
                }
            }
        }

        /// <summary>
        /// Kind-specific checks that throw on an invalid tweak; NormalizePath and Desired are
        /// called only for their exceptions. A Registry tweak needs a supported current-user path,
        /// a value name of at most 16383 characters without NUL, or null for the default value, and
        /// parsable data. An Appx tweak needs an allowlisted package. A Guide allows no link, an
        /// ms-settings: URI made of letters, digits and hyphens, or one of two fixed support pages.
        /// </summary>
        private static void Validate(Tweak tweak)
        {
            if (tweak == null || !ValidId(tweak.Id)) throw new InvalidOperationException("Invalid tweak identifier.");
            if (tweak.Kind == "Registry")
            {
                NormalizePath(tweak.Path);
                if (tweak.ValueName != null && (tweak.ValueName.Length > 16383 || tweak.ValueName.IndexOf('\0') >= 0))
                    throw new InvalidOperationException("Invalid registry value name.");
                Desired(tweak);
            }
            else if (tweak.Kind == "Appx")
            {
                if (tweak.PackageName == null || !AppPackages.Contains(tweak.PackageName))
                    throw new InvalidOperationException("This app is not in the removable-app allowlist.");
            }
            else if (tweak.Kind == "Guide")
            {
                if (tweak.SettingsUri != null &&
                    !Regex.IsMatch(tweak.SettingsUri, @"^ms-settings:[a-z0-9-]+$", RegexOptions.IgnoreCase) &&
                    tweak.SettingsUri != "https://www.amd.com/en/support" &&
                    tweak.SettingsUri != "https://www.amd.com/en/products/processors/desktops/ryzen/" +
                        "7000-series/amd-ryzen-5-7600x.html")
                    throw new InvalidOperationException("Unsupported settings or support link.");
            }
            else throw new InvalidOperationException("Unknown tweak type.");
        }

        /// <summary>
        /// Looks up the catalog entry with the same id and kind. The caller's copy must agree with
        /// it on every field that decides what gets changed, so an edited tweak cannot reuse a
        /// catalog id with another target. Paths are compared in normalized form, so
        /// "HKCU\Software\X" and "Software\X" match.
        /// </summary>
        private static void ValidateCatalog(Tweak tweak)
        {
            Tweak known = Catalog.All().FirstOrDefault(t => t.Id == tweak.Id && t.Kind == tweak.Kind);
            if (known == null) throw new InvalidOperationException("This setting is not in Ember's built-in catalog.");
            if (known.Kind == "Registry" && (!string.Equals(NormalizePath(known.Path), NormalizePath(tweak.Path), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(known.ValueName ?? "", tweak.ValueName ?? "", StringComparison.OrdinalIgnoreCase) ||
                !Same(Desired(known), Desired(tweak))))
                throw new InvalidOperationException("Registry setting does not match the built-in catalog.");
            if (known.Kind == "Appx" && known.PackageName != tweak.PackageName) throw new InvalidOperationException("App does not match the built-in catalog.");
            if (known.Kind == "Guide" && known.SettingsUri != tweak.SettingsUri) throw new InvalidOperationException("Settings link does not match the built-in catalog.");
        }

        /// <summary>
        /// Accepts 1 to 80 characters: a letter or digit first, then letters, digits, underscores
        /// or hyphens.
        /// </summary>
        private static bool ValidId(string id)
        {
            return id != null && Regex.IsMatch(id, "^[a-zA-Z0-9][a-zA-Z0-9_-]{0,79}$");
        }

        /// <summary>
        /// Returns a path relative to HKEY_CURRENT_USER, or throws. "HKCU\Software\X" loses 5
        /// characters and "HKEY_CURRENT_USER\Software\X" loses 18, both giving "Software\X". The
        /// result must be at most 480 characters and contain no empty segment, forward slash, "..",
        /// NUL or trailing backslash. It must start under Software\ or Control Panel\, or be
        /// exactly System\GameConfigStore. Any other hive prefix, such as "HKLM\", is not stripped,
        /// so it fails the start check.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Registry path is missing.");
            if (path.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase)) path = path.Substring(5);
            else if (path.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase)) path = path.Substring(18);
            if (path.Length > 480 || path.Contains("\\\\") || path.Contains("/") || path.Contains("..") ||
                path.IndexOf('\0') >= 0 || path.EndsWith("\\") ||
                (!path.StartsWith("Software\\", StringComparison.OrdinalIgnoreCase) &&
                    !path.StartsWith("Control Panel\\", StringComparison.OrdinalIgnoreCase) &&
                    !path.Equals("System\\GameConfigStore", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Only supported current-user registry paths can be changed.");
            // Normalizing an already normalized path returns it unchanged, which ValidateJournal
            // relies on.
            return path;
        }

        /// <summary>
        /// Turns a tweak's ValueType and ValueData text into the typed snapshot that Same compares
        /// against live reads. Type names are matched ignoring case but stored in the enum's own
        /// spelling, so "dword" becomes "DWord" and matches what WindowsRegistryStore records.
        /// </summary>
        private static RegistrySnapshot Desired(Tweak tweak)
        {
            RegistryValueKind kind;
            if (!Enum.TryParse(tweak.ValueType, true, out kind)) throw new InvalidOperationException("Unsupported registry value type.");
            string data = tweak.ValueData ?? "";
            var snapshot = new RegistrySnapshot { ValueExisted = true, Type = kind.ToString() };
            // A DWORD accepts signed or unsigned 32-bit input and stores the signed bit pattern,
            // because reads return DWORDs as int. "0xFFFFFFFF" parses to 4294967295 and casts to
            // -1, the same Text as the input "-1". Values below int.MinValue or above
            // uint.MaxValue are rejected.
            if (kind == RegistryValueKind.DWord)
            {
                long value = data.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? long.Parse(data.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : long.Parse(data, NumberStyles.Integer, CultureInfo.InvariantCulture);
                if (value < int.MinValue || value > uint.MaxValue) throw new InvalidOperationException("DWORD value is out of range.");
                snapshot.Text = ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            else if (kind == RegistryValueKind.QWord)
            {
                // Hex QWORD input is parsed as unsigned and reinterpreted, so "0xFFFFFFFFFFFFFFFF"
                // is stored as -1. Decimal input must fit in a signed long.
                long value = data.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? unchecked((long)ulong.Parse(data.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                    : long.Parse(data, NumberStyles.Integer, CultureInfo.InvariantCulture);
                snapshot.Text = value.ToString(CultureInfo.InvariantCulture);
            }
            else if (kind == RegistryValueKind.String || kind == RegistryValueKind.ExpandString) snapshot.Text = data;
            else if (kind == RegistryValueKind.MultiString) snapshot.Strings = data.Split('\n');
            else if (kind == RegistryValueKind.Binary) snapshot.Bytes = Convert.FromBase64String(data);
            else throw new InvalidOperationException("This registry type is not supported for tweaks.");
            // String and ExpandString data are kept verbatim, MultiString data is split into one
            // element per '\n', and Binary data is decoded from Base64. Any other kind was
            // rejected above.
            return snapshot;
        }

        /// <summary>
        /// Converts a snapshot into the CLR object RegistryKey.SetValue expects for its kind,
        /// returns null for an absent value, and throws when the type name or data does not parse.
        /// Validation paths call it only for those exceptions. Type matching here is
        /// case-sensitive, which fits the enum spelling that Desired and WindowsRegistryStore
        /// write.
        /// </summary>
        private static object SnapshotObject(RegistrySnapshot snapshot)
        {
            if (snapshot == null) throw new InvalidDataException("Missing registry snapshot.");
            if (!snapshot.ValueExisted) return null;
            RegistryValueKind kind;
            if (!Enum.TryParse(snapshot.Type, out kind)) throw new InvalidDataException("Invalid snapshot type.");
            switch (kind)
            {
                case RegistryValueKind.DWord: return int.Parse(snapshot.Text, CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord: return long.Parse(snapshot.Text, CultureInfo.InvariantCulture);
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    if (snapshot.Text == null) throw new InvalidDataException("Missing string data."); return snapshot.Text;
                case RegistryValueKind.MultiString:
                    if (snapshot.Strings == null || snapshot.Strings.Any(s => s == null)) throw new InvalidDataException("Missing multi-string data."); return snapshot.Strings;
                case RegistryValueKind.Binary:
                // A None-typed value is carried as raw bytes, like Binary.
                case RegistryValueKind.None:
                    if (snapshot.Bytes == null) throw new InvalidDataException("Missing binary data."); return snapshot.Bytes;
                default: throw new InvalidDataException("Unsupported snapshot type.");
            }
        }

        /// <summary>
        /// The equality behind every before and after decision. Two absent values are equal
        /// whatever their Type. Otherwise the types must match exactly and the data is compared
        /// ordinally: element by element for MultiString, byte by byte for Binary and None, and by
        /// Text for every other type. A null snapshot never equals anything, so an unreadable state
        /// is never taken as a match.
        /// </summary>
        private static bool Same(RegistrySnapshot first, RegistrySnapshot second)
        {
            if (first == null || second == null || first.ValueExisted != second.ValueExisted) return false;
            if (!first.ValueExisted) return true;
            if (first.Type != second.Type) return false;
            if (first.Type == "MultiString") return first.Strings != null && second.Strings != null && first.Strings.SequenceEqual(second.Strings, StringComparer.Ordinal);
            if (first.Type == "Binary" || first.Type == "None") return first.Bytes != null && second.Bytes != null && first.Bytes.SequenceEqual(second.Bytes);
            return string.Equals(first.Text, second.Text, StringComparison.Ordinal);
        }

        /// <summary>
        /// Shorthand for an unsuccessful result with a message and no details.
        /// </summary>
        private static OperationResult Failure(string message)
        {
            return new OperationResult { Success = false, Message = message };
        }

        /// <summary>
        /// Holds the exit code plus the trimmed standard output and error text of one script run.
        /// </summary>
        private sealed class PowerShellResult
        {
            public int ExitCode;
            public string Output;
            public string Error;
        }

        /// <summary>
        /// Runs a fixed script in the system Windows PowerShell with no profile and no prompts.
        /// -EncodedCommand takes the Base64 of the script's UTF-16LE bytes, which avoids
        /// command-line quoting. Both streams are read asynchronously before the wait, because a
        /// child blocked on a full output pipe would never exit. On timeout the process is killed,
        /// and the TimeoutException tells the caller the outcome is unknown.
        /// </summary>
        private static PowerShellResult RunPowerShell(string fixedScript, int timeoutMs)
        {
            string host = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            var start = new ProcessStartInfo(host, "-NoLogo -NoProfile -NonInteractive -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(fixedScript)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (var process = new Process { StartInfo = start })
            {
                if (!process.Start()) throw new InvalidOperationException("Windows PowerShell could not be started.");
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); process.WaitForExit(3000); } catch { }
                    throw new TimeoutException("Windows app operation timed out. Its result may be incomplete; rescan before retrying.");
                }
                // The stream reads can finish after the process exits, so each gets up to 3 more
                // seconds to complete.
                if (!output.Wait(3000) || !error.Wait(3000)) throw new TimeoutException("Windows app operation output timed out.");
                return new PowerShellResult { ExitCode = process.ExitCode, Output = output.Result.Trim(), Error = error.Result.Trim() };
            }
        }

        /// <summary>
        /// Returns the current user's packages as a map from Name to PackageFullName. @() and
        /// -InputObject make ConvertTo-Json emit an array even for zero or one package, which the
        /// object[] check relies on. Rows lacking either field, or with a blank name, are skipped;
        /// a repeated name keeps the last full name.
        /// </summary>
        private static Dictionary<string, string> InstalledPackages()
        {
            var read = RunPowerShell(PowerShellPrefix +
                "try { $items = @(Get-AppxPackage | Select-Object Name,PackageFullName); ConvertTo-Json -InputObject $items -Compress -Depth 3 } " +
                "catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }", 30000);
            if (read.ExitCode != 0) throw new InvalidOperationException("App inventory failed: " + read.Error);
            // Raises the serializer's JSON length limit to 4M characters so large package lists
            // still parse.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            object raw = serializer.DeserializeObject(read.Output);
            var rows = raw as object[];
            if (rows == null) throw new InvalidDataException("Windows returned an unexpected app inventory format.");
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in rows)
            {
                var row = item as Dictionary<string, object>;
                if (row != null && row.ContainsKey("Name") && row.ContainsKey("PackageFullName"))
                {
                    string name = Convert.ToString(row["Name"]);
                    string fullName = Convert.ToString(row["PackageFullName"]);
                    if (!string.IsNullOrWhiteSpace(name)) result[name] = fullName;
                }
            }
            return result;
        }

        /// <summary>
        /// Removes allowlisted apps for the current user. The inventory is read first, and if that
        /// fails nothing is removed. Each tweak is validated, duplicates and already absent apps
        /// are filtered out, and the removal log is saved before the first removal. Each app is
        /// then removed by its own script, and the log is updated after every attempt. The log
        /// records what was removed and is not used for reinstalling.
        /// </summary>
        private static OperationResult ApplyPackages(List<Tweak> tweaks)
        {
            var result = new OperationResult { Success = true };
            Dictionary<string, string> installed;
            try { installed = InstalledPackages(); }
            catch (Exception ex) { return Failure("No apps were removed. " + ex.Message); }
            var journal = NewJournal("Appx");
            var packages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tweak in tweaks)
            {
                try
                {
                    Validate(tweak); ValidateCatalog(tweak);
                    if (!packages.Add(tweak.PackageName)) throw new InvalidOperationException("Duplicate app in selection.");
                    if (!installed.ContainsKey(tweak.PackageName))
                    {
                        result.Details.Add(tweak.Title + ": already absent for the current user.");
                        continue;
                    }
                    journal.Entries.Add(new BackupEntry { Id = tweak.Id, Title = tweak.Title, PackageName = tweak.PackageName, PackageFullName = installed[tweak.PackageName], State = "Prepared" });
                }
                catch (Exception ex)
                {
                    result.Success = false; result.Details.Add((tweak == null ? "Unknown app" : tweak.Title) + ": " + ex.Message);
                }
            }
            if (journal.Entries.Count == 0) { result.Message = "No installed apps were selected for removal."; return result; }
            string file = NewJournalPath(BackupRoot, "app-removal");
            try { SaveJournal(file, journal); result.BackupPath = file; }
            catch (Exception ex) { return Failure("App removal log could not be saved. No apps were removed. " + ex.Message); }
            int removed = 0;
            foreach (var entry in journal.Entries)
            {
                try
                {
                    // Checked again here because the name is placed inside single-quoted literals
                    // in the script below; only allowlisted names reach it.
                    if (!AppPackages.Contains(entry.PackageName)) throw new InvalidOperationException("App is not allowed for removal.");
                    // The script removes every installed package whose name equals the entry
                    // exactly, then queries again and throws if any remain. 'REMOVED' is printed
                    // only after that check, so success requires both exit code 0 and the marker.
                    string script = PowerShellPrefix + "try { $pkgs = @(Get-AppxPackage -Name '" + entry.PackageName + "' | Where-Object { $_.Name -eq '" + entry.PackageName + "' }); " +
                        "foreach ($pkg in $pkgs) { Remove-AppxPackage -Package $pkg.PackageFullName -ErrorAction Stop }; " +
                        "$remaining = @(Get-AppxPackage -Name '" + entry.PackageName + "' | Where-Object { $_.Name -eq '" + entry.PackageName + "' }); " +
                        "if ($remaining.Count -gt 0) { throw 'The app remains installed.' }; Write-Output 'REMOVED' } " +
                        "catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
                    var read = RunPowerShell(script, 90000);
                    if (read.ExitCode != 0 || !read.Output.Contains("REMOVED")) throw new InvalidOperationException(string.IsNullOrEmpty(read.Error) ? "App removal could not be verified." : read.Error);
                    entry.State = "Removed"; removed++;
                    result.Details.Add(entry.Title + ": removed for the current Windows user.");
                }
                catch (Exception ex)
                {
                    entry.State = "Failed"; entry.Error = ex.Message; result.Success = false;
                    result.Details.Add(entry.Title + ": " + ex.Message);
                }
                // Stopping when the log cannot be saved keeps any later removal from going
                // unrecorded.
                try { SaveJournal(file, journal); }
                catch (Exception ex) { result.Success = false; result.Details.Add("Removal log update failed: " + ex.Message + ". Further removals stopped."); break; }
            }
            // Reports removed entries against logged entries; apps found absent or rejected in the
            // first loop are not counted.
            result.Message = removed + " of " + journal.Entries.Count + " apps removed for this user. The log is not an app backup: reinstall available apps from Microsoft Store; app data and availability are not guaranteed. Other users and provisioned packages were not changed.";
            return result;
        }

        /// <summary>
        /// Exercises the registry apply and restore cycle against MemoryRegistryStore, with
        /// journals under a fresh subfolder of scratchRoot, so the live registry and installed apps
        /// are not touched. Steps run in order, and each relies on the store state the previous one
        /// left. The sequence is: apply all six types, restore with one conflicting value, retry
        /// after clearing the conflict, restore again, then apply with an injected write failure
        /// and restore. A failed Assert throws, and the result carries its name and the stack
        /// trace.
        /// </summary>
        public static OperationResult SelfTest(string scratchRoot)
        {
            var output = new OperationResult { Success = false };
            string root;
            try
            {
                if (string.IsNullOrWhiteSpace(scratchRoot)) throw new ArgumentException("A scratch directory is required.");
                root = Path.Combine(Path.GetFullPath(scratchRoot), "engine-selftest-" + Guid.NewGuid().ToString("N"));
                var store = new MemoryRegistryStore();
                // One tweak per supported kind. "Absent" has no seeded value, so restoring it must
                // delete the value.
                var tweaks = new List<Tweak>
                {
                    new Tweak { Id = "test_dword", Title = "DWORD", Kind = "Registry", Path = @"Software\EmberSelfTest", ValueName = "Dword", ValueType = "DWord", ValueData = "1" },
                    new Tweak { Id = "test_absent", Title = "Absent", Kind = "Registry", Path = @"Software\EmberSelfTest", ValueName = "Absent", ValueType = "String", ValueData = "new" },
                    new Tweak { Id = "test_expand", Title = "Expand", Kind = "Registry", Path = @"Software\EmberSelfTest", ValueName = "Expand", ValueType = "ExpandString", ValueData = "%TEMP%\\new" },
                    new Tweak { Id = "test_multi", Title = "Multi", Kind = "Registry", Path = @"Software\EmberSelfTest", ValueName = "Multi", ValueType = "MultiString", ValueData = "new\nvalues" },
                    new Tweak { Id = "test_binary", Title = "Binary", Kind = "Registry", Path = @"Software\EmberSelfTest", ValueName = "Binary", ValueType = "Binary", ValueData = "AQID" },
                    new Tweak { Id = "test_qword", Title = "QWORD", Kind = "Registry", Path = @"Software\EmberSelfTest", ValueName = "Qword", ValueType = "QWord", ValueData = "9223372036854775807" }
                };
                // Originals sit at type extremes: DWORD -1 (bit pattern 0xFFFFFFFF), QWORD
                // long.MinValue, an empty element inside the multi-string, and zero bytes in the
                // binary data. A round-trip that lost a sign, an empty element or a zero byte
                // would fail the checks.
                store.Write(@"Software\EmberSelfTest", "Dword", new RegistrySnapshot { ValueExisted = true, Type = "DWord", Text = "-1" });
                store.Write(@"Software\EmberSelfTest", "Expand", new RegistrySnapshot { ValueExisted = true, Type = "ExpandString", Text = "%USERPROFILE%\\original" });
                store.Write(@"Software\EmberSelfTest", "Multi", new RegistrySnapshot { ValueExisted = true, Type = "MultiString", Strings = new[] { "one", "", "three" } });
                store.Write(@"Software\EmberSelfTest", "Binary", new RegistrySnapshot { ValueExisted = true, Type = "Binary", Bytes = new byte[] { 0, 255, 3, 0 } });
                store.Write(@"Software\EmberSelfTest", "Qword", new RegistrySnapshot { ValueExisted = true, Type = "QWord", Text = "-9223372036854775808" });
                // Snapshots of every value before any change, keyed by value name, for the later
                // comparisons.
                var originals = tweaks.ToDictionary(t => t.ValueName, t => store.Read(@"Software\EmberSelfTest", t.ValueName));
                var first = ApplyRegistry(tweaks, store, root, true);
                Assert(first.Success && !string.IsNullOrEmpty(first.BackupPath), "Registry batch and durable journal");
                Assert(tweaks.All(t => Same(store.Read(@"Software\EmberSelfTest", t.ValueName), Desired(t))), "All desired types applied");
                var saved = LoadJournal(first.BackupPath);
                // testMode skips only the catalog cross-check; the user and machine checks still
                // run and pass, because this process wrote the journal.
                ValidateJournal(saved, true);
                Assert(saved.Entries.All(e => Same(e.Before, originals[e.ValueName])), "Typed original snapshots survive XML round-trip");

                // 7 equals neither the journal's Before (-1) nor its After (1), so restore must
                // record a conflict and leave 7 in place.
                store.Write(@"Software\EmberSelfTest", "Dword", new RegistrySnapshot { ValueExisted = true, Type = "DWord", Text = "7" });
                var conflict = RestoreJournal(first.BackupPath, saved, store);
                Assert(!conflict.Success && store.Read(@"Software\EmberSelfTest", "Dword").Text == "7", "Conflicting newer value is preserved");
                Assert(tweaks.Where(t => t.ValueName != "Dword").All(t => Same(store.Read(@"Software\EmberSelfTest", t.ValueName), originals[t.ValueName])), "Unrelated entries restore including absent value deletion");
                // Putting the applied value back lets the retry see After and restore -1 from a
                // freshly loaded journal in which the Dword entry is still pending.
                store.Write(@"Software\EmberSelfTest", "Dword", Desired(tweaks[0]));
                var retry = RestoreJournal(first.BackupPath, LoadJournal(first.BackupPath), store);
                Assert(retry.Success && Same(store.Read(@"Software\EmberSelfTest", "Dword"), originals["Dword"]), "Conflict retry restores exact unsigned DWORD bit pattern");
                // Every entry is now Restored, so this run skips them all and must still succeed
                // with the values unchanged.
                var second = RestoreJournal(first.BackupPath, LoadJournal(first.BackupPath), store);
                Assert(second.Success && tweaks.All(t => Same(store.Read(@"Software\EmberSelfTest", t.ValueName), originals[t.ValueName])), "Repeated restore is idempotent");

                // From now on, writes to "Expand" throw, so that entry fails while the others,
                // including the last one, still apply.
                store.FailWriteName = "Expand";
                var partial = ApplyRegistry(tweaks, store, root, true);
                Assert(!partial.Success && Same(store.Read(@"Software\EmberSelfTest", "Qword"), Desired(tweaks[5])), "Per-entry write failure does not stop unrelated entries");
                store.FailWriteName = null;
                // The failed Expand entry still holds its original value, so restore marks it
                // restored without writing.
                var failedRestore = RestoreJournal(partial.BackupPath, LoadJournal(partial.BackupPath), store);
                Assert(failedRestore.Success && tweaks.All(t => Same(store.Read(@"Software\EmberSelfTest", t.ValueName), originals[t.ValueName])), "Partial batch restores and prepared-but-unchanged entries are safe");

                // Checks both allowlists: a path outside HKEY_CURRENT_USER and a package name not
                // in AppPackages must each throw.
                bool rejected = false;
                try { NormalizePath("HKLM\\Software\\Test"); } catch { rejected = true; }
                Assert(rejected, "Machine-wide registry writes rejected");
                rejected = false;
                try { Validate(new Tweak { Id = "bad", Kind = "Appx", PackageName = "Microsoft.WindowsStore" }); }
                catch { rejected = true; }
                Assert(rejected, "Unlisted system-app removal rejected");
                output.Success = true;
                output.Message = "Engine self-tests passed against an in-memory registry. No PC settings or apps were changed.";
                // BackupPath points at the scratch folder that holds the test journals.
                output.BackupPath = root;
                output.Details.Add("Verified typed XML journal round-trip; DWORD/QWORD extremes; absent values; expansion strings; binary/multi-string data; conflict preservation; retry/idempotence; partial failures; path and app allowlists.");
            }
            catch (Exception ex)
            {
                output.Message = "Engine self-test failed: " + ex.Message;
                output.Details.Add(ex.ToString());
            }
            return output;
        }

        /// <summary>
        /// Throws with the check's name, so SelfTest's catch reports which step failed.
        /// </summary>
        private static void Assert(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
        }

        /// <summary>
        /// Mirrors the Win32 FILETIME layout: two 32-bit halves combined into one 64-bit count. For
        /// example, High 1 and Low 5 give 4294967301.
        /// </summary>
        private struct FileTime
        {
            public uint Low, High;
            public ulong Value { get { return ((ulong)High << 32) | Low; } }
        }

        /// <summary>
        /// Field order and widths mirror MEMORYSTATUSEX. Length must hold the struct size before
        /// the call, and Load receives the memory load percentage.
        /// </summary>
        private struct MemoryStatus
        {
            public uint Length, Load;
            public ulong TotalPhysical, AvailablePhysical;
            public ulong TotalPageFile, AvailablePageFile;
            public ulong TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
        }

        /// <summary>
        /// Typed registry access under HKEY_CURRENT_USER. An absent value reads as a snapshot with
        /// ValueExisted false, and writing such a snapshot deletes the value. The apply and restore
        /// logic uses only this interface, which lets SelfTest swap in the in-memory store.
        /// </summary>
        private interface IRegistryStore
        {
            RegistrySnapshot Read(string path, string name);
            void Write(string path, string name, RegistrySnapshot snapshot);
        }

        /// <summary>
        /// Opens the key read-only; a missing key or missing value returns an absent snapshot.
        /// </summary>
        private sealed class WindowsRegistryStore : IRegistryStore
        {
            public RegistrySnapshot Read(string path, string name)
            {
                using (var key = Registry.CurrentUser.OpenSubKey(NormalizePath(path), false))
                {
                    // The name lookup ignores case, as registry value names do.
                    if (key == null || !key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                        return new RegistrySnapshot { ValueExisted = false };
                    var kind = key.GetValueKind(name);
                    // DoNotExpandEnvironmentNames keeps %VAR% references unexpanded, so a restored
                    // ExpandString value is written back exactly as it was stored.
                    object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value == null) throw new InvalidOperationException("Registry value could not be read.");
                    var snapshot = new RegistrySnapshot { ValueExisted = true, Type = kind.ToString() };
                    if (kind == RegistryValueKind.MultiString) snapshot.Strings = (string[])value;
                    else if (kind == RegistryValueKind.Binary || kind == RegistryValueKind.None) snapshot.Bytes = (byte[])value;
                    else snapshot.Text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    // Checks that the read data converts back into a writable value before it can
                    // reach a journal.
                    SnapshotObject(snapshot);
                    return snapshot;
                }
            }

            public void Write(string path, string name, RegistrySnapshot snapshot)
            {
                path = NormalizePath(path);
                // For an absent target, the value is deleted if the key exists. A missing key or
                // value already matches that state, so nothing is created.
                if (!snapshot.ValueExisted)
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(path, true))
                    {
                        if (key != null) { key.DeleteValue(name, false); key.Flush(); }
                    }
                    return;
                }
                // CreateSubKey opens the key writable and creates any missing keys along the path.
                using (var key = Registry.CurrentUser.CreateSubKey(path))
                {
                    if (key == null) throw new UnauthorizedAccessException("Windows denied registry access.");
                    key.SetValue(name, SnapshotObject(snapshot), (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), snapshot.Type));
                    // Flush asks the registry to write the key's changes to disk immediately.
                    key.Flush();
                }
            }
        }

        /// <summary>
        /// In-memory store used by SelfTest, keyed by path + NUL + name ignoring case. Snapshots
        /// are stored by reference.
        /// </summary>
        private sealed class MemoryRegistryStore : IRegistryStore
        {
            internal readonly Dictionary<string, RegistrySnapshot> Values = new Dictionary<string, RegistrySnapshot>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// When set, writes to this value name throw an IOException to simulate a failing
            /// registry write.
            /// </summary>
            internal string FailWriteName;

            public RegistrySnapshot Read(string path, string name)
            {
                RegistrySnapshot result;
                return Values.TryGetValue(path + "\0" + name, out result) ? result : new RegistrySnapshot { ValueExisted = false };
            }

            public void Write(string path, string name, RegistrySnapshot snapshot)
            {
                if (name == FailWriteName) throw new IOException("Injected write failure");
                string key = path + "\0" + name;
                if (snapshot.ValueExisted) Values[key] = snapshot; else Values.Remove(key);
            }
        }
    }
}
