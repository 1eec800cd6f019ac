/*
 * Sets up the main window and then attaches the class's static row templates and wrapping panel to
 * its lists and combo boxes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace TaltaVio.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // This must run first, because it loads the layout and fills the named control fields that
        // the following lines assign to.
        InitializeComponent();
        // The code templates serve the lists whose rows carry the names they bind.
        NationalHolidayList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSummaryItem());
        HolidayDayItemList.ItemTemplate = SummaryTemplate;
        DayOptionList.ItemsPanel = WrapItemsPanel;
        ScheduleRecurrenceBox.ItemTemplate = NameTemplate;
        HolidayRecurrenceBox.ItemTemplate = NameTemplate;
        HolidayPresetBox.ItemTemplate = NameTemplate;
        AudioDeviceBox.ItemTemplate = NameTemplate;
    }
}
