namespace ZensaRia.Models;

/// <summary>
/// A named group of winget packages that ProfileCatalog offers for selection in one click.
/// </summary>
public sealed class InstallationProfile
{
    /// <summary>Identifier used by the profile buttons' Tag.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Display name of the profile.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Short description of what the profile installs.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Winget package ids that the profile selects.</summary>
    public IReadOnlyList<string> PackageIds { get; init; } = Array.Empty<string>();
}
