using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace ZensaRia.Models;

/// <summary>
/// One application of the software catalogue, with its selection and installation state.
/// </summary>
public sealed class Software : INotifyPropertyChanged
{
    /// <summary>
    /// One token of letters, digits, '.', '-', '_' and '+', with at least one dot between other
    /// characters. The first character may not be '-', so winget cannot read the id as an option.
    /// </summary>
    private static readonly Regex WingetPackageIdPattern =
        new(@"^[A-Za-z0-9_+][A-Za-z0-9_+\-]*(\.[A-Za-z0-9_+\-]+)+$", RegexOptions.CultureInvariant);

    private bool _isSelected;
    private bool _isInstalled;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Display name, also used by saved selection lists.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Category matched by the category filter buttons.</summary>
    public string Category { get; init; } = string.Empty;

    /// <summary>Exact winget package id used for installation.</summary>
    public string WingetPackageId { get; init; } = string.Empty;

    /// <summary>Whether the id can be handed to winget as a single exact package id.</summary>
    public bool HasValidWingetPackageId => WingetPackageIdPattern.IsMatch(WingetPackageId);

    /// <summary>Whether the application is ticked for installation.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>Whether winget reports the application as installed.</summary>
    public bool IsInstalled
    {
        get => _isInstalled;
        set => SetField(ref _isInstalled, value);
    }

    private void SetField(ref bool field, bool value, [CallerMemberName] string? propertyName = null)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
