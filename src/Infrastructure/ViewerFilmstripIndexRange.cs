/*
 * Start and End pair of filmstrip item indexes; Invalid is (-1, -1), and IsValid needs Start >= 0
 * and End >= Start.
 */
namespace Ember.Infrastructure;

internal readonly record struct ViewerFilmstripIndexRange(int Start, int End)
{
    public static ViewerFilmstripIndexRange Invalid => new(-1, -1);

    public bool IsValid => Start >= 0 && End >= Start;
}
