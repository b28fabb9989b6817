using System.Windows;
using System.Windows.Controls;

namespace Shared.Wpf.AttachedProperties;

public static class DataGridExtensions
{
    public static readonly DependencyProperty IsRequiredProperty =
            DependencyProperty.RegisterAttached(
        "IsRequired",
        typeof(bool),
        typeof(DataGridExtensions),
        new PropertyMetadata(false)
        );

    public static void SetIsRequired(DependencyObject obj, bool value)
    {
        obj.SetValue(IsRequiredProperty, value);
    }

    public static bool GetIsRequired(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsRequiredProperty);
    }
}
