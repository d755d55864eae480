/*
 * Defines two backdrop modes with fixed numeric values 0 and 1.
 */
namespace Ember.Models;

public enum BackdropMode
{
    TrueTransparency = 0,

    Snapshot = 1,
}
