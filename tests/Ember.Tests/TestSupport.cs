using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

// The services keep their files at the static AppPaths locations (settings, recent files, the
// setup flag), so tests that touch them must not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ember.Tests;

internal static class TestSupport
{
    /// <summary>
    /// AppPaths is rooted at LocalApplicationData, which follows XDG_DATA_HOME on Linux; pointing it
    /// at a temp folder before any AppPaths use keeps the tests off the real profile.
    /// The WPF build stamps Ember.dll with PresentationCore's AssemblyAssociatedContentFile
    /// attribute, so reading any assembly attribute (AppVersionInfo) needs that type to resolve;
    /// without WPF here, an empty stand-in type answers for it.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempDir());
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            if (new AssemblyName(e.Name).Name != "PresentationCore")
                return null;
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PresentationCore"), AssemblyBuilderAccess.Run);
            assembly.DefineDynamicModule("PresentationCore")
                .DefineType("System.Windows.Resources.AssemblyAssociatedContentFileAttribute", TypeAttributes.Public, typeof(Attribute))
                .CreateType();
            return assembly;
        };
    }

    internal static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ember-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
