// Stand-in for Sellafen Launcher, the separate program that the updater installs and Continue
// starts. It only shows that it was started, and from which folder: it prints one line naming its
// working directory and writes the marker file launcher-started.txt there.
using System;
using System.IO;

internal static class SellafenLauncher
{
    private static void Main()
    {
        var directory = Environment.CurrentDirectory;
        Console.WriteLine("Sellafen Launcher stand-in started in " + directory);
        File.WriteAllText(Path.Combine(directory, "launcher-started.txt"), DateTime.Now.ToString("o"));
    }
}
