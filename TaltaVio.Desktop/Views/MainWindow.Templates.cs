/*
 * Builds, in code, the row templates and the wrapping items panel used by the window's lists and
 * option boxes. Each data template is a shared static factory that the list runs once per item, so
 * every row gets its own new controls. Text, labels and check state bind by property name against
 * the row's data context, so any item type that exposes names such as Title, Name, Label or
 * IsChecked fits. The checkbox binding uses the property's default two-way mode, so clicks are
 * written back to the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TaltaVio.Desktop.Views;

public partial class MainWindow : Window
{
    // Item templates for the lists in the window layout.

    // Two-line row (title + subtitle) with a detail column on the right.
    private static readonly FuncDataTemplate<object> TrackRowTemplate = new((_, _) =>
    {
        // The star column takes the width left over after the Auto column sizes itself to the
        // detail text, so the detail keeps its natural width on the right.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4, 8),
        };

        // Vertical stack in column 0 that holds the title line above the subtitle line.
        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("Title"),
        });
        // The hex string is read as ARGB, so the leading FF makes this secondary text colour fully
        // opaque.
        text.Children.Add(new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FF596A67")),
            [!TextBlock.TextProperty] = new Binding("Subtitle"),
        });
        grid.Children.Add(text);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Detail"),
        };
        // Grid children default to column 0, so without this call the detail would overlap the
        // title stack.
        Grid.SetColumn(detail, 1);
        grid.Children.Add(detail);

        return grid;
    });

    // Name + description stacked.
    private static readonly FuncDataTemplate<object> NameDescriptionTemplate = new((_, _) =>
    {
        var stack = new StackPanel { Margin = new Thickness(4, 8) };
        stack.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("Name"),
        });
        stack.Children.Add(new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FF596A67")),
            [!TextBlock.TextProperty] = new Binding("Description"),
        });
        return stack;
    });

    // Title, wrapped summary and a smaller wrapped detail line.
    private static readonly FuncDataTemplate<object> SummaryTemplate = new((_, _) =>
    {
        // Spacing adds 3 units between the three lines, on top of the 4 horizontal and 8 vertical
        // margin.
        var stack = new StackPanel { Margin = new Thickness(4, 8), Spacing = 3 };
        stack.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("Title"),
        });
        // Wrapping lets a long summary add lines and make the row taller instead of running past
        // the list width.
        stack.Children.Add(new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#FF596A67")),
            [!TextBlock.TextProperty] = new Binding("Summary"),
            TextWrapping = TextWrapping.Wrap,
        });
        // A smaller font size and its own colour set the detail apart from the summary above it.
        stack.Children.Add(new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#FF70807D")),
            [!TextBlock.TextProperty] = new Binding("Detail"),
            TextWrapping = TextWrapping.Wrap,
        });
        return stack;
    });

    // Name only.
    private static readonly FuncDataTemplate<object> NameTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
        });

    // Horizontal wrapping panel for option lists.
    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() =>
        new WrapPanel { Orientation = Orientation.Horizontal });

    // Checkbox option: label as content, checked state bound.
    private static readonly FuncDataTemplate<object> OptionCheckBoxTemplate = new((_, _) =>
        new CheckBox
        {
            Margin = new Thickness(0, 0, 12, 6),
            [!ContentControl.ContentProperty] = new Binding("Label"),
            [!CheckBox.IsCheckedProperty] = new Binding("IsChecked"),
        });

    // Plain text line.
    private static readonly FuncDataTemplate<object> TextTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Text"),
        });
}
