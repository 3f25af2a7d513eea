/*
 * Holds every interface string for two languages in one static, nested dictionary, and serves them
 * through the indexer of a single shared instance. The outer dictionary is keyed by language code
 * and ignores case. Each inner dictionary uses the default comparer, so translation keys must
 * match exactly, and an unknown key is returned as-is. The active language is kept in one instance
 * field that starts as "fr". SetLanguage changes that field and then raises PropertyChanged with
 * the indexer name, so bound indexer lookups read again. Format fetches a template through the
 * same indexer and fills its placeholders using the thread's current culture, not the selected
 * language, so "{0:F1}" with 12.34 gives "12.3" or "12,3" depending on that culture.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ZensaRia.Services;

/// <summary>
/// Centralized localization service.
/// 
/// This service contains every user-visible string displayed by the UI.
/// To remain consistent with the existing application architecture, all
/// translatable text is stored in one dictionary per language.
/// 
/// Goal:
/// - Keep localized strings centralized.
/// - Avoid hardcoded text throughout the application.
/// - Make future language additions easier.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// All short localized interface strings known by ZensaRia.
    /// 
    /// The outer dictionary contains one entry per supported language.
    /// The inner read-only dictionary contains every translation key. If a key
    /// is missing, the indexer returns the original key so the UI remains
    /// functional while exposing missing translations during development.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Translations =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = new Dictionary<string, string>
            {
                // Main navigation, application identity and productivity presets.
                ["Maintenance"] = "🛠  MAINTENANCE",
                ["StartupLoading"] = "Preparing your toolbox…",
                ["Settings"] = "⚙  SETTINGS",
                ["ApplicationSettings"] = "Application Settings",
                ["Language"] = "Language",
                ["Appearance"] = "Appearance",
                ["About"] = "About",
                ["LanguageDescription"] = "Choose the display language",
                ["AppearanceDescription"] = "Choose the application theme",
                ["French"] = "French",
                ["English"] = "English",
                ["LightTheme"] = "Light",
                ["DarkTheme"] = "Dark",
                ["OceanTheme"] = "Ocean",
                ["VioletTheme"] = "Violet",
                ["NordTheme"] = "Nord",
                ["DraculaTheme"] = "Dracula",
                ["SolarizedTheme"] = "Solarized",
                ["CyberpunkTheme"] = "Cyberpunk",
                ["OpenWindowsThemes"] = "Windows themes",
                ["WindowsPersonalization"] = "Windows personalization",
                ["WindowsPersonalizationDescription"] = "Open the official Windows appearance settings",
                ["OpenHealthDashboard"] = "Open dashboard",
                ["DataLocation"] = "Data location",
                ["OpenDataFolder"] = "Open data folder",
                ["Version"] = "Version",
                ["InstallationFolder"] = "Installation folder",
                ["InstallationFolderDescription"] = "Open the folder containing this installed version",
                ["OpenInstallationFolder"] = "Open installation folder",
                ["JalvaliaWebsite"] = "Jalvalia website",
                ["JalvaliaWebsiteDescription"] = "Visit Jalvalia online",
                ["OpenWebsite"] = "Open website",
                ["UpdateServer"] = "Application update server",
                ["UpdateServerDescription"] = "HTTPS URL of the update.json manifest on your server",
                ["SaveUpdateServer"] = "Save server URL",
                ["CheckApplicationUpdate"] = "Check Jalvalia update",
                ["CheckApplicationUpdateDescription"] = "Check and securely download a newer ZensaRia version",
                ["ApplicationUpdate"] = "Application update",
                ["UpdateChecking"] = "Checking for ZensaRia updates.",
                ["UpdateUpToDate"] = "You already have the latest version ({0}).",
                ["UpdateAvailable"] = "Version {0} is available.\n\n{1}\n\nDownload it now?",
                ["UpdateDownloaded"] = "The update was downloaded and verified successfully. Close ZensaRia, then run the downloaded file.",
                ["UpdateCheckFailed"] = "Unable to check for updates: {0}",
                ["UpdateDownloadStarted"] = "Update download started.",
                ["UpdateResuming"] = "Update connection interrupted. Resuming download ({0}/{1}).",
                ["UpdateRestarting"] = "The partial update was rejected by the server. Restarting the download safely.",
                ["UpdateInstalling"] = "The update was verified. ZensaRia will now close, replace the previous version, and restart.",
                // Read-only computer health dashboard. None of these strings may
                // introduce cleanup, disk repair, driver or system modification wording.
                ["SystemHealth"] = "System Health",
                ["SystemHealthDescription"] = "Read-only overview of disk, memory, network, battery and uptime",
                ["HealthStatus"] = "Status",
                ["HealthDetails"] = "Details",
                ["HealthGenerated"] = "Last check: {0}",
                ["Refresh"] = "Refresh",
                ["Export"] = "Export",
                ["HealthExportTitle"] = "Export health report",
                ["HealthExportCompleted"] = "Health report saved to:\n{0}",
                ["Good"] = "Good",
                ["Attention"] = "Attention",
                ["Critical"] = "Critical",
                ["Unavailable"] = "Unavailable",
                ["WingetUpdates"] = "Winget updates",
                ["WingetSelectUpdates"] = "Select application updates",
                ["WingetNoUpdates"] = "No Winget application updates are available.",
                ["WingetSelectAll"] = "Select all",
                ["WingetClear"] = "Clear",
                ["WingetInstallSelected"] = "Install selected",
                ["WingetConfirmSelected"] = "Install {0} selected application update(s)?",
                ["WingetName"] = "Application",
                ["WingetInstalledVersion"] = "Installed",
                ["WingetAvailableVersion"] = "Available",
                ["HealthDisk"] = "System disk (C:)",
                ["HealthDiskUnavailable"] = "The system drive could not be read.",
                ["HealthDiskDetails"] = "{0:F1} GB free of {1:F1} GB ({2:F1}% free).",
                ["HealthMemory"] = "Memory",
                ["HealthMemoryUnavailable"] = "Physical memory information is unavailable.",
                ["HealthMemoryDetails"] = "{0:F1} GB available of {1:F1} GB ({2}% used).",
                ["HealthNetwork"] = "Network",
                ["HealthNetworkUnavailable"] = "No active network adapter was found.",
                ["HealthNetworkDetails"] = "Connected through {0}.",
                ["HealthBattery"] = "Battery",
                ["HealthBatteryUnavailable"] = "No battery was detected (desktop device or unavailable information).",
                ["HealthBatteryDetails"] = "{0}% remaining. {1}.",
                ["HealthOnBattery"] = "Running on battery",
                ["HealthOnAcPower"] = "Charging or connected to AC power",
                ["HealthUptime"] = "System uptime",
                ["HealthUptimeDetails"] = "{0} day(s), {1} hour(s) since the last restart.",
                ["Updates"] = "↻  UPDATES",
                ["Diagnostics"] = "⌁  DIAGNOSTICS",
                // Read-only Windows tools. These labels and messages must stay free
                // of cleanup, repair, update-installation or other system-change wording.
                ["UpdateHistory"] = "Windows Update History",
                ["UpdateHistoryDescription"] = "Review installed Windows updates",
                ["OpenHistory"] = "Open History",
                ["ReliabilityMonitor"] = "Reliability Monitor",
                ["ReliabilityMonitorDescription"] = "Review application and Windows stability",
                ["OpenMonitor"] = "Open Monitor",
                ["EventViewer"] = "Event Viewer",
                ["EventViewerDescription"] = "Inspect Windows system and application events",
                ["OpenEvents"] = "Open Events",
                ["TaskManager"] = "Task Manager",
                ["TaskManagerDescription"] = "Review running apps and resource usage",
                ["OpenTaskManager"] = "Open Task Manager",
                ["WindowsBackup"] = "Windows Backup",
                ["WindowsBackupDescription"] = "Open the official Windows backup settings",
                ["OpenBackup"] = "Open Backup",
                ["ArchiveImportantFolders"] = "Archive Important Folders",
                ["ArchiveImportantFoldersDescription"] = "Create one ZIP archive of Desktop, Documents, Pictures, Music, Videos and Downloads",
                ["CreateArchive"] = "Create Archive",
                ["ArchiveFolder"] = "Archive a Folder",
                ["ArchiveFolderDescription"] = "Choose any folder and create a ZIP archive without changing its files",
                ["ChooseFolder"] = "Choose Folder",
                ["ArchiveConfiguration"] = "Create file archive",
                ["ArchiveConfigurationDescription"] = "Choose the folders, archive name, destination and compression level. Game save locations are optional.",
                ["ArchiveName"] = "Archive name",
                ["ArchiveCompression"] = "Archive type",
                ["ArchiveFolders"] = "Folders to include",
                ["AddFolder"] = "Add folder",
                ["ChooseDestination"] = "Choose destination",
                ["DestinationNotSelected"] = "No destination selected",
                ["SelectFolderToArchive"] = "Select a folder to archive",
                ["SelectArchiveDestination"] = "Select the archive destination",
                ["ArchiveSelectAtLeastOneFolder"] = "Select at least one folder to include.",
                ["ArchiveNameOrDestinationInvalid"] = "Enter a valid archive name and destination.",
                ["ZipOptimized"] = "ZIP - optimized",
                ["ZipFast"] = "ZIP - fast",
                ["ZipNoCompression"] = "ZIP - no compression",
                ["TarArchive"] = "TAR - no compression",
                ["TarGZipArchive"] = "TAR.GZ - optimized",
                ["CreateRestorePoint"] = "Create Restore Point",
                ["CreateRestorePointDescription"] = "Create a reversible checkpoint before maintenance",
                ["CreatePoint"] = "Create Point",
                ["Backup"] = "Backup",
                ["DriverBackupTitle"] = "Backup Drivers",
                ["DriverBackupFolderTitle"] = "Select a folder for the driver backup",
                ["DriverBackupConfirmation"] = "Windows will export the third-party drivers currently stored in the Driver Store.\n\nDestination:\n{0}\n\nNo driver will be changed or removed. Continue?",
                ["DriverBackupStarted"] = "Driver backup started: {0}",
                ["DriverBackupCompleted"] = "Driver backup completed successfully.\n\nSaved to:\n{0}",
                ["DriverBackupFailed"] = "PnPUtil could not complete the driver backup (exit code {0}).\n\nCheck the logs for details.",
                // Main categories.
                ["Applications"] = "▣  APPLICATIONS",
                ["Drivers"] = "▤  DRIVERS",
                ["Cleaning"] = "♲  CLEANING",
                ["Optimization"] = "⚡  OPTIMIZATION",
                ["Security"] = "◈  SECURITY",
                ["Network"] = "⌁  NETWORK",
                ["System"] = "⚙  SYSTEM",
                ["Quick"] = "⚡  QUICK",

                // Main interface.
                ["SystemReady"] = "System ready",
                ["AppTitle"] = "Windows setup after installation",
                ["ApplicationList"] = "APPLICATIONS",
                ["SelectAll"] = "Select all",
                ["ClearSelection"] = "Clear",
                ["Categories"] = "CATEGORIES",
                ["Profiles"] = "PROFILES",
                ["Essentials"] = "Essentials",
                ["Developer"] = "Developer",
                ["Technician"] = "Technician",
                ["All"] = "All",
                ["Browsers"] = "Browsers",
                ["Multimedia"] = "Multimedia",
                ["Utilities"] = "Utilities",
                ["Development"] = "Development",
                ["Office"] = "Office",
                ["Communication"] = "Communication",
                ["Gaming"] = "Gaming",
                ["Selected"] = "Selected: {0}",
                ["ReadyToInstall"] = "READY TO INSTALL",
                ["Installed"] = "✓ INSTALLED",
                ["SaveList"] = "Save list",
                ["LoadList"] = "Load list",
                ["Install"] = "INSTALL",
                ["Cancel"] = "CANCEL",
                ["Exit"] = "EXIT"
            },
            ["fr"] = new Dictionary<string, string>
            {
                // Primary navigation, application identity and productivity presets.
                ["Maintenance"] = "🛠  MAINTENANCE",
                ["StartupLoading"] = "Préparation de votre toolbox…",
                ["Settings"] = "⚙  PARAMÈTRES",
                ["ApplicationSettings"] = "Paramètres de l’application",
                ["Language"] = "Langue",
                ["Appearance"] = "Apparence",
                ["About"] = "À propos",
                ["LanguageDescription"] = "Choisissez la langue d’affichage",
                ["AppearanceDescription"] = "Choisissez le thème de l’application",
                ["French"] = "Français",
                ["English"] = "Anglais",
                ["LightTheme"] = "Clair",
                ["DarkTheme"] = "Sombre",
                ["OceanTheme"] = "Océan",
                ["VioletTheme"] = "Violet",
                ["NordTheme"] = "Nord",
                ["DraculaTheme"] = "Dracula",
                ["SolarizedTheme"] = "Solarized",
                ["CyberpunkTheme"] = "Cyberpunk",
                ["OpenWindowsThemes"] = "Thèmes Windows",
                ["WindowsPersonalization"] = "Personnalisation Windows",
                ["WindowsPersonalizationDescription"] = "Ouvre les réglages d’apparence officiels de Windows",
                ["OpenHealthDashboard"] = "Ouvrir le tableau de bord",
                ["DataLocation"] = "Emplacement des données",
                ["OpenDataFolder"] = "Ouvrir le dossier de données",
                ["Version"] = "Version",
                ["InstallationFolder"] = "Dossier d’installation",
                ["InstallationFolderDescription"] = "Ouvre le dossier contenant cette version installée",
                ["OpenInstallationFolder"] = "Ouvrir le dossier d’installation",
                ["JalvaliaWebsite"] = "Site Jalvalia",
                ["JalvaliaWebsiteDescription"] = "Visiter Jalvalia en ligne",
                ["OpenWebsite"] = "Ouvrir le site",
                ["UpdateServer"] = "Serveur de mise à jour",
                ["UpdateServerDescription"] = "URL HTTPS du manifeste update.json sur votre serveur",
                ["SaveUpdateServer"] = "Enregistrer l’URL",
                ["CheckApplicationUpdate"] = "Vérifier une mise à jour Jalvalia",
                ["CheckApplicationUpdateDescription"] = "Vérifier et télécharger de manière sécurisée une nouvelle version de ZensaRia",
                ["ApplicationUpdate"] = "Mise à jour de l’application",
                ["UpdateChecking"] = "Recherche de mises à jour de ZensaRia.",
                ["UpdateUpToDate"] = "Vous utilisez déjà la dernière version ({0}).",
                ["UpdateAvailable"] = "La version {0} est disponible.\n\n{1}\n\nLa télécharger maintenant ?",
                ["UpdateDownloaded"] = "La mise à jour a été téléchargée et vérifiée. Fermez ZensaRia, puis lancez le fichier téléchargé.",
                ["UpdateCheckFailed"] = "Impossible de rechercher les mises à jour : {0}",
                ["UpdateDownloadStarted"] = "Téléchargement de la mise à jour démarré.",
                ["UpdateResuming"] = "Connexion interrompue. Reprise du téléchargement ({0}/{1}).",
                ["UpdateRestarting"] = "Le serveur a refusé le téléchargement partiel. Redémarrage sécurisé du téléchargement.",
                ["UpdateInstalling"] = "La mise à jour est vérifiée. ZensaRia va se fermer, remplacer la version précédente, puis redémarrer.",
                // Dashboard de santé de l’ordinateur, strictement en lecture seule.
                // Aucun libellé ne doit suggérer un nettoyage ou une modification système.
                ["SystemHealth"] = "Santé du système",
                ["SystemHealthDescription"] = "Vue en lecture seule du disque, de la mémoire, du réseau, de la batterie et du temps de fonctionnement",
                ["HealthStatus"] = "État",
                ["HealthDetails"] = "Détails",
                ["HealthGenerated"] = "Dernière vérification : {0}",
                ["Refresh"] = "Actualiser",
                ["Export"] = "Exporter",
                ["HealthExportTitle"] = "Exporter le rapport de santé",
                ["HealthExportCompleted"] = "Rapport de santé enregistré :\n{0}",
                ["Good"] = "Bon",
                ["Attention"] = "Attention",
                ["Critical"] = "Critique",
                ["Unavailable"] = "Indisponible",
                ["WingetUpdates"] = "Mises à jour Winget",
                ["WingetSelectUpdates"] = "Sélectionner les mises à jour d’applications",
                ["WingetNoUpdates"] = "Aucune mise à jour d’application Winget n’est disponible.",
                ["WingetSelectAll"] = "Tout sélectionner",
                ["WingetClear"] = "Effacer",
                ["WingetInstallSelected"] = "Installer la sélection",
                ["WingetConfirmSelected"] = "Installer les {0} mise(s) à jour sélectionnée(s) ?",
                ["WingetName"] = "Application",
                ["WingetInstalledVersion"] = "Installée",
                ["WingetAvailableVersion"] = "Disponible",
                ["HealthDisk"] = "Disque système (C:)",
                ["HealthDiskUnavailable"] = "Le disque système n’a pas pu être lu.",
                ["HealthDiskDetails"] = "{0:F1} Go libres sur {1:F1} Go ({2:F1}% libres).",
                ["HealthMemory"] = "Mémoire",
                ["HealthMemoryUnavailable"] = "Les informations de mémoire physique sont indisponibles.",
                ["HealthMemoryDetails"] = "{0:F1} Go disponibles sur {1:F1} Go ({2}% utilisés).",
                ["HealthNetwork"] = "Réseau",
                ["HealthNetworkUnavailable"] = "Aucun adaptateur réseau actif n’a été trouvé.",
                ["HealthNetworkDetails"] = "Connecté via {0}.",
                ["HealthBattery"] = "Batterie",
                ["HealthBatteryUnavailable"] = "Aucune batterie n’a été détectée (ordinateur fixe ou informations indisponibles).",
                ["HealthBatteryDetails"] = "{0}% restant. {1}.",
                ["HealthOnBattery"] = "Fonctionnement sur batterie",
                ["HealthOnAcPower"] = "En charge ou connecté au secteur",
                ["HealthUptime"] = "Temps de fonctionnement",
                ["HealthUptimeDetails"] = "{0} jour(s), {1} heure(s) depuis le dernier redémarrage.",
                ["Updates"] = "↻  MISES À JOUR",
                ["Diagnostics"] = "⌁  DIAGNOSTIC",
                // Outils Windows en lecture seule. Aucun texte ne doit évoquer
                // une réparation, une installation ou une modification du système.
                ["UpdateHistory"] = "Historique Windows Update",
                ["UpdateHistoryDescription"] = "Consulter les mises à jour Windows installées",
                ["OpenHistory"] = "Ouvrir l’historique",
                ["ReliabilityMonitor"] = "Moniteur de fiabilité",
                ["ReliabilityMonitorDescription"] = "Consulter la stabilité de Windows et des applications",
                ["OpenMonitor"] = "Ouvrir le moniteur",
                ["EventViewer"] = "Observateur d’événements",
                ["EventViewerDescription"] = "Consulter les événements système et des applications",
                ["OpenEvents"] = "Ouvrir les événements",
                ["TaskManager"] = "Gestionnaire des tâches",
                ["TaskManagerDescription"] = "Consulter les applications et les ressources utilisées",
                ["OpenTaskManager"] = "Ouvrir le gestionnaire",
                ["WindowsBackup"] = "Sauvegarde Windows",
                ["WindowsBackupDescription"] = "Ouvrir les réglages officiels de sauvegarde Windows",
                ["OpenBackup"] = "Ouvrir la sauvegarde",
                ["ArchiveImportantFolders"] = "Archiver les dossiers importants",
                ["ArchiveImportantFoldersDescription"] = "Créer une archive ZIP du Bureau, Documents, Images, Musique, Vidéos et Téléchargements",
                ["CreateArchive"] = "Créer l’archive",
                ["ArchiveFolder"] = "Archiver un dossier",
                ["ArchiveFolderDescription"] = "Choisir un dossier et créer une archive ZIP sans modifier ses fichiers",
                ["ChooseFolder"] = "Choisir le dossier",
                ["ArchiveConfiguration"] = "Créer une archive de fichiers",
                ["ArchiveConfigurationDescription"] = "Choisissez les dossiers, le nom, la destination et le niveau de compression. Les sauvegardes de jeux sont facultatives.",
                ["ArchiveName"] = "Nom de l’archive",
                ["ArchiveCompression"] = "Type d’archive",
                ["ArchiveFolders"] = "Dossiers à inclure",
                ["AddFolder"] = "Ajouter un dossier",
                ["ChooseDestination"] = "Choisir la destination",
                ["DestinationNotSelected"] = "Aucune destination sélectionnée",
                ["SelectFolderToArchive"] = "Sélectionnez un dossier à archiver",
                ["SelectArchiveDestination"] = "Sélectionnez la destination de l’archive",
                ["ArchiveSelectAtLeastOneFolder"] = "Sélectionnez au moins un dossier à inclure.",
                ["ArchiveNameOrDestinationInvalid"] = "Saisissez un nom d’archive et une destination valides.",
                ["ZipOptimized"] = "ZIP - optimisé",
                ["ZipFast"] = "ZIP - rapide",
                ["ZipNoCompression"] = "ZIP - sans compression",
                ["TarArchive"] = "TAR - sans compression",
                ["TarGZipArchive"] = "TAR.GZ - optimisé",
                ["CreateRestorePoint"] = "Créer un point de restauration",
                ["CreateRestorePointDescription"] = "Créer un point réversible avant une maintenance",
                ["CreatePoint"] = "Créer le point",
                ["Backup"] = "Sauvegarder",
                ["DriverBackupTitle"] = "Sauvegarde des pilotes",
                ["DriverBackupFolderTitle"] = "Choisissez un dossier pour la sauvegarde des pilotes",
                ["DriverBackupConfirmation"] = "Windows va exporter les pilotes tiers actuellement stockés dans le Driver Store.\n\nDestination :\n{0}\n\nAucun pilote ne sera modifié ni supprimé. Continuer ?",
                ["DriverBackupStarted"] = "Sauvegarde des pilotes démarrée : {0}",
                ["DriverBackupCompleted"] = "Sauvegarde des pilotes terminée.\n\nEmplacement :\n{0}",
                ["DriverBackupFailed"] = "PnPUtil n’a pas pu terminer la sauvegarde des pilotes (code de sortie {0}).\n\nConsultez les journaux pour plus de détails.",
                // Catégories principales.
                ["Applications"] = "▣  APPLICATIONS",
                ["Drivers"] = "▤  PILOTES",
                ["Cleaning"] = "♲  NETTOYAGE",
                ["Optimization"] = "⚡  OPTIMISATION",
                ["Security"] = "◈  SÉCURITÉ",
                ["Network"] = "⌁  RÉSEAU",
                ["System"] = "⚙  SYSTÈME",
                ["Quick"] = "⚡  RAPIDE",

                // Interface principale.
                ["SystemReady"] = "Système prêt",
                ["AppTitle"] = "Configuration Windows après installation",
                ["ApplicationList"] = "APPLICATIONS",
                ["SelectAll"] = "Tout sélectionner",
                ["ClearSelection"] = "Effacer",
                ["Categories"] = "CATÉGORIES",
                ["Profiles"] = "PROFILS",
                ["Essentials"] = "Essentiels",
                ["Developer"] = "Développeur",
                ["Technician"] = "Technicien",
                ["All"] = "Toutes",
                ["Browsers"] = "Navigateurs",
                ["Multimedia"] = "Multimédia",
                ["Utilities"] = "Utilitaires",
                ["Development"] = "Développement",
                ["Office"] = "Bureautique",
                ["Communication"] = "Communication",
                ["Gaming"] = "Jeux",
                ["Selected"] = "Sélection : {0}",
                ["ReadyToInstall"] = "PRÊT À INSTALLER",
                ["Installed"] = "✓ INSTALLÉ",
                ["SaveList"] = "Sauver la liste",
                ["LoadList"] = "Charger la liste",
                ["Install"] = "INSTALLER",
                ["Cancel"] = "ANNULER",
                ["Exit"] = "QUITTER"
            }
        };

    /// <summary>Shared singleton instance bound by XAML and used by code-behind.</summary>
    public static LocalizationService Instance { get; } = new();

    /// <summary>Raised when the active language changes so bindings refresh.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Current language code. French is the default value.</summary>
    private string _language = "fr";

    /// <summary>
    /// Returns the localized string for a translation key.
    /// Falls back to the key itself so missing translations remain visible while developing.
    /// </summary>
    public string this[string key] =>
        Translations[_language].TryGetValue(key, out var value)
            ? value
            : key;

    /// <summary>
    /// Changes the active language and notifies bindings to refresh only when the language
    /// is supported and actually changed. Unsupported languages leave the UI untouched.
    /// </summary>
    public void SetLanguage(string language)
    {
        // Lowercasing with the invariant culture makes "FR" or "Fr" become "fr", which matches how
        // codes are stored and keeps later comparisons with _language ordinal and exact. The outer
        // lookup would accept any casing anyway, but storing the normalized form keeps the indexer
        // and the equality check below consistent. A null argument throws NullReferenceException
        // here, before any state changes.
        var normalized = language.ToLower(CultureInfo.InvariantCulture);
        // Both conditions must hold before anything happens. An unsupported code such as "de" is
        // ignored silently with no event, so _language only ever holds a key that exists in
        // Translations and the indexer's outer lookup cannot throw. Asking again for the language
        // already active raises no event either, which avoids needless rebinding.
        if (Translations.ContainsKey(normalized) && _language != normalized)
        {
            // The field is assigned before the notification is raised. Handlers and bindings that
            // react by calling the indexer must then read the new language; if the order were
            // reversed, they would refresh with the old strings.
            _language = normalized;
            // "Item[]" is the property name WPF uses for an indexer, so every binding of the form
            // [Key] on this instance re-reads its value. The name is passed explicitly because
            // CallerMemberName would otherwise supply "SetLanguage", and no binding listens for
            // that name.
            OnPropertyChanged("Item[]");
        }
    }

    /// <summary>
    /// Returns a localized message formatted with the current culture.
    /// </summary>
    public string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, this[key], arguments);

    /// <summary>Notifies WPF that an indexer binding should be evaluated again.</summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The null-conditional call makes raising the event a no-op when there are no subscribers.
        // The event field is read once, so a handler removed on another thread between the check
        // and the call cannot cause a null dereference.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
