using System.ComponentModel;

namespace ZensaRia.Models;

/// <summary>
/// A package row of a winget table: an available update, or an installed package.
/// </summary>
public sealed class WingetPackageUpdate : INotifyPropertyChanged
{
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Package name as winget shows it.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Exact winget package id.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Version currently installed.</summary>
    public string InstalledVersion { get; init; } = string.Empty;

    /// <summary>Version that winget can install.</summary>
    public string AvailableVersion { get; init; } = string.Empty;

    /// <summary>Whether the update is ticked in the updates window.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
