/*
 * Resolution modes fixed to numbers 0 to 3, with Preview as the default value.
 */
namespace Ember.Models;

public enum RasterResolutionMode
{
    Preview = 0,
    Level = 1,
    Native = 2,
    Tiled = 3
}
