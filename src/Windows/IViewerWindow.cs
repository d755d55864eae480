/*
 * Surface of a viewer window: size, position and state getters, the Dispatcher for reaching its UI
 * thread, and calls to show, activate, open files or close.
 */
using System.Windows;
using System.Windows.Threading;

namespace Ember.Windows;

public interface IViewerWindow
{
    bool HasLoadedImage { get; }
    bool Topmost { get; }
    WindowState WindowState { get; }
    double Width { get; }
    double Height { get; }
    double Left { get; }
    double Top { get; }
    Rect RestoreBounds { get; }
    Dispatcher Dispatcher { get; }

    void Show();
    bool Activate();
    void HandleIncomingFile(string filePath);
    void HandleMultiFileArgs(string[] files);
    void CleanupAndClose();
}
