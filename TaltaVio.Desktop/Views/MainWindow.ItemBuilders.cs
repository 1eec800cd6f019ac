/*
 * Builds list item templates in code, each a TextBlock or panel whose text binds by property name
 * to the item serving as data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace TaltaVio.Desktop.Views;

public partial class MainWindow : Window
{
    private static Control BuildSummaryItem()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Summary")
        };
    }

    /// <summary>
    /// Stacks three bound lines: a semi-bold Name, a small FilePath cut with an ellipsis past 420
    /// pixels so long paths keep the panel width bounded, and a Status line in its own colour.
    /// </summary>
    private static Control BuildDetailItem()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(2, 5, 2, 5)
        };

        panel.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("Name")
        });

        panel.Children.Add(new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF596A67)),
            [!TextBlock.TextProperty] = new Binding("FilePath"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 420
        });

        panel.Children.Add(new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF1D6F5F)),
            [!TextBlock.TextProperty] = new Binding("Status")
        });

        return panel;
    }
}
