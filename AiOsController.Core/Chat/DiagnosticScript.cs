/*
 * Defines the ready-made checks the chat offers and picks the set that fits the shell and
 * operating system. Each script is a single command line for that shell, and ChangesSystem marks
 * the ones that alter the system rather than only read it.
 */
using AiOsController.Core.Platform;

namespace AiOsController.Core.Chat;

/// <summary>A ready-made check whose output is sent to the AI for analysis.</summary>
public sealed class DiagnosticScript(string id, string title, string description, string command, bool changesSystem = false)
{
    /// <summary>
    /// Ids repeat across the three sets for the same kind of check, such as overview or flushdns,
    /// but are unique within each set.
    /// </summary>
    public string Id { get; } = id;
    public string Title { get; } = title;
    public string Description { get; } = description;
    public string Command { get; } = command;
    public bool ChangesSystem { get; } = changesSystem;

    /// <summary>
    /// The pair of shell kind and OS family picks the set. A PowerShell shell on Linux or macOS, or
    /// a non-PowerShell shell on Windows, gets an empty list.
    /// </summary>
    internal static IReadOnlyList<DiagnosticScript> BuiltIn(ShellInfo shell, SystemProfile profile)
        => (shell.IsPowerShell, profile.Family) switch
        {
            (true, OsFamily.Windows) => Windows,
            (false, OsFamily.Linux) => Linux,
            (false, OsFamily.MacOs) => Mac,
            _ => [],
        };

    /// <summary>
    /// Each Linux command chains several read tools with echo lines as section breaks and cuts long
    /// lists with head or tail. du drops errors from unreadable folders, the DNS test gives up
    /// after 10 seconds and prints a failure line, and dnf -C reads only the local cache. Only the
    /// DNS flush is marked as changing the system.
    /// </summary>
    private static readonly DiagnosticScript[] Linux =
    [
        new("overview", "System overview", "OS, kernel, uptime, memory and disk space.",
            "uname -a; echo; uptime; echo; free -h; echo; df -h -x tmpfs -x devtmpfs -x squashfs -x overlay"),
        new("disk", "Disk usage", "Drives and partitions, and the biggest folders in your home.",
            "lsblk -o NAME,SIZE,TYPE,FSTYPE,MOUNTPOINT; echo; du -xh --max-depth=1 \"$HOME\" 2>/dev/null | sort -rh | head -n 15"),
        new("network", "Network", "Addresses, routes, DNS servers and a test DNS lookup.",
            "ip -brief addr; echo; ip route; echo; grep -v '^#' /etc/resolv.conf; echo; timeout 10 getent hosts example.com || echo 'DNS lookup failed'"),
        new("procs", "Top processes", "The processes using the most CPU and memory.",
            "ps -eo pid,user,%cpu,%mem,comm --sort=-%cpu | head -n 11; echo; ps -eo pid,user,%cpu,%mem,comm --sort=-%mem | head -n 11"),
        new("errors", "Errors since boot", "Failed services and error messages logged since the last boot.",
            "systemctl --failed --no-pager 2>&1; echo; journalctl -b -p err -q --no-pager 2>&1 | tail -n 40"),
        new("ports", "Listening ports", "Programs waiting for network connections.",
            "ss -tulpn"),
        new("updates", "Pending updates", "Packages with updates available, from the local package cache.",
            "if command -v apt >/dev/null 2>&1; then apt list --upgradable 2>/dev/null | head -n 40; "
            + "elif command -v dnf >/dev/null 2>&1; then dnf -q -C check-update | head -n 40; else echo 'Neither apt nor dnf found.'; fi"),
        new("flushdns", "Flush DNS cache", "Clears the DNS cache of systemd-resolved (may need administrator rights).",
            "resolvectl flush-caches && echo 'DNS cache flushed.'", true),
    ];

    /// <summary>
    /// ps sorts by CPU with -r and by memory with -m, and head -n 11 keeps the header plus ten
    /// rows. In the DNS flush, only the result of killall decides whether the confirmation line is
    /// printed.
    /// </summary>
    private static readonly DiagnosticScript[] Mac =
    [
        new("overview", "System overview", "macOS version, uptime, memory and disk space.",
            "sw_vers; echo; uptime; echo; vm_stat | head -n 10; echo; df -hl"),
        new("procs", "Top processes", "The processes using the most CPU and memory.",
            "ps -Ao pid,user,%cpu,%mem,comm -r | head -n 11; echo; ps -Ao pid,user,%cpu,%mem,comm -m | head -n 11"),
        new("network", "Network", "Addresses, routes, DNS servers and a test DNS lookup.",
            "ifconfig | grep -E '^[a-z]|inet '; echo; netstat -rn -f inet | head -n 20; echo; scutil --dns | grep nameserver | sort -u; echo; dscacheutil -q host -a name example.com"),
        new("ports", "Listening ports", "Programs waiting for network connections.",
            "lsof -nP -iTCP -sTCP:LISTEN"),
        new("battery", "Battery", "Battery charge and power source.",
            "pmset -g batt"),
        new("updates", "Pending updates", "macOS updates available from Apple.",
            "softwareupdate -l 2>&1"),
        new("flushdns", "Flush DNS cache", "Clears the DNS cache (needs administrator rights).",
            "dscacheutil -flushcache; killall -HUP mDNSResponder && echo 'DNS cache flushed.'", true),
    ];

    /// <summary>
    /// Each Windows check is a PowerShell pipeline ending in Format-Table or Format-List, so the AI
    /// gets text tables. The disk check falls back to Get-PSDrive when Get-Volume fails, and
    /// calculated columns round bytes to GB or MB. The process check reads Get-Process once for
    /// both sortings. The error check takes at most 40 events from the last day and keeps only the
    /// first line of each message.
    /// </summary>
    private static readonly DiagnosticScript[] Windows =
    [
        new("overview", "System overview", "Windows version, hardware, memory and uptime.",
            "Get-ComputerInfo -Property OsName,OsVersion,OsBuildNumber,CsManufacturer,CsModel,CsTotalPhysicalMemory,OsFreePhysicalMemory,OsLastBootUpTime,OsUptime | Format-List"),
        new("disk", "Disk usage", "Drives with their size, free space and health.",
            "try { Get-Volume -ErrorAction Stop | Where-Object DriveLetter | Sort-Object DriveLetter | Format-Table DriveLetter,FileSystemLabel,FileSystem,HealthStatus,"
            + "@{n='SizeGB';e={[math]::Round($_.Size/1GB,1)}},@{n='FreeGB';e={[math]::Round($_.SizeRemaining/1GB,1)}} -AutoSize } catch { Get-PSDrive -PSProvider FileSystem | Format-Table -AutoSize }"),
        new("network", "Network", "Adapters, addresses, gateways, DNS servers and a test DNS lookup.",
            "Get-NetIPConfiguration; Resolve-DnsName example.com -QuickTimeout | Select-Object -First 3 | Format-Table Name,Type,IPAddress -AutoSize"),
        new("procs", "Top processes", "The processes using the most CPU and memory.",
            "$p = Get-Process; $c = 'Id','ProcessName','CPU',@{n='MemMB';e={[math]::Round($_.WorkingSet64/1MB)}}; "
            + "$p | Sort-Object CPU -Descending | Select-Object -First 10 $c | Format-Table -AutoSize; $p | Sort-Object WorkingSet64 -Descending | Select-Object -First 10 $c | Format-Table -AutoSize"),
        new("errors", "Errors (24 h)", "Errors from the System and Application event logs in the last 24 hours.",
            "Get-WinEvent -FilterHashtable @{LogName='System','Application'; Level=1,2; StartTime=(Get-Date).AddDays(-1)} -MaxEvents 40 -ErrorAction SilentlyContinue | "
            + "Format-Table TimeCreated,LogName,ProviderName,Id,@{n='Message';e={($_.Message -split '\\r?\\n')[0]}} -AutoSize -Wrap"),
        new("ports", "Listening ports", "Programs waiting for network connections.",
            "Get-NetTCPConnection -State Listen | Sort-Object LocalPort | Format-Table LocalAddress,LocalPort,OwningProcess,"
            + "@{n='Process';e={(Get-Process -Id $_.OwningProcess -ErrorAction SilentlyContinue).ProcessName}} -AutoSize"),
        new("defender", "Defender status", "Microsoft Defender protection and signature status.",
            "Get-MpComputerStatus | Format-List AMServiceEnabled,AntivirusEnabled,RealTimeProtectionEnabled,AntivirusSignatureLastUpdated,QuickScanEndTime,FullScanEndTime"),
        new("flushdns", "Flush DNS cache", "Clears the Windows DNS client cache.",
            "Clear-DnsClientCache; 'DNS cache flushed.'", true),
    ];
}
