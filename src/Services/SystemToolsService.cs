/*
 * Maps action names to Windows tools and starts them through the shell, builds text summaries of
 * the system and network, and rates the machine's health. Each private check returns a status and
 * details, or null when it has nothing to read. Check turns that null, or any exception, into an
 * Unavailable result with localized text. GetHealthSummary formats the list that GetHealthChecks
 * builds. The elevated actions all go through StartElevated, and every user-facing text except the
 * summary labels comes from LocalizationService.Instance.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace ZensaRia.Services;

/// <summary>
/// Opens Windows tools, summarises the system and the network, and runs read-only health checks.
/// </summary>
public sealed class SystemToolsService
{
    // Health thresholds, kept together so that each check reads the same limits.
    private const double DiskFreeAttentionPercent = 20;
    /// <summary>
    /// Disk uses strict less-than, so 15% free is Attention, 9.9% is Critical, and exactly 20% is
    /// Good.
    /// </summary>
    private const double DiskFreeCriticalPercent = 10;
    /// <summary>
    /// Memory uses greater-or-equal against the load Windows reports, so 80% in use is already
    /// Attention and 90% Critical; uint matches the type of dwMemoryLoad.
    /// </summary>
    private const uint MemoryUsedAttentionPercent = 80;
    private const uint MemoryUsedCriticalPercent = 90;
    /// <summary>
    /// Battery limits use less-or-equal and apply only while on battery: 30% is Attention, 15%
    /// Critical, 31% Good.
    /// </summary>
    private const int BatteryAttentionPercent = 30;
    private const int BatteryCriticalPercent = 15;
    /// <summary>
    /// Compared with fractional TotalDays, so 6.9 days is Good, 7.0 Attention, and 30.0 Critical.
    /// </summary>
    private const int UptimeAttentionDays = 7;
    private const int UptimeCriticalDays = 30;
    /// <summary>
    /// Binary gigabyte: 17179869184 bytes formats as 16.0 GB.
    /// </summary>
    private const double BytesPerGigabyte = 1024d * 1024 * 1024;

    /// <summary>
    /// The program, .msc or .cpl file, ms-settings: page or Explorer folder behind each tool
    /// action. Environment variables in the arguments are expanded when the tool starts.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string FileName, string? Arguments)> Tools =
        new Dictionary<string, (string FileName, string? Arguments)>(StringComparer.OrdinalIgnoreCase)
        {
            ["device-manager"] = ("devmgmt.msc", null),
            ["windows-update"] = ("ms-settings:windowsupdate", null),
            ["printers"] = ("ms-settings:printers", null),
            ["disk-cleanup"] = ("cleanmgr.exe", null),
            ["temp-folder"] = ("explorer.exe", "%TEMP%"),
            ["storage-settings"] = ("ms-settings:storagesense", null),
            ["recycle-bin"] = ("explorer.exe", "shell:RecycleBinFolder"),
            ["startup-apps"] = ("ms-settings:startupapps", null),
            ["task-manager"] = ("taskmgr.exe", null),
            ["power-options"] = ("powercfg.cpl", null),
            ["performance-options"] = ("SystemPropertiesPerformance.exe", null),
            ["windows-security"] = ("ms-settings:windowsdefender", null),
            ["firewall"] = ("firewall.cpl", null),
            ["uac"] = ("UserAccountControlSettings.exe", null),
            ["network-connections"] = ("ncpa.cpl", null),
            ["network-settings"] = ("ms-settings:network", null),
            ["wifi-settings"] = ("ms-settings:network-wifi", null),
            ["system-properties"] = ("sysdm.cpl", null),
            ["control-panel"] = ("control.exe", null),
            ["disk-management"] = ("diskmgmt.msc", null),
            ["event-viewer"] = ("eventvwr.msc", null),
            ["services"] = ("services.msc", null),
            ["defragment"] = ("dfrgui.exe", null),
            ["backup-settings"] = ("ms-settings:backup", null),
            ["reliability-monitor"] = ("perfmon.exe", "/rel"),
            ["windows-settings"] = ("ms-settings:", null),
            ["apps-features"] = ("ms-settings:appsfeatures", null)
        };

    /// <summary>Opens the tool of an action through the shell; an unknown action throws.</summary>
    public void Open(string action)
    {
        // The lookup ignores case, so "Device-Manager" opens the same tool as "device-manager".
        if (!Tools.TryGetValue(action, out var tool))
        {
            throw new ArgumentException("Unknown Windows tool: " + action, nameof(action));
        }

        // Shell execution is what lets .msc, .cpl and ms-settings: targets start, since the shell
        // resolves them by association. A null argument becomes an empty string, and %TEMP% is
        // expanded at each call, so Explorer receives the current user's temp path.
        Process.Start(new ProcessStartInfo(tool.FileName, Environment.ExpandEnvironmentVariables(tool.Arguments ?? string.Empty))
        {
            UseShellExecute = true
        });
    }

    /// <summary>Windows version, computer, user, processors, memory and uptime.</summary>
    public string GetSystemSummary()
    {
        // Shows total and available physical memory to one decimal. When the native call fails,
        // the line reads the localized Unavailable text.
        var memory = TryGetMemoryStatus(out var status)
            ? $"{status.ullTotalPhys / BytesPerGigabyte:F1} GB ({status.ullAvailPhys / BytesPerGigabyte:F1} GB available)"
            : LocalizationService.Instance["Unavailable"];
        // TickCount64 counts milliseconds since the system started. Only whole days and hours are
        // shown, so 93,600,000 ms reads as 1 day(s), 2 hour(s).
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);

        return $"Windows: {RuntimeInformation.OSDescription} ({Environment.OSVersion.Version})\n" +
               $"Computer: {Environment.MachineName}\n" +
               $"User: {Environment.UserName}\n" +
               $"Processors: {Environment.ProcessorCount} ({RuntimeInformation.OSArchitecture})\n" +
               $"Memory: {memory}\n" +
               $"Uptime: {uptime.Days} day(s), {uptime.Hours} hour(s)";
    }

    /// <summary>Each active adapter with its type and IPv4 addresses.</summary>
    public string GetNetworkSummary()
    {
        // Only IPv4 addresses are listed, so an adapter with IPv6 alone still gets a line that
        // ends after its colon.
        var lines = GetActiveAdapters()
            .Select(adapter =>
            {
                var addresses = adapter.GetIPProperties().UnicastAddresses
                    .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(address => address.Address.ToString());
                return $"{adapter.Name} ({adapter.NetworkInterfaceType}): {string.Join(", ", addresses)}";
            })
            .ToArray();

        // An empty array means no adapter is up apart from loopback and tunnel ones.
        return lines.Length == 0
            ? LocalizationService.Instance["HealthNetworkUnavailable"]
            : string.Join("\n", lines);
    }

    /// <summary>
    /// Disk, memory, network, battery and uptime checks. A check that cannot be read on this
    /// machine is Unavailable rather than an exception.
    /// </summary>
    public IReadOnlyList<HealthCheckResult> GetHealthChecks() => new[]
    {
        Check("HealthDisk", CheckDisk),
        Check("HealthMemory", CheckMemory),
        Check("HealthNetwork", CheckNetwork),
        Check("HealthBattery", CheckBattery),
        Check("HealthUptime", CheckUptime)
    };

    /// <summary>The health checks as text, one line each.</summary>
    public string GetHealthSummary()
    {
        var text = new StringBuilder(LocalizationService.Instance["SystemHealth"]).Append('\n');
        foreach (var check in GetHealthChecks())
        {
            text.Append($"{check.Name}: {check.StatusText} - {check.Details}\n");
        }

        // TrimEnd drops the newline appended after the last check.
        return text.ToString().TrimEnd();
    }

    /// <summary>Starts System File Checker elevated, in a window that stays open.</summary>
    public void StartSystemFileCheck() => StartElevated("cmd.exe", "/k sfc /scannow");

    /// <summary>Starts a Microsoft Defender quick scan elevated.</summary>
    public void StartDefenderQuickScan() => StartElevated(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe"),
        "-Scan -ScanType 1");

    /// <summary>Creates a system restore point elevated, through PowerShell.</summary>
    public void CreateRestorePoint() => StartElevated(
        "powershell.exe",
        "-NoProfile -Command \"Checkpoint-Computer -Description 'ZensaRia' -RestorePointType MODIFY_SETTINGS\"");

    /// <summary>
    /// The runas verb asks Windows for elevation and needs shell execution. A declined prompt
    /// surfaces as an exception from Process.Start to the caller.
    /// </summary>
    private static void StartElevated(string fileName, string arguments) =>
        Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true, Verb = "runas" });

    /// <summary>
    /// Builds the details key from the name key, as in "HealthDisk" plus "Unavailable". A check
    /// that throws and one that returns null give the same result.
    /// </summary>
    private static HealthCheckResult Check(string nameKey, Func<(HealthStatus Status, string Details)?> check)
    {
        (HealthStatus Status, string Details)? result;
        try
        {
            result = check();
        }
        catch (Exception)
        {
            result = null;
        }

        return new HealthCheckResult(
            LocalizationService.Instance[nameKey],
            result?.Status ?? HealthStatus.Unavailable,
            result?.Details ?? LocalizationService.Instance[nameKey + "Unavailable"]);
    }

    private static (HealthStatus, string)? CheckDisk()
    {
        // Always reads drive C; a drive that is not ready yields null and therefore Unavailable.
        var drive = new DriveInfo("C");
        if (!drive.IsReady)
        {
            return null;
        }

        // Multiplying by 100d first keeps the fraction: 50 GB free of 500 GB gives 10.0%, which is
        // not below 10 and so rates Attention.
        var freePercent = drive.TotalFreeSpace * 100d / drive.TotalSize;
        var status = freePercent < DiskFreeCriticalPercent ? HealthStatus.Critical
            : freePercent < DiskFreeAttentionPercent ? HealthStatus.Attention
            : HealthStatus.Good;
        return (status, LocalizationService.Instance.Format(
            "HealthDiskDetails", drive.TotalFreeSpace / BytesPerGigabyte, drive.TotalSize / BytesPerGigabyte, freePercent));
    }

    private static (HealthStatus, string)? CheckMemory()
    {
        if (!TryGetMemoryStatus(out var memory))
        {
            return null;
        }

        var status = memory.dwMemoryLoad >= MemoryUsedCriticalPercent ? HealthStatus.Critical
            : memory.dwMemoryLoad >= MemoryUsedAttentionPercent ? HealthStatus.Attention
            : HealthStatus.Good;
        return (status, LocalizationService.Instance.Format(
            "HealthMemoryDetails", memory.ullAvailPhys / BytesPerGigabyte, memory.ullTotalPhys / BytesPerGigabyte, memory.dwMemoryLoad));
    }

    private static (HealthStatus, string)? CheckNetwork()
    {
        // Any active adapter rates Good and names the first one found; this check has no Attention
        // or Critical outcome.
        var adapter = GetActiveAdapters().FirstOrDefault();
        return adapter is null
            ? null
            : (HealthStatus.Good, LocalizationService.Instance.Format("HealthNetworkDetails", adapter.Name));
    }

    private static (HealthStatus, string)? CheckBattery()
    {
        // Flag 128 means no system battery, 255 an unknown state, and a percentage of 255 an
        // unknown charge.
        if (!GetSystemPowerStatus(out var power) || power.BatteryFlag >= 128 || power.BatteryLifePercent > 100)
        {
            return null;
        }

        // Only a status of 0 counts as on battery. Any other value rates Good and shows the
        // AC-power text. For example, running on battery at 20% rates Attention.
        var onBattery = power.ACLineStatus == 0;
        var status = !onBattery ? HealthStatus.Good
            : power.BatteryLifePercent <= BatteryCriticalPercent ? HealthStatus.Critical
            : power.BatteryLifePercent <= BatteryAttentionPercent ? HealthStatus.Attention
            : HealthStatus.Good;
        return (status, LocalizationService.Instance.Format(
            "HealthBatteryDetails",
            power.BatteryLifePercent,
            LocalizationService.Instance[onBattery ? "HealthOnBattery" : "HealthOnAcPower"]));
    }

    private static (HealthStatus, string)? CheckUptime()
    {
        // Same uptime source as GetSystemSummary: 7.5 days since start rates Attention.
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        var status = uptime.TotalDays >= UptimeCriticalDays ? HealthStatus.Critical
            : uptime.TotalDays >= UptimeAttentionDays ? HealthStatus.Attention
            : HealthStatus.Good;
        return (status, LocalizationService.Instance.Format("HealthUptimeDetails", uptime.Days, uptime.Hours));
    }

    /// <summary>
    /// Keeps adapters that are up and are neither loopback nor tunnel, in the order
    /// GetAllNetworkInterfaces returns them.
    /// </summary>
    private static IEnumerable<NetworkInterface> GetActiveAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(adapter =>
            adapter.OperationalStatus == OperationalStatus.Up &&
            adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

    private static bool TryGetMemoryStatus(out MemoryStatusEx status)
    {
        // GlobalMemoryStatusEx requires dwLength to hold the structure size before the call, so it
        // is set first.
        status = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        try
        {
            // Returns false when the native call reports failure; status then holds only what was
            // set before the call.
            return GlobalMemoryStatusEx(ref status);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // kernel32 is missing off Windows.
            return false;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    /// <summary>
    /// Fields must keep the order and widths of MEMORYSTATUSEX; sequential layout marshals them in
    /// declaration order, so reordering or retyping one shifts every value after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Mirrors SYSTEM_POWER_STATUS: four bytes, then two ints, in that order, for the same
    /// marshalling reason.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }
}

/// <summary>Result of one health check.</summary>
public enum HealthStatus
{
    /// <summary>
    /// Each member name doubles as a localization key through StatusText, so renaming one changes
    /// the text it looks up.
    /// </summary>
    Good,
    Attention,
    Critical,
    Unavailable
}

/// <summary>One health check: its localized name, status and details.</summary>
public sealed record HealthCheckResult(string Name, HealthStatus Status, string Details)
{
    /// <summary>The status in the current language.</summary>
    public string StatusText => LocalizationService.Instance[Status.ToString()];
}
