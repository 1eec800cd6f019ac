/*
 * Option types for schedule pickers: a fixed recurrence choice of minutes and name, and a weekday
 * whose IsSelected change is observable.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaltaVio.Desktop.ViewModels;

public sealed record RecurrenceOption(int Minutes, string Name);

public partial class DayOption : ObservableObject
{
    public DayOption(DayOfWeek value, string name)
    {
        Value = value;
        Name = name;
    }

    public DayOfWeek Value { get; }
    public string Name { get; }

    [ObservableProperty]
    private bool _isSelected;
}
