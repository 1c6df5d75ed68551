/*
 * Picks the data folder once at construction, then loads or saves the settings JSON there and
 * keeps failures in LastError instead of throwing. On Windows, SetApiKey encrypts API keys for the
 * current user and GetApiKey decrypts them. On other systems keys are stored as given, and the
 * file is limited to its owner.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AiOsController.Core.Config;

/// <summary>
/// settings.json in the data folder: the given one, the program's own folder when a settings.json
/// lies there (portable mode), else the user's application data folder. Failures go to LastError.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Marks a key encrypted with the Windows data-protection API; the Base64 ciphertext follows
    /// the prefix.
    /// </summary>
    private const string DpapiPrefix = "dpapi:";

    public bool SaveEnabled { get; set; } = true;
    public string DataDirectory { get; }
    public string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public string LogDirectory => Path.Combine(DataDirectory, "logs");
    public bool IsPortable { get; }
    public string? LastError { get; private set; }

    public SettingsStore(string? dataDir)
    {
        // An explicit folder wins. Otherwise a settings.json next to the program selects portable
        // mode, and otherwise the per-user application data folder is used.
        if (!string.IsNullOrWhiteSpace(dataDir))
            DataDirectory = Path.GetFullPath(dataDir);
        else if (File.Exists(Path.Combine(AppContext.BaseDirectory, "settings.json")))
        {
            DataDirectory = AppContext.BaseDirectory;
            IsPortable = true;
        }
        else
            DataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                "AiOsController");
    }

    public AppSettings Load()
    {
        LastError = null;
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), AppSettings.Json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            LastError = "Could not read " + SettingsPath + ": " + ex.Message + " Default settings are used.";
        }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        // When saving is turned off, nothing is written and LastError keeps its value.
        if (!SaveEnabled) return;
        try
        {
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(LogDirectory);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, AppSettings.Json), new UTF8Encoding(false));
            // The file may hold API keys: only the user may read it.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(SettingsPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            LastError = null;
        }
        catch (Exception ex)
        {
            LastError = "Could not save settings to " + SettingsPath + ": " + ex.Message;
        }
    }

    public static string? GetApiKey(AppSettings settings, string providerId)
    {
        var stored = settings.ForProvider(providerId).ApiKey;
        if (string.IsNullOrWhiteSpace(stored)) return null;
        // A value without the prefix, or any value read on a system other than Windows, is
        // returned unchanged.
        if (!stored.StartsWith(DpapiPrefix) || !OperatingSystem.IsWindows()) return stored;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(stored[DpapiPrefix.Length..]), null, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException) { return null; }
    }

    public static void SetApiKey(AppSettings settings, string providerId, string? key)
    {
        // A null, empty or whitespace-only key clears the stored value.
        key = key?.Trim();
        settings.ForProvider(providerId).ApiKey = string.IsNullOrEmpty(key) ? null
            : OperatingSystem.IsWindows()
                ? DpapiPrefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser))
                : key;
    }
}
