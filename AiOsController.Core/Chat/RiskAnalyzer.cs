/*
 * Flags a shell command as risky by matching its text against regex rules, one set for POSIX
 * shells and one for PowerShell, each rule tied to a reason phrase. Assess collects the reasons of
 * every rule that matches. The check is textual only and never runs the command.
 */
using System.Text.RegularExpressions;
using AiOsController.Core.Platform;

namespace AiOsController.Core.Chat;

/// <summary>Why a command may harm the computer; each reason reads after "this command".</summary>
public sealed class RiskAssessment
{
    internal RiskAssessment(IReadOnlyList<string> reasons) => Reasons = reasons;

    /// <summary>
    /// A command counts as risky exactly when at least one rule matched.
    /// </summary>
    public bool IsRisky => Reasons.Count > 0;
    public IReadOnlyList<string> Reasons { get; }
}

/// <summary>Flags commands that delete, format, elevate or otherwise change the system.</summary>
public static class RiskAnalyzer
{
    /// <summary>
    /// Reason texts for both rule sets; Reg and Sec are used only by the PowerShell rules.
    /// </summary>
    private const string Del = "deletes files or folders", Fmt = "formats or partitions a disk",
        Svc = "stops, starts or changes services", Sudo = "runs with elevated rights (sudo)",
        Reg = "changes the registry", Boot = "changes boot settings", Fw = "changes the firewall",
        Off = "shuts down or restarts the computer", Kill = "kills processes",
        Perm = "changes permissions or ownership", Sec = "changes security settings",
        Inst = "installs or removes software", Write = "writes to a file",
        Dl = "downloads and runs code", Users = "changes users or passwords";

    // Output redirection to a file; not 2>&1, >&2, >/dev/null or >$null.
    private const string Redirect =
        @"(?<![<>&*\d=-])[\d&*]?>>?(?![&>(|])\s*(?!/dev/(?:null|std(?:out|err)|tty)\b|\$null\b)[^\s&|;]";

    // A command word: not part of a longer word, option, path or variable.
    private static string W(string words) => @"(?<![\w.:$/\\-])(?:" + words + @")(?![\w.-])";

    /// <summary>
    /// POSIX rules are case-sensitive. W keeps, for example, rm matching in "rm -rf x" or after ";
    /// ", but not inside "firmware", "--rm", "./rm.sh" or "$rm". Several rules also need a
    /// subcommand, so "systemctl status" or "apt list" are not flagged. The Write rule catches
    /// "echo x &gt; /etc/hosts" but not "2&gt;&amp;1" or "2&gt;/dev/null". The user rule skips
    /// "getent passwd".
    /// </summary>
    private static readonly (Regex Re, string Reason)[] Posix = Build(RegexOptions.None,
        (W("rm|rmdir|shred|unlink") + @"|\s-delete\b|" + W("crontab") + @"\s+-\w*r", Del),
        (W(@"dd|mkfs(?:\.\w+)?|mkswap|fdisk|sfdisk|gdisk|parted|wipefs") + "|" + W("diskutil") + @"\s+(?:erase|partition|reformat)", Fmt),
        (W("systemctl") + @"\s+(?:-\S+\s+)*(?:start|stop|restart|reload|try-restart|disable|enable|mask|kill|isolate)\b|"
            + W("service") + @"\s+\S+\s+(?:start|stop|restart|reload)\b|"
            + W("launchctl") + @"\s+(?:load|unload|bootout|bootstrap|stop|kickstart|disable|enable)\b", Svc),
        (W("sudo|su|doas|pkexec|run0"), Sudo),
        (W(@"update-grub|grub2?-(?:install|mkconfig|set-default|reboot)|efibootmgr|bootctl|nvram"), Boot),
        (W("iptables|ip6tables|nft|ufw|firewall-cmd|pfctl"), Fw),
        (W("shutdown|reboot|halt|poweroff") + "|" + W("systemctl") + @"\s+(?:reboot|poweroff|halt|kexec)\b|" + W("init") + @"\s+[06]\b", Off),
        (W("kill|pkill|killall|xkill"), Kill),
        (W("chmod|chown|chgrp|chattr|setfacl"), Perm),
        (W("apt|apt-get|aptitude|dnf|yum|zypper|brew|snap|flatpak|pip3?") + @"\s+(?:-\S+\s+)*(?:install|reinstall|remove|purge|uninstall|erase|autoremove|upgrade|dist-upgrade|full-upgrade)\b|"
            + W("pacman") + @"\s+-[SRU]|" + W("dpkg") + @"\s+-[irP]|" + W("rpm") + @"\s+-[ieUF]", Inst),
        (Redirect + "|" + W("tee|truncate") + "|" + W("sed") + @"\s(?:[^|;&\n]*\s)?-i|"
            + W("mv|cp") + @"\s[^|;&\n]*\s/(?:etc|bin|sbin|usr|boot|lib\w*|System|Library)\b\S*\s*(?:$|[|;&])", Write),
        (W("curl|wget") + @"[^|;\n]*\|\s*(?:sudo\s+(?:-\S+\s+)*)?(?:ba|z|da)?sh\b|\b(?:ba|z|da)?sh\s+(?:-c\s+)?[""']?(?:<\(|\$\()\s*(?:curl|wget)", Dl),
        (@"(?<!getent\s+)" + W("useradd|userdel|usermod|adduser|deluser|passwd|chpasswd|groupadd|groupdel|groupmod|gpasswd|sysadminctl"), Users));

    /// <summary>
    /// PowerShell rules ignore case and include aliases such as ri, del, spps and kill. A command
    /// can collect several reasons: Remove-Item on an HKLM path gets both the delete and the
    /// registry reason. netsh firewall commands that show are skipped. iex counts as running
    /// downloaded code only when a download command appears anywhere in the text.
    /// </summary>
    private static readonly (Regex Re, string Reason)[] PowerShell = Build(RegexOptions.IgnoreCase,
        (W("Remove-Item|ri|rm|rmdir|rd|del|erase|Clear-RecycleBin"), Del),
        (W(@"Format-Volume|Clear-Disk|Initialize-Disk|diskpart|format|(?:New|Remove|Resize|Set)-Partition"), Fmt),
        (W("(?:Stop|Start|Restart|Set|Suspend|New|Remove)-Service") + "|" + W(@"sc(?:\.exe)?|net") + @"\s+(?:stop|start|config|delete|create|pause)\b", Svc),
        (@"-Verb\s+['""]?RunAs\b|" + W("runas|sudo|gsudo"), Sudo),
        (W("(?:Set|New|Remove|Rename|Clear)-ItemProperty|New-Item|Remove-Item|sp|ni|ri|rm|del") + @"[^|;\n]*\bHK(?:LM|CU|CR|CC|U|EY_)|"
            + W(@"reg(?:\.exe)?") + @"\s+(?:add|delete|import|restore|load|unload|copy)\b", Reg),
        (W("bcdedit|bcdboot|bootrec"), Boot),
        (@"\bnetsh\s+(?:adv)?firewall\b(?![^|;\n]*\bshow\b)|" + W(@"(?:Set|New|Remove|Enable|Disable|Rename|Copy)-NetFirewall\w*"), Fw),
        (W(@"Stop-Computer|Restart-Computer|shutdown(?:\.exe)?"), Off),
        (W(@"Stop-Process|spps|kill|taskkill(?:\.exe)?"), Kill),
        (W("icacls|cacls|takeown|Set-Acl"), Perm),
        (W("Set-ExecutionPolicy|(?:Set|Add|Remove)-MpPreference"), Sec),
        (W(@"(?:Install|Uninstall|Update)-(?:Package|Module|Script|PSResource)|(?:Install|Uninstall)-WindowsFeature|(?:Enable|Disable)-WindowsOptionalFeature|(?:Add|Remove)-AppxPackage|msiexec(?:\.exe)?")
            + "|" + W("winget|choco|scoop") + @"\s+(?:install|uninstall|upgrade|remove|add)\b", Inst),
        (Redirect + "|" + W("Out-File|Set-Content|Add-Content|Clear-Content|Tee-Object"), Write),
        (@"(?=[\s\S]*\b(?:iwr|irm|curl|wget|Invoke-WebRequest|Invoke-RestMethod|DownloadString)\b)[\s\S]*" + W("iex|Invoke-Expression"), Dl),
        (W("(?:New|Remove|Set|Enable|Disable|Rename)-LocalUser|(?:Add|Remove)-LocalGroupMember") + @"|\bnet\s+(?:user|localgroup)\b[^|;\n]*/(?:add|del(?:ete)?)\b", Users));

    /// <summary>
    /// Every pattern is compiled once, into the static arrays, with culture-invariant matching
    /// added to the given options.
    /// </summary>
    private static (Regex, string)[] Build(RegexOptions options, params (string Pattern, string Reason)[] rules)
        => rules.Select(r => (new Regex(r.Pattern, options | RegexOptions.CultureInvariant), r.Reason)).ToArray();

    public static RiskAssessment Assess(string command, ShellInfo shell) => Assess(command, shell.IsPowerShell);

    /// <summary>
    /// Reasons keep the order of the rules, and each appears at most once.
    /// </summary>
    internal static RiskAssessment Assess(string command, bool powerShell)
        => new((powerShell ? PowerShell : Posix).Where(r => r.Re.IsMatch(command)).Select(r => r.Reason).Distinct().ToList());
}
