/*
 * Feeds winget-style output to WingetUpdateService.ParsePackageTable in three shapes. The first is
 * an upgrade table preceded by spinner frames and followed by a footer and a second table. The
 * second is output with no table at all, and the third is a list table with short rows. The parser
 * is expected to find the header row, read the columns from the header's positions and stop at the
 * end of the first table.
 */
using ZensaRia.Services;

namespace ZensaRia.Tests;

public sealed class WingetTableTests
{
    [Fact]
    public void UpgradeTableAfterProgressIsParsedWithoutItsFooter()
    {
        // The spinner frames end in \r, not \n, so the header follows the last \r on the same
        // line.
        var output =
            "   - \r   \\ \r   | \r                    \r" +
            "Name                          Id                          Version   Available  Source\n" +
            "-------------------------------------------------------------------------------------\n" +
            "Mozilla Firefox (x64 en-US)   Mozilla.Firefox             119.0     120.0.1    winget\n" +
            "Microsoft Visual Studio Code  Microsoft.VisualStudioCode  1.84.0    1.85.1     winget\n" +
            "2 upgrades available.\n" +
            "\n" +
            "The following packages have an upgrade available, but require explicit targeting:\n" +
            "Name   Id       Version  Available  Source\n" +
            "------------------------------------------\n" +
            "Other  Oth.Er   1.0      2.0        winget\n";

        var updates = WingetUpdateService.ParsePackageTable(output);

        // Only the two rows of the first table count; the footer line and the explicit-targeting
        // table are left out.
        Assert.Equal(2, updates.Count);
        // The name keeps its inner spaces and brackets, which splitting on whitespace could not
        // give.
        Assert.Equal("Mozilla Firefox (x64 en-US)", updates[0].Name);
        Assert.Equal("Mozilla.Firefox", updates[0].Id);
        Assert.Equal("119.0", updates[0].InstalledVersion);
        Assert.Equal("120.0.1", updates[0].AvailableVersion);
        Assert.Equal("Microsoft.VisualStudioCode", updates[1].Id);
    }

    [Fact]
    public void OutputWithoutTableHasNoUpdates()
    {
        // Spinner frames plus a message and no header give an empty list.
        Assert.Empty(WingetUpdateService.ParsePackageTable("   - \r   \\ \rNo installed package found matching input criteria.\n"));
    }

    [Fact]
    public void ListTableGivesTheInstalledIds()
    {
        // The Paint row ends after its version, short of the Available and Source columns, and its
        // id holds backslashes; its id must still be read.
        var output =
            "Name            Id                        Version  Available Source\n" +
            "--------------------------------------------------------------------\n" +
            "7-Zip 23.01     7zip.7zip                 23.01              winget\n" +
            "Git             Git.Git                   2.43.0   2.44.0    winget\n" +
            "Paint           ARP\\Machine\\X64\\Paint     1.2\n";

        var ids = WingetUpdateService.ParsePackageTable(output).Select(package => package.Id);

        Assert.Equal(new[] { "7zip.7zip", "Git.Git", "ARP\\Machine\\X64\\Paint" }, ids);
    }
}
