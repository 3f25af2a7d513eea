/*
 * Checks MainViewModel's catalogue loading and selection, the consistency of the software and
 * profile catalogues, the winget id rule, and how LocalizationService switches language. The view
 * model tests call LoadDataAsync first, which fills Softwares from SoftwareCatalog; they expect
 * winget to be unavailable, so nothing starts out installed.
 */
using ZensaRia.Models;
using ZensaRia.Services;
using ZensaRia.ViewModels;

namespace ZensaRia.Tests;

public sealed class CatalogueTests
{
    [Fact]
    public async Task LoadDataFillsTheCatalogueWithoutWinget()
    {
        var viewModel = new MainViewModel();

        await viewModel.LoadDataAsync();

        Assert.Equal(SoftwareCatalog.All.Count, viewModel.Softwares.Count);
        // Without winget, the catch in LoadDataAsync swallows the failure, so no entry is marked
        // installed.
        Assert.DoesNotContain(viewModel.Softwares, software => software.IsInstalled);
    }

    [Fact]
    public async Task ProfileTicksItsPackagesThatAreNotInstalled()
    {
        var viewModel = new MainViewModel();
        await viewModel.LoadDataAsync();
        var chrome = viewModel.Softwares.Single(software => software.WingetPackageId == "Google.Chrome");
        chrome.IsInstalled = true;
        // Git is ticked by hand to show that ApplyProfile clears ticks outside the profile,
        // because it reassigns every entry.
        viewModel.Softwares.Single(software => software.WingetPackageId == "Git.Git").IsSelected = true;

        Assert.True(viewModel.ApplyProfile("Essentials"));

        var selected = viewModel.Softwares.Where(software => software.IsSelected).Select(software => software.WingetPackageId);
        // Order() is needed because the selection follows catalogue order, not profile order.
        Assert.Equal(new[] { "7zip.7zip", "Notepad++.Notepad++", "VideoLAN.VLC" }, selected.Order());

        // An unknown profile returns false and leaves the three ticks untouched.
        Assert.False(viewModel.ApplyProfile("office"));
        Assert.Equal(3, viewModel.Softwares.Count(software => software.IsSelected));

        viewModel.SelectAll();
        Assert.False(chrome.IsSelected);
        // SelectAll ticks everything not installed, so only Chrome is left out: Count - 1.
        Assert.Equal(viewModel.Softwares.Count - 1, viewModel.Softwares.Count(software => software.IsSelected));
    }

    [Fact]
    public void EveryProfilePackageIsInTheCatalogueAndEveryIdIsValid()
    {
        var profileIds = ProfileCatalog.All.Values.SelectMany(profile => profile.PackageIds);

        Assert.All(profileIds, id => Assert.True(SoftwareCatalog.All.ContainsKey(id), id));
        Assert.All(SoftwareCatalog.All.Keys, id => Assert.True(new Software { WingetPackageId = id }.HasValidWingetPackageId, id));
    }

    [Fact]
    public void WingetIdWithSpaceOrLeadingDashIsRefused()
    {
        Assert.False(new Software { WingetPackageId = "Google Chrome.Stable" }.HasValidWingetPackageId);
        Assert.False(new Software { WingetPackageId = "-Google.Chrome" }.HasValidWingetPackageId);
    }

    [Fact]
    public void LocalizationSwitchesLanguageIgnoresUnknownOnesAndShowsMissingKeys()
    {
        var localization = new LocalizationService();
        var changes = 0;
        localization.PropertyChanged += (_, _) => changes++;

        // Upper-case "EN" is accepted; the unsupported "de" is then ignored, so only one change
        // event fires.
        localization.SetLanguage("EN");
        Assert.Equal("System ready", localization["SystemReady"]);

        localization.SetLanguage("de");
        Assert.Equal("System ready", localization["SystemReady"]);
        Assert.Equal(1, changes);

        // A missing key comes back as the key itself.
        Assert.Equal("NoSuchKey", localization["NoSuchKey"]);
    }
}
