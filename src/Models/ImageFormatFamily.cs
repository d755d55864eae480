/*
 * Groups formats into families numbered from zero, so Unknown is the default value.
 */
namespace Ember.Models;

public enum ImageFormatFamily
{
    Unknown,
    Svg,
    Raw,
    VipsStatic,
    Heif,
    MagickStatic,
    Pdf,
    Animated
}
