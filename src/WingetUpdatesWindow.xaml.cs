using System.Windows;
using ZensaRia.Models;

namespace ZensaRia;

/// <summary>
/// Lets the user choose which winget updates to install. Every update starts ticked.
/// </summary>
public partial class WingetUpdatesWindow : Window
{
    private readonly IReadOnlyList<WingetPackageUpdate> _updates;

    public WingetUpdatesWindow(IReadOnlyList<WingetPackageUpdate> updates)
    {
        InitializeComponent();
        _updates = updates;
        SetSelection(true);
        UpdatesList.ItemsSource = _updates;
    }

    /// <summary>The ticked updates in list order, set when "Install selected" closes the window.</summary>
    public IReadOnlyList<WingetPackageUpdate> SelectedUpdates { get; private set; } = Array.Empty<WingetPackageUpdate>();

    private void SelectAll_Click(object sender, RoutedEventArgs e) => SetSelection(true);

    private void Clear_Click(object sender, RoutedEventArgs e) => SetSelection(false);

    private void InstallSelected_Click(object sender, RoutedEventArgs e)
    {
        SelectedUpdates = _updates.Where(update => update.IsSelected).ToList();
        // With nothing ticked the window stays open, so the caller never gets an empty list.
        if (SelectedUpdates.Count > 0)
        {
            DialogResult = true;
        }
    }

    private void SetSelection(bool isSelected)
    {
        foreach (var update in _updates)
        {
            update.IsSelected = isSelected;
        }
    }
}
