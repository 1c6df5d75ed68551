using System.Runtime.InteropServices;
using System.Text;

namespace AiOsController.Core.Platform;

public enum OsFamily { Windows, Linux, MacOs }

/// <summary>What was detected about this computer.</summary>
public sealed class SystemProfile
{
    public string OsName { get; private init; } = "";
    public string? OsEdition { get; private init; }
    public string Architecture { get; private init; } = "";
    public bool IsElevated { get; private init; }
    public OsFamily Family { get; private init; }
    public bool IsWindows => Family == OsFamily.Windows;
    public string RuntimeVersion { get; private init; } = "";

    public static SystemProfile Detect()
    {
        var family = OperatingSystem.IsWindows() ? OsFamily.Windows
            : OperatingSystem.IsMacOS() ? OsFamily.MacOs : OsFamily.Linux;
        string name = RuntimeInformation.OSDescription;
        string? edition = null;
        if (family == OsFamily.Linux && File.Exists("/etc/os-release"))
        {
            var release = File.ReadAllLines("/etc/os-release")
                .Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1].Trim('"'));
            if (release.TryGetValue("PRETTY_NAME", out var pretty)) name = pretty;
            release.TryGetValue("VARIANT", out edition);
        }
        else if (family == OsFamily.MacOs)
            name = "macOS " + Environment.OSVersion.Version;
        else if (OperatingSystem.IsWindows())
        {
            name = (Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10") + " (build " + Environment.OSVersion.Version.Build + ")";
            edition = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", null) as string;
        }

        return new SystemProfile
        {
            OsName = name,
            OsEdition = edition,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            IsElevated = Environment.IsPrivilegedProcess,
            Family = family,
            RuntimeVersion = RuntimeInformation.FrameworkDescription,
        };
    }

    public string ToDisplayText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("- OS: " + OsName + (OsEdition != null ? " (" + OsEdition + ")" : ""));
        sb.AppendLine("- Kernel: " + Environment.OSVersion.VersionString);
        sb.AppendLine("- Architecture: " + Architecture);
        sb.AppendLine("- Computer: " + Environment.MachineName + ", user: " + Environment.UserName);
        sb.Append("- Elevated (administrator/root): " + (IsElevated ? "yes" : "no"));
        return sb.ToString();
    }
}
