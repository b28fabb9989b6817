/*
 * Builds a DataGridTemplateColumn whose cells show a bound value as centred text inside a padded,
 * rounded Border. CreateColumn creates the text binding with StringFormat, copies the header,
 * width and sort settings, and asks CreateCellTemplate for the template. Background is a per-row
 * binding path, while Foreground and FontWeight are literal strings parsed once when the template
 * is built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Shared.Wpf.Common;

/// <summary>
/// A column model for displaying a text within a "badge" (colored rounded rectangle).
/// </summary>
public class BadgeDataGridColumnModel : DataGridColumnModel
{
    /// <summary>
    /// A property path on the row item, used for the badge text.
    /// </summary>
    public required string Binding { get; init; }
    public string StringFormat { get; init; } = string.Empty;
    /// <summary>
    /// A binding path on the row item rather than a colour value. When it is blank, every badge is
    /// red.
    /// </summary>
    public string Background { get; init; } = string.Empty;
    /// <summary>
    /// A colour string such as "White" or "#FF336699", parsed by ColorConverter. A string that
    /// cannot be parsed makes building the template throw.
    /// </summary>
    public string Foreground { get; init; } = string.Empty;
    public string FontWeight { get; set; } = string.Empty;

    /// <summary>
    /// With the defaults, a badge has radius 10, padding of 8 horizontally and 2 vertically, and
    /// width of at least 20.
    /// </summary>
    public CornerRadius CornerRadius { get; set; } = new(10);

    public Thickness Padding { get; set; } = new(
        left: 8,
        top: 2,
        right: 8,
        bottom: 2);

    public double MinWidth { get; set; } = 20;

    public override DataGridColumn CreateColumn()
    {
        var binding = new Binding(Binding)
        {
            StringFormat = StringFormat
        };

        return new DataGridTemplateColumn
        {
            Header = Header,
            Width = ConvertToDataGridLength(Width),
            CanUserSort = IsSortable,
            SortMemberPath = SortMemberPath,
            CellTemplate = CreateCellTemplate(binding)
        };
    }

    private DataTemplate CreateCellTemplate(Binding binding)
    {
        // Values set on the factories apply to every cell instance created from the template.
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.PaddingProperty, Padding);
        borderFactory.SetValue(Border.CornerRadiusProperty, CornerRadius);
        borderFactory.SetValue(FrameworkElement.MinWidthProperty, MinWidth);
        // Centring keeps the Border from stretching across the cell, so the badge is as wide as
        // its text but never narrower than MinWidth.
        borderFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        borderFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        if (!string.IsNullOrWhiteSpace(Background))
        {
            var background = new Binding(Background);
            borderFactory.SetBinding(Border.BackgroundProperty, background);
        }
        else
        {
            // Default background color if none is provided
            borderFactory.SetValue(Border.BackgroundProperty, Brushes.Red);
        }

        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetBinding(TextBlock.TextProperty, binding);
        textFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        textFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        if (!string.IsNullOrWhiteSpace(Foreground))
        {
            var foreground = (Color)ColorConverter.ConvertFromString(Foreground)!;
            textFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(foreground));
        }

        if (!string.IsNullOrWhiteSpace(FontWeight))
        {
            var fontWeightConverter = new FontWeightConverter();
            // Accepts names such as "Bold" or "SemiBold", parsed once for all cells.
            var fontWeight = (FontWeight)fontWeightConverter.ConvertFromString(FontWeight)!;
            textFactory.SetValue(TextBlock.FontWeightProperty, fontWeight);
        }

        borderFactory.AppendChild(textFactory);

        return new DataTemplate
        {
            VisualTree = borderFactory
        };
    }
}
