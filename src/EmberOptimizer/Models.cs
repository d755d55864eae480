/*
 * Plain data types shared by the rest of the program: catalog entries, hardware scan results,
 * runtime usage samples, per-tweak status, operation results, and a backup journal that records
 * before and after registry snapshots for each change. Only the property initializers below run
 * any logic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Windows;

namespace EmberOptimizer
{
    /// <summary>
    /// One catalog entry; Program.CatalogChecks requires a non-blank Title, Description, Benefit
    /// and Tradeoff on every entry, and allows Recommended only when Kind is "Registry".
    /// </summary>
    public class Tweak
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string Benefit { get; set; }
        public string Tradeoff { get; set; }
        public string Kind { get; set; }
        /// <summary>
        /// For "Registry" entries this path must be relative, so CatalogChecks rejects it if it
        /// starts with "HKEY" or contains "..".
        /// </summary>
        public string Path { get; set; }
        public string ValueName { get; set; }
        public string ValueType { get; set; }
        public string ValueData { get; set; }
        /// <summary>
        /// For "Appx" entries CatalogChecks rejects a name that contains any protected package
        /// fragment, ignoring case.
        /// </summary>
        public string PackageName { get; set; }
        public string SettingsUri { get; set; }
        public bool Recommended { get; set; }
    }

    public class HardwareInfo
    {
        public string Cpu { get; set; }
        public string Gpu { get; set; }
        public string Ram { get; set; }
        public string RamSpeed { get; set; }
        public string Storage { get; set; }
        public string StorageFree { get; set; }
        public string Os { get; set; }
        public string Board { get; set; }
        public string Driver { get; set; }
        public int Cores { get; set; }
        public int Threads { get; set; }
        public bool IsTargetCpu { get; set; }
        /// <summary>
        /// Starts as an empty list so that warnings can be added without a null check.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
        public string ScanTime { get; set; }
    }
    public class RuntimeSample
    {
        public double CpuPercent { get; set; }
        public double RamPercent { get; set; }
        public double UsedRamGb { get; set; }
        public double TotalRamGb { get; set; }
    }
    public class TweakStatus
    {
        public string Id { get; set; }
        public string State { get; set; }
        public string Detail { get; set; }
    }

    public class OperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string BackupPath { get; set; }
        /// <summary>
        /// Starts as an empty list, yet Main still guards against a null list from Engine.SelfTest.
        /// </summary>
        public List<string> Details { get; set; } = new List<string>();
    }

    /// <summary>
    /// The captured state of one registry value; ValueExisted lets an absent value be recorded
    /// apart from its data fields.
    /// </summary>
    public class RegistrySnapshot
    {
        public bool ValueExisted { get; set; }
        public string Type { get; set; }
        public string Text { get; set; }
        public string[] Strings { get; set; }
        public byte[] Bytes { get; set; }
    }

    public class BackupEntry
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Path { get; set; }
        public string ValueName { get; set; }
        public string PackageName { get; set; }
        public string PackageFullName { get; set; }
        /// <summary>
        /// Before and After bracket a single change, so the change can be compared against its
        /// starting state.
        /// </summary>
        public RegistrySnapshot Before { get; set; }
        public RegistrySnapshot After { get; set; }
        public string State { get; set; }
        public string Error { get; set; }
    }

    public class BackupJournal
    {
        /// <summary>
        /// Defaults to 1 for each new journal.
        /// </summary>
        public int FormatVersion { get; set; } = 1;
        public string Kind { get; set; }
        public string CreatedUtc { get; set; }
        public string UserSid { get; set; }
        public string MachineName { get; set; }
        public List<BackupEntry> Entries { get; set; } = new List<BackupEntry>();
    }
}
