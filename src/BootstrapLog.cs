namespace WelbeVex;

/// <summary>
/// Appends the updater's steps to bootstrap.log in the install folder.
/// </summary>
internal static class BootstrapLog
{
    private static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Sellafen", "Launcher");

    /// <summary>
    /// Never throws, because RunAsync calls it from its catch block; the folder is created here
    /// since the first line is written before RunAsync creates it.
    /// </summary>
    internal static void Write(string message, Exception? exception)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
            if (exception is not null) line += " " + exception;
            File.AppendAllText(Path.Combine(LogDirectory, "bootstrap.log"), line + Environment.NewLine);
        }
        catch { }
    }
}
