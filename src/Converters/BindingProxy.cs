/*
 * Holds any object in its Data dependency property; because it is a Freezable, it can be declared
 * in resources and still take bindings, so other bindings can read Data through it.
 */
using System.Windows;

namespace Ember.Converters;

[System.Windows.Markup.MarkupExtensionReturnType(typeof(BindingProxy))]
public class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(
            nameof(Data),
            typeof(object),
            typeof(BindingProxy),
            new PropertyMetadata(null));

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Freezable calls this to make the new instance when cloning.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new BindingProxy();
    }
}
