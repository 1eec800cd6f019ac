/*
 * Represents one audio file in a batch with a fixed source path and name, plus observable status
 * and destination path for UI binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaltaVio.Desktop.ViewModels;

public partial class BatchAudioItem(string sourcePath) : ObservableObject
{
    public string SourcePath { get; } = sourcePath;
    public string FileName { get; } = Path.GetFileName(sourcePath);
    [ObservableProperty] private string _status = "Aguardando tratamento";
    [ObservableProperty] private string? _destinationPath;
}
