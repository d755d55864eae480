/*
 * Holds init-only descriptions of how a decoded image's pixels reached the screen, for
 * diagnostics; a RasterLoadResult can carry one instance alongside its bitmap.
 */
namespace Ember.Models
{
    // Diagnostic-only view of the pixel path actually taken by the current renderer.
    public sealed class ColorPipelineDebugInfo
    {
        public string Decoder { get; init; } = string.Empty;
        public string PathSummary { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to the text "Unknown" rather than an empty string like the other string
        /// properties, so an unset color space still displays a value.
        /// </summary>
        public string OutputColorSpace { get; init; } = "Unknown";
        public bool OutputIsSrgb { get; init; }
        public bool HasEmbeddedColorProfile { get; init; }
        public bool UsesWpfEmbeddedColorManagement { get; init; }
        public bool UsesManualSrgbConversion { get; init; }
        public bool UsesHdrToneMapping { get; init; }
        public string? EmbeddedColorProfileSummary { get; init; }
        public string? Notes { get; init; }
    }
}
