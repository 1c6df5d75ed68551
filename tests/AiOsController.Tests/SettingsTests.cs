using AiOsController.Core.Config;
using AiOsController.Core.Logging;
using AiOsController.Core.Privacy;

namespace AiOsController.Tests;

public class SettingsTests
{
    private readonly string _dir = Path.Combine(Directory.CreateTempSubdirectory("aios-set").FullName, "data");

    [Fact]
    public void SettingsSurviveARestartAndCommandLineOptionsApply()
    {
        var options = CommandLineOptions.Parse(["--data-dir", _dir, "--provider", "Claude", "--model", "m1"]);
        var store = new SettingsStore(options.DataDir);
        var settings = store.Load();
        options.ApplyTo(settings);
        settings.Privacy.Mode = MaskingMode.Always;
        SettingsStore.SetApiKey(settings, "claude", " secret ");
        store.Save(settings);

        Assert.True(File.Exists(Path.Combine(_dir, "settings.json")));
        Assert.True(Directory.Exists(store.LogDirectory));
        var again = new SettingsStore(_dir).Load();
        Assert.Equal(("claude", "m1", MaskingMode.Always), (again.ActiveProvider, again.ForProvider("claude").Model, again.Privacy.Mode));
        Assert.Equal("secret", SettingsStore.GetApiKey(again, "claude"));
        Assert.Null(SettingsStore.GetApiKey(again, "gemini"));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(store.SettingsPath));
        Assert.Null(store.LastError);
    }

    [Fact]
    public void NoSaveWritesNothing()
    {
        var options = CommandLineOptions.Parse(["--no-save", "--data-dir", _dir]);
        var store = new SettingsStore(options.DataDir) { SaveEnabled = !options.NoSave };
        store.Save(store.Load());
        new ChatLogger(store.LogDirectory);
        Assert.False(Directory.Exists(_dir));
    }

    [Fact]
    public void ABrokenFileIsReportedAndDefaultsAreUsed()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ not json");
        var store = new SettingsStore(_dir);
        var settings = store.Load();
        Assert.Equal("gemini", settings.ActiveProvider);
        Assert.Contains("settings.json", store.LastError);
        Directory.Delete(_dir, true);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_dir)!, "data"), "a file where the folder should be");
        store.Save(settings);
        Assert.Contains("Could not save", store.LastError);
    }

    [Fact]
    public void SettingsJsonNextToTheProgramMeansPortable()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "settings.json");
        File.WriteAllText(path, "{}");
        try
        {
            var store = new SettingsStore(null);
            Assert.True(store.IsPortable);
            Assert.Equal(path, store.SettingsPath);
        }
        finally { File.Delete(path); }
        Assert.False(new SettingsStore(null).IsPortable);
    }

    [Fact]
    public void CloneIsIndependent()
    {
        var settings = new AppSettings();
        settings.ForProvider("ollama").CustomModels.Add("x");
        var copy = settings.Clone();
        copy.ForProvider("ollama").CustomModels.Clear();
        Assert.Equal(["x"], settings.ForProvider("ollama").CustomModels);
    }
}
