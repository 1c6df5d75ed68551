/*
 * Reads a few command-line switches and later writes the chosen provider and model into loaded
 * settings.
 */
namespace AiOsController.Core.Config;

/// <summary>--data-dir DIR, --no-save, --provider ID, --model NAME.</summary>
public sealed class CommandLineOptions
{
    public string? DataDir { get; private set; }
    public bool NoSave { get; private set; }
    private string? _provider;
    private string? _model;

    public static CommandLineOptions Parse(string[] args)
    {
        var o = new CommandLineOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // Takes the following argument as the value, even if it looks like another switch; a
            // switch at the very end gets null.
            string? Next() => i + 1 < args.Length ? args[++i] : null;
            // Switch names are case-insensitive, and unknown arguments are ignored.
            switch (args[i].ToLowerInvariant())
            {
                case "--data-dir": o.DataDir = Next(); break;
                case "--no-save": o.NoSave = true; break;
                case "--provider": o._provider = Next(); break;
                case "--model": o._model = Next(); break;
            }
        }
        return o;
    }

    public void ApplyTo(AppSettings settings)
    {
        if (_provider != null)
            settings.ActiveProvider = Providers.AiProvider.Describe(_provider).Id;
        // The model goes to the provider set just above when --provider was given, otherwise to
        // the one already active.
        if (_model != null)
            settings.ForProvider(settings.ActiveProvider).Model = _model;
    }
}
