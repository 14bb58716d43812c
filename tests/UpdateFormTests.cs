[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelbeVex.Tests;

public sealed class UpdateFormTests
{
    static UpdateFormTests()
    {
        // UpdateForm reads the address once per process; nothing listens on this port.
        Environment.SetEnvironmentVariable("SELLAFEN_UPDATE_URL", "http://127.0.0.1:9/");
    }

    private static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sellafen", "Launcher");

    public UpdateFormTests()
    {
        // Mono takes LocalApplicationData from XDG_DATA_HOME, so each test gets an empty install folder.
        var home = Path.Combine(Path.GetTempPath(), "welbevex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static string[] Texts(Form form) => All(form).Select(c => c.Text).ToArray();

    private static Button Continue(Form form) => All(form).OfType<Button>().Single(b => b.Text == "Продолжить");

    /// <summary>Shows the form as Program does and pumps messages until its run has ended.</summary>
    private static UpdateForm ShowAndRun(Func<UpdateForm, bool> finished)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new UpdateForm();
        form.Show();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!finished(form) && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return form;
    }

    [Fact]
    public void UnreachableServerWithNothingInstalledShowsTheErrorScreen()
    {
        var form = ShowAndRun(f => Texts(f).Contains("Ошибка обновления"));

        Assert.Contains("Ошибка обновления", Texts(form));
        Assert.Contains("Sellafen Launcher не удалось установить", Texts(form));
        Assert.False(Continue(form).Enabled);
        var log = File.ReadAllText(Path.Combine(InstallDirectory, "bootstrap.log"));
        Assert.Contains("Update check started", log);
        Assert.Contains("Update process failed", log);
        form.Dispose();
    }
}
