/*
 * Reads the item lists of open Explorer windows in the order each view shows them. It walks the
 * ShellWindows collection and probes each window through IServiceProvider, IShellBrowser,
 * IFolderView and IShellFolder. File-system callers go through FindExplorerFileList, which takes
 * the first window whose parsing-name list satisfies a predicate. The device path,
 * FindExplorerFileListByFileName, collects absolute PIDL bytes and in-folder names instead. Every
 * COM object and PIDL obtained along the way is released or freed in nested finally blocks.
 * DebugGetAllWindowsSummary reports how far each window gets through the same chain of calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Ember.Services;

/// <summary>
/// Provides Explorer's sort order by reading the views of open Explorer windows.
/// </summary>
public static class ExplorerSortService
{

    /// <summary>
    /// Class id used with Type.GetTypeFromCLSID and Activator.CreateInstance to get the shell's
    /// collection of open browser windows.
    /// </summary>
    private static readonly Guid CLSID_ShellWindows = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");

    /// <summary>
    /// Gets the Explorer view list for the folder containing the selected file(s).
    /// Returns file paths in Explorer's actual sort order, filtered to only
    /// include paths that match the selectedFiles set.
    /// </summary>
    public static List<string>? GetExplorerOrderedSelection(IReadOnlyList<string> selectedFiles)
    {
        // With no selection there is no first path to locate a window by, so the method returns
        // null.
        if (selectedFiles.Count == 0)
            return null;

        // Only the first selected path is used to choose the window, so the other selected paths
        // are only filtered, never searched for.
        List<string>? allSorted = GetExplorerFileList(selectedFiles[0]);
        if (allSorted == null)
            return null;

        // Matching ignores case. For example, with selection {C:\a\B.txt, C:\a\a.txt} and view
        // order [a.txt, b.txt, c.txt], the result is [C:\a\a.txt, C:\a\b.txt], which follows the
        // view order rather than the order of the selection.
        HashSet<string> selectedSet = new(selectedFiles, StringComparer.OrdinalIgnoreCase);
        List<string> result = allSorted.Where(f => selectedSet.Contains(f)).ToList();
        // If none of the selected paths appears in the view, the caller gets null rather than an
        // empty list.
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Walks open Explorer windows via IShellBrowser/IFolderView COM interfaces
    /// to find the view list that contains targetFilePath.
    /// Returns the list of file paths in Explorer's actual sort order.
    /// </summary>
    public static List<string>? GetExplorerFileList(string targetFilePath)
    {
        // Accepts the first window whose list holds the path, compared without regard to case, so
        // the first window in ShellWindows order wins when two windows show the same folder.
        return FindExplorerFileList(files =>
            files.Exists(f => string.Equals(f, targetFilePath, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Finds an Explorer view list where ALL files belong to the given folder.
    /// Used when there is no selection (folder background click).
    /// </summary>
    public static List<string>? GetExplorerFileListForFolder(string folderPath)
    {
        // Normalize path for comparison
        folderPath = Path.GetFullPath(folderPath);
        // A window qualifies only if every listed item sits directly in folderPath. For example,
        // with folder C:\a, the list [C:\a\x, C:\a\sub\y] is rejected because the second item's
        // directory is C:\a\sub.
        return FindExplorerFileList(files =>
        {
            if (files.Count == 0)
                return false;
            foreach (string f in files)
            {
                // The comparison is a plain string match on GetDirectoryName, so folderPath has
                // been passed through GetFullPath first to give both sides the same form.
                if (!string.Equals(Path.GetDirectoryName(f), folderPath, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        });
    }

    /// <summary>
    /// Finds an MTP device window whose view contains the given file name and
    /// returns the absolute PIDLs and display names of its IFolderView items,
    /// in view order.
    /// </summary>
    public static (List<byte[]> pidls, List<string> displayNames)? FindExplorerFileListByFileName(string fileName)
    {
        object? shellWindowsInstance = null;
        try
        {
            Type? shellWindowsType = Type.GetTypeFromCLSID(CLSID_ShellWindows);
            if (shellWindowsType == null)
                return null;

            shellWindowsInstance = Activator.CreateInstance(shellWindowsType);
            if (shellWindowsInstance == null)
                return null;

            // Count and Item are resolved late through dynamic dispatch on the collection object,
            // so no interop type for the collection is declared.
            dynamic shellWindows = shellWindowsInstance;
            int count = shellWindows.Count;
            for (int i = 0; i < count; i++)
            {
                object? window = null;
                try
                {
                    window = shellWindows.Item(i);
                    if (window == null) continue;

                    // Returns the first window whose view yields a matching device list. An
                    // exception from any one window is swallowed by the empty catch, so the loop
                    // goes on to the next window.
                    var result = TryGetMtpFileListFromWindow(window, fileName);
                    if (result != null)
                        return result;
                }
                catch { }
                finally
                {
                    // Drops this runtime wrapper's reference now, not at finalization, including
                    // when the loop exits early through return.
                    if (window != null)
                        Marshal.ReleaseComObject(window);
                }
            }
        }
        catch { }
        finally
        {
            if (shellWindowsInstance != null)
                Marshal.ReleaseComObject(shellWindowsInstance);
        }
        return null;
    }

    /// <summary>
    /// Follows the chain window → top-level browser → active view → folder, and builds absolute
    /// PIDLs by joining the folder's own PIDL to each item's relative PIDL. Returns null if any
    /// step fails, if the view is on a drive-letter path, or if no item name matches
    /// targetDisplayName.
    /// </summary>
    private static (List<byte[]> pidls, List<string> displayNames)? TryGetMtpFileListFromWindow(object window, string targetDisplayName)
    {
        IServiceProvider? sp = window as IServiceProvider;
        if (sp == null)
            return null;

        Guid sidTLB = SID_STopLevelBrowser;
        Guid iidSB = IID_IShellBrowser;
        // Because of PreserveSig, a failing HRESULT comes back as the return value instead of an
        // exception, so each step checks hr against 0.
        int hr = sp.QueryService(ref sidTLB, ref iidSB, out object? oSB);
        if (hr != 0)
            return null;

        try
        {
            IShellBrowser? browser = oSB as IShellBrowser;
            if (browser == null)
                return null;

            hr = browser.QueryActiveShellView(out object? oView);
            if (hr != 0 || oView == null)
                return null;

            try
            {
                IFolderView? fv = oView as IFolderView;
                if (fv == null)
                    return null;

                // SVGIO_ALLVIEW counts every item in the view, not just the selected ones. The
                // indexes 0 to count-1 then give view order.
                hr = fv.ItemCount(SVGIO_ALLVIEW, out int count);
                if (hr != 0 || count == 0)
                    return null;

                hr = fv.GetFolder(ref IID_IShellFolder, out object? oFolder);
                if (hr != 0 || oFolder == null)
                    return null;

                try
                {
                    IShellFolder? folder = oFolder as IShellFolder;
                    if (folder == null)
                        return null;

                    // The folder's own PIDL is taken from IPersistFolder2 when the folder supports
                    // it, with SHGetIDListFromObject as the fallback. If both leave it zero, every
                    // item is skipped below and the method returns null.
                    IntPtr rootPIDL = IntPtr.Zero;
                    // Try to get current folder PIDL from PF2, else from the folder object.
                    IPersistFolder2? pf2 = folder as IPersistFolder2;
                    if (pf2 != null)
                    {
                        pf2.GetCurFolder(out rootPIDL);
                    }
                    if (rootPIDL == IntPtr.Zero)
                    {
                        SHGetIDListFromObject(folder, out rootPIDL);
                    }

                    try
                    {
                        // The two lists stay parallel, so names[k] belongs to pidls[k]. They run
                        // shorter than count when items are skipped.
                        List<byte[]> pidls = new(count);
                        List<string> names = new(count);
                        bool foundTarget = false;
                        StringBuilder tmp = new(520);

                        for (int i = 0; i < count; i++)
                        {
                            // The item PIDL returned here is freed with FreeCoTaskMem in the inner
                            // finally. That happens on every exit, including continue and the
                            // early return.
                            hr = fv.Item(i, out IntPtr itemPIDL);
                            if (hr != 0 || itemPIDL == IntPtr.Zero)
                                continue;

                            try
                            {
                                // First check if this item has a drive letter path.
                                // Such views are on a file system, not on a device.
                                if (i == 0)
                                {
                                    // Only item 0 is tested. A parsing name such as "C:\x" (length
                                    // ≥ 3, a letter, then ':') marks a file-system view, and the
                                    // whole window is rejected. If item 0 can't be fetched, this
                                    // test never runs.
                                    hr = folder.GetDisplayNameOf(itemPIDL, SHGDN_FORPARSING, out STRRET pName);
                                    if (hr == 0)
                                    {
                                        hr = StrRetToBuf(ref pName, itemPIDL, tmp, (uint)tmp.Capacity);
                                        if (hr == 0 && tmp.Length >= 3
                                            && char.IsLetter(tmp[0]) && tmp[1] == ':')
                                        {
                                            // This is a drive letter path – skip MTP detection.
                                            tmp.Clear();
                                            // Not an MTP item, bail out.
                                            return null;
                                        }
                                        tmp.Clear();
                                    }
                                }

                                // Combine folder PIDL + item PIDL.
                                if (rootPIDL == IntPtr.Zero)
                                    continue;

                                // ILCombine allocates a new absolute PIDL. Its bytes are copied
                                // out before ILFree, so the returned byte arrays stay valid after
                                // all native memory is released.
                                IntPtr fullPIDL = ILCombine(rootPIDL, itemPIDL);
                                if (fullPIDL == IntPtr.Zero)
                                    continue;

                                // ILGetSize covers the full chain including its terminator, so the
                                // copied bytes form a complete PIDL.
                                uint pidlSize = ILGetSize(fullPIDL);
                                byte[] pidlBytes = new byte[pidlSize];
                                Marshal.Copy(fullPIDL, pidlBytes, 0, (int)pidlSize);
                                ILFree(fullPIDL);

                                // Display name.
                                string dname = $"item_{i}";
                                // Falls back to "item_{i}" when no in-folder name can be read, so
                                // i is the view index even when earlier items were skipped.
                                hr = folder.GetDisplayNameOf(itemPIDL,
                                    SHGDN_INFOLDER, out STRRET dn2);
                                if (hr == 0)
                                {
                                    if (StrRetToBuf(ref dn2, itemPIDL, tmp, (uint)tmp.Capacity) == 0 && tmp.Length > 0)
                                        dname = tmp.ToString();
                                    tmp.Clear();
                                }

                                pidls.Add(pidlBytes);
                                names.Add(dname);

                                // Matches the name as given or without its extension. For example,
                                // target "photo.jpg" matches an item shown as "photo" or as
                                // "photo.jpg".
                                bool matchesName = string.Equals(dname, targetDisplayName, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(dname, Path.GetFileNameWithoutExtension(targetDisplayName), StringComparison.OrdinalIgnoreCase);
                                if (matchesName)
                                {
                                    foundTarget = true;
                                }
                            }
                            finally
                            {
                                // Frees the item PIDL on every path out of the loop body,
                                // including the continue statements inside the try.
                                Marshal.FreeCoTaskMem(itemPIDL);
                            }
                        }

                        // The whole list is returned, not only the matching entry. The match only
                        // confirms that this is the right window.
                        return foundTarget && pidls.Count > 0 ? (pidls, names) : null;
                    }
                    finally
                    {
                        // Runs after the return value has been built, so no returned data points
                        // into this PIDL.
                        if (rootPIDL != IntPtr.Zero)
                            ILFree(rootPIDL);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(oFolder);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(oView);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(oSB);
        }
    }

    /// <summary>
    /// Shared window walker for the path-based lookups. It returns the first non-empty parsing-name
    /// list for which the predicate holds. COM errors and exceptions from any window are swallowed,
    /// and the method falls through to null.
    /// </summary>
    private static List<string>? FindExplorerFileList(Func<List<string>, bool> predicate)
    {
        object? shellWindowsInstance = null;
        try
        {
            Type? shellWindowsType = Type.GetTypeFromCLSID(CLSID_ShellWindows);
            if (shellWindowsType == null)
                return null;

            shellWindowsInstance = Activator.CreateInstance(shellWindowsType);
            if (shellWindowsInstance == null)
                return null;

            dynamic shellWindows = shellWindowsInstance;
            int count = shellWindows.Count;
            for (int i = 0; i < count; i++)
            {
                object? window = null;
                try
                {
                    window = shellWindows.Item(i);
                    if (window == null) continue;

                    List<string>? result = TryGetFileListFromWindow(window);
                    // An empty or null list never reaches the predicate, so predicates can assume
                    // at least one item.
                    if (result != null && result.Count > 0 && predicate(result))
                        return result;
                }
                catch { }
                finally
                {
                    if (window != null)
                        Marshal.ReleaseComObject(window);
                }
            }
        }
        catch { }
        finally
        {
            if (shellWindowsInstance != null)
                Marshal.ReleaseComObject(shellWindowsInstance);
        }

        return null;
    }

    /// <summary>
    /// Diagnostic: returns a summary of all open shell windows together with
    /// their IShellBrowser/IFolderView probe results.
    /// </summary>
    public static string DebugGetAllWindowsSummary()
    {
        object? shellWindowsInstance = null;
        try
        {
            Type? shellWindowsType = Type.GetTypeFromCLSID(CLSID_ShellWindows);
            if (shellWindowsType == null)
                return "no ShellWindows COM";

            shellWindowsInstance = Activator.CreateInstance(shellWindowsType);
            if (shellWindowsInstance == null)
                return "no instance";

            dynamic shellWindows = shellWindowsInstance;
            int count = shellWindows.Count;
            List<string> lines = new();

            for (int i = 0; i < count; i++)
            {
                object? window = null;
                try
                {
                    window = shellWindows.Item(i);
                    if (window == null) { lines.Add($"[{i}]null"); continue; }

                    string state = ProbeWindowDetails(window);
                    lines.Add($"[{i}]{state}");
                }
                catch (Exception ex)
                {
                    lines.Add($"[{i}]err:{ex.Message}");
                }
                finally
                {
                    if (window != null)
                        Marshal.ReleaseComObject(window);
                }
            }

            // Output is the window count, then one "[index]state" line per window, each indented
            // by four spaces. Per-window exceptions are recorded in place rather than ending the
            // summary.
            return $"{count} windows\n    " + string.Join("\n    ", lines);
        }
        catch (Exception ex) { return "err: " + ex.Message; }
        finally
        {
            if (shellWindowsInstance != null)
                Marshal.ReleaseComObject(shellWindowsInstance);
        }
    }

    /// <summary>
    /// Makes the same calls as TryGetFileListFromWindow but returns a short text naming the first
    /// step that failed, with its HRESULT in hex. On success it describes only item 0.
    /// </summary>
    private static string ProbeWindowDetails(object window)
    {
        IServiceProvider? sp = window as IServiceProvider;
        if (sp == null) return "no IServiceProvider";

        Guid sidTLB = SID_STopLevelBrowser;
        Guid iidSB = IID_IShellBrowser;
        int hr = sp.QueryService(ref sidTLB, ref iidSB, out object? oSB);
        if (hr != 0) return $"no IShellBrowser hr={hr:X}";
        try
        {
            IShellBrowser? browser = oSB as IShellBrowser;
            if (browser == null) return "IShellBrowser cast fail";

            hr = browser.QueryActiveShellView(out object? oView);
            if (hr != 0 || oView == null) return $"no ShellView hr={hr:X}";

            try
            {
                // Reports the runtime type name of the view when it isn't an IFolderView, which
                // shows what kind of view the window holds.
                if (!(oView is IFolderView))
                    return "no IFolderView (type=" + oView.GetType().Name + ")";
                IFolderView fv = (IFolderView)oView;

                hr = fv.ItemCount(SVGIO_ALLVIEW, out int count);
                if (hr != 0) return $"ItemCount hr={hr:X}";
                if (count == 0) return "items=0";

                hr = fv.GetFolder(ref IID_IShellFolder, out object? oFolder);
                if (hr != 0 || oFolder == null)
                    return $"items={count} no IShellFolder hr={hr:X}";

                try
                {
                    IShellFolder? folder = oFolder as IShellFolder;
                    if (folder == null) return $"items={count} IShellFolder cast fail";

                    // Only item 0 is fetched. Its PIDL is freed in the finally below.
                    hr = fv.Item(0, out IntPtr pidl0);
                    if (hr != 0 || pidl0 == IntPtr.Zero)
                        return $"items={count} Item(0) hr={hr:X}";

                    try
                    {
                        StringBuilder sb = new(520);

                        // Parse name
                        hr = folder.GetDisplayNameOf(pidl0, SHGDN_FORPARSING, out STRRET parse);
                        if (hr != 0) return $"items={count} GetDisplayNameOf hr={hr:X}";
                        // The StrRetToBuf result isn't checked here, so a failed conversion shows
                        // up as whatever the buffer holds, normally an empty name.
                        StrRetToBuf(ref parse, pidl0, sb, (uint)sb.Capacity);
                        string parseName = sb.ToString();
                        sb.Clear();

                        // Display name
                        string dispName = "?";
                        hr = folder.GetDisplayNameOf(pidl0, SHGDN_INFOLDER, out STRRET disp);
                        if (hr == 0)
                        {
                            StrRetToBuf(ref disp, pidl0, sb, (uint)sb.Capacity);
                            dispName = sb.ToString();
                            sb.Clear();
                        }

                        // Records whether IPersistFolder2 is available and the HRESULT of
                        // SHGetIDListFromObject. These are the two sources
                        // TryGetMtpFileListFromWindow uses for the folder PIDL. The fetched PIDL
                        // is freed at once because only the result code is reported.
                        bool hasPF2 = oFolder is IPersistFolder2;
                        IntPtr idlist = IntPtr.Zero;
                        int ihr = SHGetIDListFromObject(folder, out idlist);
                        if (idlist != IntPtr.Zero) ILFree(idlist);

                        // Truncate parse name for readability
                        if (parseName.Length > 60)
                            parseName = parseName.Substring(0, 30) + "..." + parseName.Substring(parseName.Length - 27);
                        // Parse names longer than 60 characters are cut to the first 30 plus "..."
                        // plus the last 27. For example, a 100-character name becomes 60
                        // characters.
                        return $"items={count} parse={parseName} disp={dispName} PF2={hasPF2} IDList={ihr:X}";
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(pidl0);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(oFolder);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(oView);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(oSB);
        }
    }

    /// <summary>
    /// Walks window → top-level browser → active view → folder and returns the parsing names of all
    /// view items in view order. For file-system folders these are full paths, which the path-based
    /// public methods compare against.
    /// </summary>
    private static List<string>? TryGetFileListFromWindow(object window)
    {
        // 1. Window → IServiceProvider
        IServiceProvider? sp = window as IServiceProvider;
        if (sp == null)
            return null;

        // 2. Query IShellBrowser
        Guid sidTLB = SID_STopLevelBrowser;
        Guid iidSB = IID_IShellBrowser;
        int hr = sp.QueryService(ref sidTLB, ref iidSB, out object? oSB);
        if (hr != 0)
            return null;

        try
        {
            IShellBrowser? browser = oSB as IShellBrowser;
            if (browser == null)
                return null;

            // 3. Get active shell view
            hr = browser.QueryActiveShellView(out object? oView);
            if (hr != 0 || oView == null)
                return null;

            try
            {
                IFolderView? fv = oView as IFolderView;
                if (fv == null)
                    return null;

                // A view with zero items returns null here, so an empty folder never matches any
                // predicate.
                hr = fv.ItemCount(SVGIO_ALLVIEW, out int count);
                if (hr != 0 || count == 0)
                    return null;

                hr = fv.GetFolder(ref IID_IShellFolder, out object? oFolder);
                if (hr != 0 || oFolder == null)
                    return null;

                try
                {
                    IShellFolder? folder = oFolder as IShellFolder;
                    if (folder == null)
                        return null;

                    List<string> files = new(count);
                    StringBuilder sb = new(520);

                    for (int i = 0; i < count; i++)
                    {
                        hr = fv.Item(i, out IntPtr pidl);
                        if (hr != 0 || pidl == IntPtr.Zero)
                            continue;

                        try
                        {
                            // Items whose name can't be fetched or converted are skipped rather
                            // than failing the whole list, so the list can hold fewer entries than
                            // count.
                            hr = folder.GetDisplayNameOf(pidl, SHGDN_FORPARSING, out STRRET pName);
                            if (hr != 0)
                                continue;

                            if (StrRetToBuf(ref pName, pidl, sb, (uint)sb.Capacity) == 0 && sb.Length > 0)
                                files.Add(sb.ToString());
                            // The same buffer is reused for every item, so it is cleared after
                            // each read.
                            sb.Clear();
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(pidl);
                        }
                    }

                    // Returns null rather than an empty list, which FindExplorerFileList also
                    // treats as no match.
                    return files.Count > 0 ? files : null;
                }
                finally
                {
                    Marshal.ReleaseComObject(oFolder);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(oView);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(oSB);
        }
    }

    #region Interfaces

    /// <summary>
    /// Declared privately in place of System.IServiceProvider because the shell needs the COM
    /// QueryService signature, which takes a service GUID and an interface GUID.
    /// </summary>
    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        /// <summary>
        /// Returns the HRESULT instead of throwing, so callers test hr themselves.
        /// </summary>
        [PreserveSig]
        int QueryService(
            ref Guid guidService,
            ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
    }

    [ComImport]
    [Guid("000214E2-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        /// <summary>
        /// Methods must keep vtable order, including the inherited window methods first.
        /// QueryActiveShellView is reached by slot, so removing or reordering any earlier entry
        /// would call the wrong method.
        /// </summary>
        [PreserveSig] int GetWindow(out IntPtr phwnd);
        [PreserveSig] int ContextSensitiveHelp(bool fEnterMode);
        [PreserveSig] int InsertMenusSB(IntPtr hmenuShared, IntPtr lpMenuWidths);
        [PreserveSig] int SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, IntPtr hwndActiveObject);
        [PreserveSig] int RemoveMenusSB(IntPtr hmenuShared);
        [PreserveSig] int SetStatusTextSB([MarshalAs(UnmanagedType.LPWStr)] string? pszStatusText);
        [PreserveSig] int EnableModelessSB(bool fEnable);
        [PreserveSig] int TranslateAcceleratorSB(IntPtr pmsg, ushort wID);
        [PreserveSig] int BrowseObject(IntPtr pidl, uint wFlags);
        [PreserveSig] int GetViewStateStream(uint grfMode, out IntPtr ppStrm);
        [PreserveSig] int GetControlWindow(uint id, out IntPtr phwnd);
        [PreserveSig] int SendControlMsg(uint id, uint uMsg, IntPtr wParam, IntPtr lParam, out IntPtr pret);
        [PreserveSig] int QueryActiveShellView([MarshalAs(UnmanagedType.IUnknown)] out object? ppshv);
        [PreserveSig] int OnViewWindowActive(IntPtr pshv);
        [PreserveSig] int SetToolbarItems(IntPtr lpButtons, uint nButtons, uint uFlags);
    }

    [ComImport]
    [Guid("CDE725B0-CCC9-4519-917E-325D72FAB4CE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFolderView
    {
        /// <summary>
        /// Declared up to SelectAndPositionItems in vtable order. Only GetFolder, Item and
        /// ItemCount are called, and they depend on the slots before them.
        /// </summary>
        [PreserveSig] int GetCurrentViewMode(out uint pViewMode);
        [PreserveSig] int SetCurrentViewMode(uint ViewMode);
        [PreserveSig] int GetFolder(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        [PreserveSig] int Item(int iItemIndex, out IntPtr ppidl);
        [PreserveSig] int ItemCount(uint uFlags, out int pcItems);
        [PreserveSig] int Items(uint uFlags, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        [PreserveSig] int GetSelectionMarkedItem(out int piItem);
        [PreserveSig] int GetFocusedItem(out int piItem);
        [PreserveSig] int GetItemPosition(IntPtr pidl, out long ppt);
        [PreserveSig] int GetSpacing(out long ppt);
        [PreserveSig] int GetDefaultSpacing(out long ppt);
        [PreserveSig] int GetAutoArrange();
        [PreserveSig] int SelectItem(int iItem, uint dwFlags);
        [PreserveSig] int SelectAndPositionItems(uint cidl, IntPtr apidl, IntPtr apt, uint dwFlags);
    }

    /// <summary>
    /// Explicit layout models the native union. pOleStr, uOffset and cStr share offset 8, and uType
    /// tells StrRetToBuf which one is valid.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 272)]
    private struct STRRET
    {
        [FieldOffset(0)] public uint uType;
        [FieldOffset(8)] public IntPtr pOleStr;
        [FieldOffset(8)] public uint uOffset;
        [FieldOffset(8)] public IntPtr cStr;
    }

    [ComImport]
    [Guid("000214E6-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        /// <summary>
        /// Listed in full vtable order so that GetDisplayNameOf lands on its native slot.
        /// </summary>
        [PreserveSig] int ParseDisplayName(IntPtr hwnd, IntPtr pbc,
            [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
            out uint pchEaten, out IntPtr ppidl, ref uint pdwAttributes);
        [PreserveSig] int EnumObjects(IntPtr hwnd, uint grfFlags, out IntPtr ppenumIDList);
        [PreserveSig] int BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        [PreserveSig] int BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        [PreserveSig] int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);
        [PreserveSig] int CreateViewObject(IntPtr hwndOwner, ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        [PreserveSig] int GetAttributesOf(uint cidl, IntPtr apidl, ref uint rgfInOut);
        [PreserveSig] int GetUIObjectOf(IntPtr hwndOwner, uint cidl, IntPtr apidl, ref Guid riid,
            IntPtr rgfReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        [PreserveSig] int GetDisplayNameOf(IntPtr pidl, uint uFlags, out STRRET pName);
        [PreserveSig] int SetNameOf(IntPtr hwnd, IntPtr pidl,
            [MarshalAs(UnmanagedType.LPWStr)] string pszName, uint uFlags, out IntPtr ppidlOut);
    }

    [ComImport]
    [Guid("1AC3D9F0-175C-11d1-95BE-00609797EA4F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFolder2
    {
        /// <summary>
        /// GetCurFolder is the only member called. It hands back the folder's absolute PIDL, which
        /// the caller frees with ILFree.
        /// </summary>
        [PreserveSig] int GetClassID(out Guid pClassID);
        [PreserveSig] int Initialize(IntPtr pidl);
        [PreserveSig] int GetCurFolder(out IntPtr ppidl);
    }

    #endregion

    /// <summary>
    /// These are static fields, not constants, because Guid can't be const. The methods copy them
    /// to locals before passing them by ref.
    /// </summary>
    private static Guid SID_STopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
    private static Guid IID_IShellBrowser = new("000214E2-0000-0000-C000-000000000046");
    private static Guid IID_IShellFolder = new("000214E6-0000-0000-C000-000000000046");

    /// <summary>
    /// Converts a STRRET into the caller's buffer, with cchBuf set to the buffer's capacity.
    /// Passing the item PIDL lets it resolve the offset form of the union.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrRetToBuf(ref STRRET pstr, IntPtr pidl,
        StringBuilder pszBuf, uint cchBuf);

    /// <summary>
    /// Gets an absolute PIDL for a shell object, used when IPersistFolder2 yields none. The caller
    /// owns the result and frees it with ILFree.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetIDListFromObject(
        [MarshalAs(UnmanagedType.IUnknown)] object punk, out IntPtr ppidl);

    /// <summary>
    /// Joins an absolute folder PIDL and a relative item PIDL into a new allocation. Neither input
    /// is consumed, so both are still freed separately.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern IntPtr ILCombine(IntPtr pidlAbsolute, IntPtr pidlRelative);

    /// <summary>
    /// Frees PIDLs from ILCombine, GetCurFolder and SHGetIDListFromObject. Item PIDLs from
    /// IFolderView.Item are freed with Marshal.FreeCoTaskMem instead.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void ILFree(IntPtr pidl);

    /// <summary>
    /// Size in bytes of a PIDL including its terminator, used to size the managed copy.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern uint ILGetSize(IntPtr pidl);

    /// <summary>
    /// SVGIO_ALLVIEW selects all items in the view. SHGDN_FORPARSING asks for parsing names (full
    /// paths for file-system items), and SHGDN_INFOLDER for names relative to the folder.
    /// </summary>
    private const uint SVGIO_ALLVIEW = 2;
    private const uint SHGDN_FORPARSING = 0x8000;
    private const uint SHGDN_INFOLDER = 0x0001;
}
