using Avalonia.Controls;
using Avalonia.LogicalTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaltaVio.Core;

namespace TaltaVio.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
}
