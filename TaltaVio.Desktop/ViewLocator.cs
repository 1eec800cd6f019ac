/*
 * Avalonia data template that maps view models to views by naming convention. Match accepts any
 * ViewModelBase, and Build derives a view type name and creates it through reflection.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TaltaVio.Desktop.ViewModels;

namespace TaltaVio.Desktop;

[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{

    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        
        // Every "ViewModel" in the full name is replaced, the namespace included. For example,
        // TaltaVio.Desktop.ViewModels.MainViewModel becomes TaltaVio.Desktop.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Type.GetType with a plain full name searches only the calling assembly and the core
        // library, so the view must live in this assembly; otherwise the placeholder text is
        // returned.
        var type = Type.GetType(name);

        if (type != null)
        {
            // The view type needs a public parameterless constructor.
            return (Control)Activator.CreateInstance(type)!;
        }
        
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
