using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using ZensaRia.Models;
using ZensaRia.Services;

namespace ZensaRia.ViewModels;

/// <summary>
/// State of the installation tab: the software catalogue, the category filter and the action
/// bar's status and progress.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly WingetUpdateService _wingetService = new();
    private string _status = LocalizationService.Instance["SystemReady"];
    private int _progress;
    private string _activeCategory = "All";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The whole catalogue; the category filter only hides entries from the view.</summary>
    public ObservableCollection<Software> Softwares { get; } = new();

    /// <summary>Status text of the action bar.</summary>
    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Installation progress in percent.</summary>
    public int Progress
    {
        get => _progress;
        set
        {
            _progress = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// "All", or the category shown. The filter is set on the default view of Softwares, so
    /// software ticked in a hidden category stays selected and is still installed.
    /// </summary>
    public string ActiveCategory
    {
        get => _activeCategory;
        set
        {
            _activeCategory = value;
            CollectionViewSource.GetDefaultView(Softwares).Filter = value == "All"
                ? null
                : item => item is Software software && software.Category == value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Fills Softwares from the catalogue and marks what one <c>winget list</c> run shows as
    /// installed. Where winget is missing or fails, nothing is marked.
    /// </summary>
    public async Task LoadDataAsync()
    {
        Softwares.Clear();
        foreach (var (id, entry) in SoftwareCatalog.All)
        {
            Softwares.Add(new Software { Name = entry.Name, Category = entry.Category, WingetPackageId = id });
        }

        try
        {
            var installed = await _wingetService.GetInstalledPackageIdsAsync(_ => { });
            foreach (var software in Softwares)
            {
                software.IsInstalled = installed.Contains(software.WingetPackageId);
            }
        }
        catch (Exception)
        {
            // Window_Loaded does not catch: without winget the catalogue is shown unmarked.
        }
    }

    /// <summary>Ticks every application that is not installed yet.</summary>
    public void SelectAll()
    {
        foreach (var software in Softwares)
        {
            software.IsSelected = !software.IsInstalled;
        }

        NotifySelectionChanged();
    }

    /// <summary>Unticks every application.</summary>
    public void DeselectAll()
    {
        foreach (var software in Softwares)
        {
            software.IsSelected = false;
        }

        NotifySelectionChanged();
    }

    /// <summary>
    /// Ticks exactly the profile's packages that are not installed. Returns false, changing
    /// nothing, for an unknown profile.
    /// </summary>
    public bool ApplyProfile(string profileId)
    {
        if (!ProfileCatalog.All.TryGetValue(profileId, out var profile))
        {
            return false;
        }

        var packageIds = profile.PackageIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var software in Softwares)
        {
            software.IsSelected = packageIds.Contains(software.WingetPackageId) && !software.IsInstalled;
        }

        NotifySelectionChanged();
        return true;
    }

    /// <summary>Tells bindings on the list that the selection of its items changed.</summary>
    public void NotifySelectionChanged() => OnPropertyChanged(nameof(Softwares));

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
