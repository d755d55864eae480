// Working stand-in for the unserved SharpVectors package: the options a FileSvgReader is made with.
using SharpVectors.Dom;

namespace SharpVectors.Renderers.Wpf;

public class WpfDrawingSettings
{
    public bool IncludeRuntime { get; set; }

    public bool TextAsGeometry { get; set; }

    public ExternalResourcesAccessModes ExternalResourcesAccessMode { get; set; }
}
