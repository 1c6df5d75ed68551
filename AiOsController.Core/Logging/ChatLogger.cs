namespace AiOsController.Core.Logging;

/// <summary>
/// One log file per chat in the log folder, holding every request, response and full command
/// output. The file is created on the first write.
/// </summary>
public sealed class ChatLogger
{
    private readonly string _directory;
    private readonly object _lock = new();

    public string CurrentPath { get; private set; } = "";

    public ChatLogger(string logDirectory)
    {
        _directory = logDirectory;
        StartNewFile();
    }

    /// <summary>A new chat starts a new log file.</summary>
    internal void StartNewFile()
    {
        lock (_lock)
        {
            var name = $"chat_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
            var path = Path.Combine(_directory, name + ".log");
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(_directory, $"{name}_{n}.log");
            CurrentPath = path;
        }
    }

    public void Write(string kind, string text)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(CurrentPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {kind}\n{text}\n\n");
            }
        }
        catch (IOException) { /* logging never breaks a chat */ }
        catch (UnauthorizedAccessException) { }
    }
}
