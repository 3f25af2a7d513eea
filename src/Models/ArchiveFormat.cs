namespace ZensaRia.Models;

/// <summary>
/// File formats that FileArchiveService can write.
/// </summary>
public enum ArchiveFormat
{
    /// <summary>ZIP archive (.zip).</summary>
    Zip,

    /// <summary>Uncompressed TAR archive (.tar).</summary>
    Tar,

    /// <summary>TAR archive compressed with gzip (.tar.gz).</summary>
    TarGZip
}
