namespace ZensaRia.Services;

/// <summary>
/// Applications offered on the installation tab.
///
/// Every package that ProfileCatalog names is listed, with at least one application for each
/// category filter button.
/// </summary>
public static class SoftwareCatalog
{
    /// <summary>
    /// Immutable mapping between winget package identifiers and the application's name and
    /// category.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Name, string Category)> All { get; } =
        new Dictionary<string, (string Name, string Category)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Google.Chrome"] = ("Google Chrome", "Browsers"),
            ["Discord.Discord"] = ("Discord", "Communication"),
            ["VideoLAN.VLC"] = ("VLC media player", "Multimedia"),
            ["TheDocumentFoundation.LibreOffice"] = ("LibreOffice", "Office"),
            ["Microsoft.VisualStudioCode"] = ("Visual Studio Code", "Development"),
            ["Git.Git"] = ("Git", "Development"),
            ["Notepad++.Notepad++"] = ("Notepad++", "Development"),
            ["7zip.7zip"] = ("7-Zip", "Utilities"),
            ["CPUID.CPU-Z"] = ("CPU-Z", "Utilities"),
            ["voidtools.Everything"] = ("Everything", "Utilities"),
            ["TeamViewer.TeamViewer"] = ("TeamViewer", "Utilities"),
            ["Malwarebytes.Malwarebytes"] = ("Malwarebytes", "Security"),
            ["Valve.Steam"] = ("Steam", "Gaming")
        };
}
