using Avalonia.Controls;

namespace TaltaVio.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the paired XAML layout; without it the window stays empty.
        InitializeComponent();
    }
}
