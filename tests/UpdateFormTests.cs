/*
 * Drives the updater window end to end against a local HTTP server, pumping WinForms messages on
 * the test thread until an expected text appears. Each test gets a fresh temporary data folder and
 * an emptied server. It can then pre-install a launcher with Install and publish a manifest and
 * binary with Serve. ShowUntil creates and shows the form, and the assertions read the control
 * texts, the files in the install folder and the request names the server recorded. The server,
 * the launcher bytes and the environment variables are process-wide, which is why parallel test
 * runs are disabled.
 */
using System.Security.Cryptography;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelbeVex.Tests;

public sealed class UpdateFormTests : IDisposable
{
    /// <summary>
    /// Shared by every test; the constructor resets its files, request log and gate so no state
    /// carries over between tests.
    /// </summary>
    private static readonly TestServer Server = new();
    /// <summary>
    /// Read from the test output folder, then served as the download and compared byte for byte
    /// with what ends up installed.
    /// </summary>
    private static readonly byte[] Launcher = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SellafenLauncher.exe"));
    private readonly string home = Path.Combine(Path.GetTempPath(), "welbevex-" + Guid.NewGuid().ToString("N"));
    private UpdateForm? form;

    static UpdateFormTests()
    {
        // UpdateForm reads the address once per process.
        Environment.SetEnvironmentVariable("SELLAFEN_UPDATE_URL", Server.Url);
    }

    public UpdateFormTests()
    {
        // Mono takes LocalApplicationData from XDG_DATA_HOME, so each test gets an empty install folder.
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // With no files served the server answers 404, which the error-screen tests rely on.
        Server.Files.Clear();
        // Drained so the DoesNotContain checks on requests see only this test's traffic.
        while (Server.Requests.TryDequeue(out _)) { }
        Server.DownloadGate = null;
    }

    public void Dispose()
    {
        form?.Dispose();
        // The recursive delete also removes the install folder and the log created under this
        // test's home.
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Recomputed on each access so it follows the XDG_DATA_HOME set for the current test; the
    /// updater's bootstrap.log lands in this same folder.
    /// </summary>
    private static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sellafen", "Launcher");
    private static string LauncherPath => Path.Combine(InstallDirectory, "SellafenLauncher.exe");
    private static string VersionPath => Path.Combine(InstallDirectory, "launcher.version");

    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Gives lowercase hex without dashes: bytes AB 01 become "AB-01" and then "ab01", the form
        // written into the manifest's sha256 line.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Serves a manifest with a comment, a blank line and CRLF line ends, and the launcher bytes.</summary>
    private static void Serve(string version, string? sha256, byte[] launcher)
    {
        // For version 1.0.0 the manifest has version=1.0.0 plus file, optional sha256 and size
        // lines; size follows the bytes actually served, so a test can pair a matching size with a
        // wrong hash.
        Server.Files["sellafen-launcher.properties"] = Encoding.UTF8.GetBytes(
            "# launcher manifest\r\n\r\nversion=" + version + "\r\nfile=SellafenLauncher.exe\r\n"
            + (sha256 is null ? "" : "sha256=" + sha256 + "\r\n") + "size=" + launcher.Length + "\r\n");
        Server.Files["SellafenLauncher.exe"] = launcher;
    }

    private static void Install(string version, byte[] launcher)
    {
        Directory.CreateDirectory(InstallDirectory);
        File.WriteAllBytes(LauncherPath, launcher);
        File.WriteAllText(VersionPath, version);
    }

    /// <summary>
    /// Depth first: each child comes before its own descendants, and the parent itself is not
    /// included.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private string[] Texts => All(form!).Select(c => c.Text).ToArray();

    /// <summary>
    /// Single throws when no button, or more than one button, carries the text.
    /// </summary>
    private Button ButtonNamed(string text) => All(form!).OfType<Button>().Single(b => b.Text == text);

    private static void PumpUntil(Func<bool> done)
    {
        // Returns without throwing after 30 seconds, leaving the next assertion to report the
        // failure.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < deadline)
        {
            // Runs queued messages, including continuations that the form's async work posted back
            // to this thread.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Shows the form as Program does and pumps messages until the given text is shown.</summary>
    private void ShowUntil(string text)
    {
        // Without this context, awaits inside the form would not be posted back to the test thread
        // for DoEvents to run.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form = new UpdateForm();
        form.Show();
        PumpUntil(() => Texts.Contains(text));
    }

    [Fact]
    public void FailureWithNothingInstalledShowsTheErrorScreen()
    {
        ShowUntil("Ошибка обновления");

        Assert.Contains("Sellafen Launcher не удалось установить", Texts);
        Assert.False(ButtonNamed("Продолжить").Enabled);
        var log = File.ReadAllText(Path.Combine(InstallDirectory, "bootstrap.log"));
        Assert.Contains("Update check started", log);
        Assert.Contains("Update process failed", log);
    }

    [Fact]
    public void FreshInstallWritesLauncherAndVersion()
    {
        Serve("1.0.0", Sha256(Launcher), Launcher);

        ShowUntil("Обновление завершено");

        Assert.Equal(Launcher, File.ReadAllBytes(LauncherPath));
        Assert.Equal("1.0.0", File.ReadAllText(VersionPath));
        // The download's temporary file must be gone once the install completes.
        Assert.False(File.Exists(LauncherPath + ".download"));
        Assert.DoesNotContain("Установка лаунчера", Texts);
        Assert.Contains("v1.0.0", Texts);
        Assert.Contains("100%", Texts);
        Assert.True(ButtonNamed("Продолжить").Enabled);
    }

    [Fact]
    public void OlderInstalledVersionIsUpdated()
    {
        Install("1.0.0", new byte[] { 1, 2, 3 });
        Serve("1.1.0", Sha256(Launcher), Launcher);
        // Holds the exe download so the intermediate screen showing both versions can be checked
        // before the update finishes.
        Server.DownloadGate = new ManualResetEventSlim();

        ShowUntil("Обновление лаунчера");
        Assert.Contains("v1.0.0  →  v1.1.0", Texts);
        Server.DownloadGate.Set();
        PumpUntil(() => Texts.Contains("Обновление завершено"));

        Assert.Contains("Обновление завершено", Texts);
        Assert.Equal(Launcher, File.ReadAllBytes(LauncherPath));
        Assert.Equal("1.1.0", File.ReadAllText(VersionPath));
    }

    [Fact]
    public void MatchingVersionAndHashDownloadNothing()
    {
        Install("1.0.0", Launcher);
        Serve("1.0.0", Sha256(Launcher), Launcher);

        ShowUntil("Версия актуальна");

        Assert.True(ButtonNamed("Продолжить").Enabled);
        // The exe name never reaching the server proves that nothing was downloaded.
        Assert.DoesNotContain("SellafenLauncher.exe", Server.Requests);
    }

    [Fact]
    public void HashMismatchKeepsTheInstalledLauncher()
    {
        var installed = new byte[] { 1, 2, 3 };
        Install("1.0.0", installed);
        // The manifest hashes the real launcher but the server sends other bytes, so verification
        // fails while the version and size look valid.
        Serve("1.1.0", Sha256(Launcher), new byte[] { 4, 5, 6 });

        ShowUntil("Не удалось проверить обновления");

        Assert.Contains("Загруженный файл не прошёл проверку SHA-256.", Texts);
        Assert.Contains("v1.0.0", Texts);
        Assert.True(ButtonNamed("Продолжить").Enabled);
        Assert.Equal(installed, File.ReadAllBytes(LauncherPath));
        Assert.False(File.Exists(LauncherPath + ".download"));
    }

    [Fact]
    public void ManifestWithoutSha256StopsBeforeDownloading()
    {
        Serve("1.0.0", null, Launcher);

        ShowUntil("Ошибка обновления");

        Assert.Contains("В manifest отсутствует sha256", Texts);
        Assert.DoesNotContain("SellafenLauncher.exe", Server.Requests);
    }

    [Fact]
    public void ContinueStartsTheInstalledLauncherAndCloses()
    {
        Serve("1.0.0", Sha256(Launcher), Launcher);
        ShowUntil("Обновление завершено");

        ButtonNamed("Продолжить").PerformClick();

        // PerformClick runs the handler synchronously, so the form is already disposed here.
        Assert.True(form!.IsDisposed);
        var marker = Path.Combine(InstallDirectory, "launcher-started.txt");
        // The launcher writes its marker into its working directory, so finding it here shows that
        // it started from the install folder; the process runs on its own, hence the pump.
        PumpUntil(() => File.Exists(marker));
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public void ContinueWithTheLauncherDeletedShowsLaunchError()
    {
        Serve("1.0.0", Sha256(Launcher), Launcher);
        ShowUntil("Обновление завершено");
        // Removing the file after a successful update makes Continue take the missing-launcher
        // path.
        File.Delete(LauncherPath);

        ButtonNamed("Продолжить").PerformClick();

        Assert.Contains("Ошибка запуска", Texts);
        Assert.Contains("Sellafen Launcher не найден", Texts);
        // On a launch failure the form stays open instead of closing.
        Assert.True(form!.Visible);
    }

    [Fact]
    public void CloseButtonEndsTheForm()
    {
        ShowUntil("Ошибка обновления");

        ButtonNamed("×").PerformClick();

        Assert.True(form!.IsDisposed);
    }
}
