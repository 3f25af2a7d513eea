/*
 * Collects the user's choices for a backup archive and hands them back as an ArchiveConfiguration.
 * The constructor builds the format list and fills the folder list from the archive service's
 * important and game-save folders; the user can then add more folders through a folder dialog. The
 * archive name, the chosen format and the destination folder together make up DestinationSummary,
 * so every change to any of them also raises a change for that property. Create_Click checks the
 * input and sets Configuration before it sets DialogResult, so a caller should read Configuration
 * only after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using ZensaRia.Models;
using ZensaRia.Services;

namespace ZensaRia;

/// <summary>
/// Okno opcji archiwum.
/// </summary>
public partial class ArchiveOptionsWindow : Window, INotifyPropertyChanged
{
	public ArchiveOptionsWindow(FileArchiveService archiveService)
	{
		InitializeComponent();
		// The order of this list matters: the entry at index 0 becomes the default format.
		ArchiveFormatOptions = new ObservableCollection<ArchiveFormatOption>
		{
			new(LocalizationService.Instance["ZipOptimized"], ArchiveFormat.Zip, CompressionLevel.Optimal),
			new(LocalizationService.Instance["ZipFast"], ArchiveFormat.Zip, CompressionLevel.Fastest),
			new(LocalizationService.Instance["ZipNoCompression"], ArchiveFormat.Zip, CompressionLevel.NoCompression),
			new(LocalizationService.Instance["TarArchive"], ArchiveFormat.Tar, CompressionLevel.NoCompression),
			new(LocalizationService.Instance["TarGZipArchive"], ArchiveFormat.TarGZip, CompressionLevel.Optimal),
		};
		// Selecting a format here means SelectedArchiveFormat is never null when
		// DestinationSummary first reads its Format.
		_selectedArchiveFormat = ArchiveFormatOptions[0];

		foreach (var source in archiveService.GetImportantFolders())
		{
			Folders.Add(new BackupFolderOption(source, false, false));
		}

		foreach (var source in archiveService.GetGameSaveFolders())
		{
			Folders.Add(new BackupFolderOption(source, false, true));
		}

		// The DataContext is set only after the options, the default format and the folders exist,
		// so the first binding pass sees filled values.
		DataContext = this;
	}

	/// <summary>
	/// Foldery, które można włączyć do archiwum.
	/// </summary>
	public ObservableCollection<BackupFolderOption> Folders { get; } = new();

	/// <summary>
	/// Domyślna nazwa nowego archiwum.
	/// </summary>
	private string _archiveName = $"jalvalia-backup-{DateTime.Now:yyyyMMdd-HHmmss}";

	/// <summary>
	/// Localized archive format options.
	/// </summary>
	public ObservableCollection<ArchiveFormatOption> ArchiveFormatOptions { get; }

	/// <summary>
	/// Nazwa tworzonego pliku archiwum.
	/// </summary>
	public string ArchiveName
	{
		get => _archiveName;
		set
		{
			_archiveName = value;
			OnPropertyChanged();
			// DestinationSummary is computed from ArchiveName, so its binding has to be told to
			// refresh as well.
			OnPropertyChanged(nameof(DestinationSummary));
		}
	}

	/// <summary>
	/// Wybrany format archiwum.
	/// </summary>
	private ArchiveFormatOption _selectedArchiveFormat;

	/// <summary>
	/// Wybrany format archiwum.
	/// </summary>
	public ArchiveFormatOption SelectedArchiveFormat
	{
		get => _selectedArchiveFormat;
		set
		{
			_selectedArchiveFormat = value;
			OnPropertyChanged();
			// The extension in DestinationSummary depends on the format, for example ".tar.gz" for
			// TarGZip.
			OnPropertyChanged(nameof(DestinationSummary));
		}
	}

	/// <summary>
	/// Convenience text for destination path.
	/// </summary>
	public string DestinationSummary =>
		string.IsNullOrWhiteSpace(_destinationDirectory)
			? LocalizationService.Instance["DestinationNotSelected"]
			: Path.Combine(_destinationDirectory, EnsureExtension(ArchiveName, SelectedArchiveFormat.Format));

	/// <summary>
	/// Wybrana konfiguracja archiwum.
	/// </summary>
	public ArchiveConfiguration? Configuration { get; private set; }

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Wybrany folder docelowy.
	/// </summary>
	private string _destinationDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

	private void AddFolder_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new Microsoft.Win32.OpenFolderDialog
		{
			Title = LocalizationService.Instance["SelectFolderToArchive"]
		};
		if (dialog.ShowDialog() != true)
		{
			return;
		}

		var folderPath = dialog.FolderName;
		// The duplicate check ignores case, as Windows paths do. Picking a folder that is already
		// listed does nothing.
		if (Folders.Any(folder => string.Equals(folder.Path, folderPath, StringComparison.OrdinalIgnoreCase)))
		{
			return;
		}

		// Trailing separators are trimmed so that "D:\Photos\" yields "Photos". A drive root such
		// as "D:\" trims to "D:", which has no file name, so "Files" is used as the label.
		var folderName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
		Folders.Add(new BackupFolderOption(new ArchiveSource(string.IsNullOrWhiteSpace(folderName) ? "Files" : folderName, folderPath), true, false));
	}

	private void ChooseDestination_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new Microsoft.Win32.OpenFolderDialog
		{
			Title = LocalizationService.Instance["SelectArchiveDestination"]
		};
		if (dialog.ShowDialog() != true)
		{
			return;
		}

		// There is no property for the destination folder, so only the summary is notified.
		_destinationDirectory = dialog.FolderName;
		OnPropertyChanged(nameof(DestinationSummary));
	}

	private void Create_Click(object sender, RoutedEventArgs e)
	{
		var selectedFolders = Folders
			.Where(folder => folder.IsSelected)
			.Select(folder => folder.Source)
			.ToArray();

		if (selectedFolders.Length == 0)
		{
			MessageBox.Show(LocalizationService.Instance["ArchiveSelectAtLeastOneFolder"], LocalizationService.Instance["ArchiveConfiguration"], MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		// Rejecting invalid file-name characters keeps ArchiveName a single file name inside the
		// chosen folder, not a subpath.
		if (string.IsNullOrWhiteSpace(_destinationDirectory) || string.IsNullOrWhiteSpace(ArchiveName) || ArchiveName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
		{
			MessageBox.Show(LocalizationService.Instance["ArchiveNameOrDestinationInvalid"], LocalizationService.Instance["ArchiveConfiguration"], MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		// The path is built the same way as DestinationSummary, so the file that gets created
		// matches the path the user was shown.
		Configuration = new ArchiveConfiguration(
			selectedFolders,
			Path.Combine(_destinationDirectory, EnsureExtension(ArchiveName, SelectedArchiveFormat.Format)),
			SelectedArchiveFormat.Format,
			SelectedArchiveFormat.CompressionLevel);
		// Setting DialogResult closes the modal window with a true result. On cancel,
		// Configuration stays null.
		DialogResult = true;
	}

	/// <summary>
	/// Dodaje rozszerzenie do nazwy archiwum, jeśli użytkownik go nie podał.
	/// </summary>
	private static string EnsureExtension(string name, ArchiveFormat format) =>
		name.EndsWith(format switch
		{
			ArchiveFormat.Zip => ".zip",
			ArchiveFormat.Tar => ".tar",
			ArchiveFormat.TarGZip => ".tar.gz",
			_ => throw new ArgumentOutOfRangeException(nameof(format)),
		}, StringComparison.OrdinalIgnoreCase)
			? name
			: name + format switch
			{
				ArchiveFormat.Zip => ".zip",
				ArchiveFormat.Tar => ".tar",
				ArchiveFormat.TarGZip => ".tar.gz",
				_ => throw new ArgumentOutOfRangeException(nameof(format)),
			};

	/// <summary>
	/// CallerMemberName fills in the calling property's name, so setters can call this without an
	/// argument; other members pass nameof explicitly.
	/// </summary>
	private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

}

/// <summary>
/// Opcja formatu archiwum prezentowana użytkownikowi.
/// </summary>
public sealed record ArchiveFormatOption(string Name, ArchiveFormat Format, CompressionLevel CompressionLevel);

/// <summary>
/// Parametry tworzenia archiwum.
/// </summary>
public sealed record ArchiveConfiguration(
	IReadOnlyList<ArchiveSource> Sources,
	string ArchivePath,
	ArchiveFormat Format,
	CompressionLevel CompressionLevel);
