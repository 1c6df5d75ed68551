using System.Text.Json;
using System.Text.Json.Serialization;
using AiOsController.Core.Privacy;
using AiOsController.Core.Providers;

namespace AiOsController.Core.Config;

public enum ApprovalMode { AskEveryCommand, AskForRiskyCommands, NeverRun }

/// <summary>Settings of one AI provider.</summary>
public sealed class ProviderSettings
{
    public string Model { get; set; } = "";
    public List<string> CustomModels { get; set; } = new();
    /// <summary>The stored key: plain text, or "dpapi:" + base64 on Windows. Read it through SettingsStore.GetApiKey.</summary>
    public string? ApiKey { get; set; }
    /// <summary>Base URL of the provider's API; defaults to the provider's real service.</summary>
    public string Endpoint { get; set; } = "";
}

public sealed class PrivacySettings
{
    public MaskingMode Mode { get; set; } = MaskingMode.CloudOnly;
}

public sealed class AppSettings
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string ActiveProvider { get; set; } = "gemini";
    [JsonInclude] internal Dictionary<string, ProviderSettings> Providers { get; set; } = new();
    public ApprovalMode ApprovalMode { get; set; } = ApprovalMode.AskEveryCommand;
    public PrivacySettings Privacy { get; set; } = new();
    /// <summary>"light", "dark", anything else follows the system.</summary>
    public string Theme { get; set; } = "system";
    public double FontSize { get; set; } = 14;
    public bool EnterSends { get; set; } = true;
    public bool RenderMarkdown { get; set; } = true;
    public bool IncludeSystemProfile { get; set; } = true;

    /// <summary>The settings of a provider, created with its defaults when missing.</summary>
    public ProviderSettings ForProvider(string id)
    {
        var d = AiProvider.Describe(id);
        if (!Providers.TryGetValue(d.Id, out var ps))
            Providers[d.Id] = ps = new ProviderSettings();
        if (string.IsNullOrWhiteSpace(ps.Model)) ps.Model = d.DefaultModel;
        if (string.IsNullOrWhiteSpace(ps.Endpoint)) ps.Endpoint = d.DefaultEndpoint;
        return ps;
    }

    public AppSettings Clone()
        => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this, Json), Json)!;
}
