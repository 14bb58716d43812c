/*
 * Borderless window that reads a remote key=value manifest, downloads the launcher executable into
 * a per-user folder when it is missing, outdated or fails its SHA-256 check, and then lets the
 * user start it. The constructor builds a fixed-size layout and, once the form is shown, starts
 * RunAsync. RunAsync loads the manifest through LoadManifestAsync, compares the installed version
 * and hash, and streams the file through DownloadAsync into a temporary file before swapping it
 * in. Progress is shown only by rewriting the label fields and by resizing the fill panel through
 * SetProgress.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace WelbeVex;

internal sealed class UpdateForm : Form
{
    /// <summary>
    /// Base address for both the manifest and the download; an environment variable, when set,
    /// replaces the built-in address. File names are appended by plain concatenation, so the value
    /// needs a trailing slash.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("SELLAFEN_UPDATE_URL") ?? "https://launcher-updates.example/updates/";
    /// <summary>
    /// Shown in the footer until a manifest is loaded, and written to the log at the start of each
    /// check.
    /// </summary>
    private const string BootstrapVersion = "0.77.0";
    /// <summary>
    /// One client shared by the manifest and download requests, with a ten-minute timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Per-user folder under local application data, recomputed on each access; RunAsync creates it
    /// before anything is written there.
    /// </summary>
    private static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Sellafen", "Launcher");
    private static string LauncherPath => Path.Combine(InstallDirectory, "SellafenLauncher.exe");
    /// <summary>
    /// Plain-text file holding the installed version string; it is written only after a verified
    /// executable has been moved into place.
    /// </summary>
    private static string VersionPath => Path.Combine(InstallDirectory, "launcher.version");

    /// <summary>
    /// Status widgets created in the constructor and rewritten by RunAsync, DownloadAsync and the
    /// continue handler to report each stage.
    /// </summary>
    private readonly Label titleLabel;
    private readonly Label versionLabel;
    private readonly Label statusLabel;
    private readonly Label percentLabel;
    private readonly Label detailLabel;
    private readonly Label footerVersionLabel;
    /// <summary>
    /// The fill panel is docked left inside the track, so its width alone shows progress.
    /// </summary>
    private readonly Panel progressTrack;
    private readonly Panel progressFill;
    private readonly Button continueButton;
    private readonly Button closeButton;

    public UpdateForm()
    {
        Text = "Sellafen Launcher";
        // Scaling is off and the minimum and maximum sizes equal the client size, so the
        // hand-tuned pixel layout below keeps its exact dimensions.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(620, 400);
        MinimumSize = ClientSize;
        MaximumSize = ClientSize;
        StartPosition = FormStartPosition.CenterScreen;
        // No system frame, so the close button and the title label drag handler below take the
        // place of the caption bar.
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(3, 17, 29);
        ForeColor = Color.FromArgb(222, 235, 244);
        DoubleBuffered = true;
        // A failure to read the executable's icon is ignored, and the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var shellLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(30, 22, 30, 18),
            Margin = Padding.Empty,
            BackColor = BackColor
        };
        // Three rows: a 52-pixel top bar, the content panel taking the remaining height, and a
        // 28-pixel footer.
        shellLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        shellLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        shellLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        Controls.Add(shellLayout);

        var topBar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40f));

        var appLabel = new Label
        {
            Text = "Sellafen Launcher",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(235, 245, 251),
            Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold),
            Margin = Padding.Empty
        };

        closeButton = new Button
        {
            Text = "×",
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(155, 187, 207),
            Font = new Font("Segoe UI", 14),
            Cursor = Cursors.Hand,
            TabStop = false,
            Margin = new Padding(2)
        };
        closeButton.FlatAppearance.BorderSize = 0;
        closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(15, 42, 60);
        closeButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(10, 31, 46);
        // Exits the whole application, not just this form.
        closeButton.Click += (_, _) => Application.Exit();

        topBar.Controls.Add(appLabel, 0, 0);
        topBar.Controls.Add(closeButton, 1, 0);
        shellLayout.Controls.Add(topBar, 0, 0);

        // Releasing mouse capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat
        // the press as one on a caption bar, so dragging the label moves the window.
        appLabel.MouseDown += (sender, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            Native.ReleaseCapture();
            Native.SendMessage(Handle, 0xA1, 0x2, 0);
        };

        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 10, 0, 12),
            Padding = new Padding(24, 20, 24, 18),
            BackColor = Color.FromArgb(7, 27, 43)
        };
        shellLayout.Controls.Add(panel, 0, 1);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // Rows from top: title, version, status with percentage, progress bar, detail text, button
        // strip, and leftover space.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 16f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        panel.Controls.Add(layout);

        titleLabel = new Label
        {
            Text = "Проверка обновлений",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 17, FontStyle.Bold),
            Margin = Padding.Empty
        };
        layout.Controls.Add(titleLabel, 0, 0);

        versionLabel = new Label
        {
            Text = "",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(85, 157, 201),
            Font = new Font("Segoe UI Semibold", 10.5f),
            Margin = Padding.Empty
        };
        layout.Controls.Add(versionLabel, 0, 1);

        var status = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The fixed 70-pixel right column keeps the percentage aligned while the status text takes
        // the rest of the width.
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70f));

        statusLabel = new Label
        {
            Text = "Соединение с Sellafen...",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(205, 222, 233),
            Font = new Font("Segoe UI", 10f),
            Margin = Padding.Empty
        };
        percentLabel = new Label
        {
            Text = "",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(105, 168, 206),
            Font = new Font("Segoe UI Semibold", 10f),
            Margin = Padding.Empty
        };
        status.Controls.Add(statusLabel, 0, 0);
        status.Controls.Add(percentLabel, 1, 0);
        layout.Controls.Add(status, 0, 2);

        progressTrack = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 5, 0, 5),
            BackColor = Color.FromArgb(14, 43, 63)
        };
        progressFill = new Panel
        {
            Dock = DockStyle.Left,
            Width = 0,
            BackColor = Color.FromArgb(56, 142, 194)
        };
        progressTrack.Controls.Add(progressFill);
        layout.Controls.Add(progressTrack, 0, 3);

        detailLabel = new Label
        {
            Text = "",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(105, 145, 168),
            Font = new Font("Segoe UI", 9.5f),
            Margin = Padding.Empty
        };
        layout.Controls.Add(detailLabel, 0, 4);

        var buttonHost = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = new Padding(0, 7, 0, 5),
            BackColor = Color.Transparent
        };

        continueButton = new Button
        {
            Text = "Продолжить",
            Size = new Size(165, 40),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(18, 58, 83),
            ForeColor = Color.FromArgb(235, 246, 252),
            Font = new Font("Segoe UI Semibold", 10f),
            Cursor = Cursors.Hand,
            Enabled = false,
            Visible = true,
            TabStop = false,
            Margin = Padding.Empty
        };
        continueButton.FlatAppearance.BorderSize = 1;
        continueButton.FlatAppearance.BorderColor = Color.FromArgb(47, 111, 149);
        continueButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(25, 77, 107);
        continueButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(14, 48, 69);
        // Checks the file again because it may have been removed after RunAsync finished. On
        // success the form closes; on failure the error is logged and shown, and the form stays
        // open with the button still enabled so the user can try again.
        continueButton.Click += (_, _) =>
        {
            if (!File.Exists(LauncherPath))
            {
                titleLabel.Text = "Ошибка запуска";
                statusLabel.Text = "Sellafen Launcher не найден";
                detailLabel.Text = LauncherPath;
                return;
            }

            try
            {
                StartLauncher();
                Close();
            }
            catch (Exception ex)
            {
                BootstrapLog.Write("Launcher start failed.", ex);
                titleLabel.Text = "Ошибка запуска";
                statusLabel.Text = "Не удалось открыть Sellafen Launcher";
                detailLabel.Text = ex.Message;
            }
        };
        buttonHost.Controls.Add(continueButton);
        layout.Controls.Add(buttonHost, 0, 5);

        footerVersionLabel = new Label
        {
            Text = "v" + BootstrapVersion,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(63, 103, 127),
            Font = new Font("Segoe UI", 8.5f),
            Margin = Padding.Empty
        };
        shellLayout.Controls.Add(footerVersionLabel, 0, 2);

        // Runs the update check after the form is first displayed.
        Shown += async (_, _) => await RunAsync();
    }

    /// <summary>
    /// Ends in one of three outcomes: already current (executable present, hash matches, and the
    /// version file equals the manifest version), a fresh install or update, or failure. A failure
    /// still enables continue when any executable exists, so a network error does not block
    /// starting the installed copy.
    /// </summary>
    private async Task RunAsync()
    {
        BootstrapLog.Write($"Update check started. Bootstrap version {BootstrapVersion}.", null);
        // Reset so that a repeated run starts from an empty bar and a disabled button.
        continueButton.Enabled = false;
        SetProgress(0);
        try
        {
            Directory.CreateDirectory(InstallDirectory);
            titleLabel.Text = "Проверка обновлений";
            versionLabel.Text = "";
            statusLabel.Text = "Получение информации о последней версии...";
            percentLabel.Text = "";
            detailLabel.Text = "";
            var manifest = await LoadManifestAsync();
            BootstrapLog.Write($"Manifest loaded: version={manifest.Version}, file={manifest.File}, size={manifest.Size}.", null);
            footerVersionLabel.Text = "v" + manifest.Version;
            // A missing version file yields null, which never equals the manifest version and
            // selects the install wording below; a file that is present but stale selects the
            // update wording. Example: the file holds 1.2 and the manifest says 1.3, so the
            // version label reads v1.2 → v1.3.
            var installed = File.Exists(VersionPath) ? File.ReadAllText(VersionPath).Trim() : null;
            var exists = File.Exists(LauncherPath);
            // Hashing is skipped when the executable is absent, since File.OpenRead would throw.
            var hashValid = exists && VerifyHash(LauncherPath, manifest.Sha256);
            var versionMatches = string.Equals(installed, manifest.Version, StringComparison.OrdinalIgnoreCase);
            if (exists && hashValid && versionMatches)
            {
                titleLabel.Text = "Версия актуальна";
                versionLabel.Text = "v" + manifest.Version;
                statusLabel.Text = "Sellafen Launcher готов к запуску";
                percentLabel.Text = "100%";
                detailLabel.Text = "Обновление не требуется";
                SetProgress(1);
                continueButton.Enabled = true;
                return;
            }

            if (installed is null)
            {
                titleLabel.Text = "Установка лаунчера";
                versionLabel.Text = "v" + manifest.Version;
            }
            else
            {
                titleLabel.Text = "Обновление лаунчера";
                versionLabel.Text = "v" + installed + "  →  v" + manifest.Version;
            }

            statusLabel.Text = "Подготовка обновления...";
            // Downloading next to the target keeps the current executable intact until the new
            // file has passed its hash check. A partial file left by an earlier run is removed
            // first.
            var temp = LauncherPath + ".download";
            if (File.Exists(temp)) File.Delete(temp);
            BootstrapLog.Write("Downloading launcher version " + manifest.Version + ".", null);
            await DownloadAsync(manifest, temp);
            BootstrapLog.Write("Launcher download completed.", null);
            statusLabel.Text = "Проверка целостности...";
            percentLabel.Text = "100%";
            detailLabel.Text = "Проверка SHA-256";
            // A mismatch deletes the temporary file and throws, which lands in the catch block
            // with the installed copy untouched.
            if (!VerifyHash(temp, manifest.Sha256))
            {
                File.Delete(temp);
                throw new InvalidOperationException("Загруженный файл не прошёл проверку SHA-256.");
            }

            statusLabel.Text = "Установка обновления...";
            // The old executable is deleted first because File.Move without an overwrite flag
            // throws when the destination exists.
            if (File.Exists(LauncherPath)) File.Delete(LauncherPath);
            File.Move(temp, LauncherPath);
            // The version is written last, so if the move fails the old version string remains and
            // the next run sees a mismatch and downloads again.
            File.WriteAllText(VersionPath, manifest.Version);
            BootstrapLog.Write("Launcher version " + manifest.Version + " installed successfully.", null);
            SetProgress(1);
            titleLabel.Text = "Обновление завершено";
            versionLabel.Text = "v" + manifest.Version;
            statusLabel.Text = "Sellafen Launcher готов к запуску";
            percentLabel.Text = "100%";
            detailLabel.Text = "Обновление успешно установлено";
            continueButton.Enabled = true;
        }
        catch (Exception ex)
        {
            // Covers manifest, network, hash and file errors alike.
            BootstrapLog.Write("Update process failed.", ex);
            percentLabel.Text = "";
            if (File.Exists(LauncherPath))
            {
                titleLabel.Text = "Не удалось проверить обновления";
                // Shows whatever version the file records, or nothing when the file is missing.
                versionLabel.Text = File.Exists(VersionPath) ? "v" + File.ReadAllText(VersionPath).Trim() : "";
                statusLabel.Text = "Можно запустить установленную версию";
                detailLabel.Text = ex.Message;
                continueButton.Enabled = true;
                return;
            }

            titleLabel.Text = "Ошибка обновления";
            versionLabel.Text = "";
            statusLabel.Text = "Sellafen Launcher не удалось установить";
            detailLabel.Text = ex.Message;
            continueButton.Enabled = false;
        }
    }

    /// <summary>
    /// Fetches the manifest and parses it as key=value lines. Blank lines and lines starting with #
    /// are skipped, as are lines with no '=' or with '=' in first position. Keys match
    /// case-insensitively, and a repeated key keeps its last value. Text after the first '=' is the
    /// value, so a value may itself contain '='.
    /// </summary>
    private async Task<LauncherManifest> LoadManifestAsync()
    {
        // The millisecond timestamp in the query gives every request a distinct URL, so a cache
        // keyed on the URL cannot return an earlier manifest.
        var url = BaseUrl + "sellafen-launcher.properties?t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var text = await Http.GetStringAsync(url);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on line feeds and then trimming each line also strips the carriage return of
        // CRLF endings.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                continue;
            var equals = line.IndexOf('=');
            if (equals <= 0)
                continue;
            values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }

        // version, file and sha256 are required; GetRequired throws when any of them is missing or
        // blank.
        var version = GetRequired(values, "version");
        // Only the final path segment is kept, so a value such as dir/launcher.exe downloads
        // launcher.exe from the base address.
        var file = Path.GetFileName(GetRequired(values, "file"));
        var sha = GetRequired(values, "sha256").ToLowerInvariant();
        // size is optional. A missing or unparsable value leaves 0, which DownloadAsync treats as
        // an unknown total when the server also omits Content-Length.
        var size = 0L;
        if (values.TryGetValue("size", out var sizeText))
            long.TryParse(sizeText, out size);
        return new LauncherManifest(version, file, sha, size);
    }

    /// <summary>
    /// Streams the response in 64 KB chunks into the destination file and updates the bar and
    /// labels after every chunk. Completing on headers lets the body be read bit by bit instead of
    /// being buffered whole.
    /// </summary>
    private async Task DownloadAsync(LauncherManifest manifest, string destination)
    {
        var url = BaseUrl + Uri.EscapeDataString(manifest.File);
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // The server's Content-Length takes precedence, and the manifest size is the fallback.
        var total = response.Content.Headers.ContentLength ?? manifest.Size;
        using var input = await response.Content.ReadAsStreamAsync();
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
        var buffer = new byte[64 * 1024];
        long downloaded = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer, 0, buffer.Length);
            if (read <= 0) break;
            await output.WriteAsync(buffer, 0, read);
            downloaded += read;
            // Example: 5 MB of a 20 MB total gives 0.25, shown as 25% and 5.0 MB / 20.0 MB. With
            // no known total, only the downloaded amount is shown and the bar stays empty.
            var progress = total > 0 ? (double)downloaded / total : 0d;
            SetProgress(progress);
            statusLabel.Text = "Загрузка обновления...";
            if (total > 0)
            {
                percentLabel.Text = $"{progress * 100:0}%";
                detailLabel.Text = FormatSize(downloaded) + " / " + FormatSize(total);
            }
            else
            {
                percentLabel.Text = "";
                detailLabel.Text = FormatSize(downloaded);
            }
        }
    }

    /// <summary>
    /// Clamps the fraction to the range 0 to 1 and scales it to the track's current width. Example:
    /// 0.5 on a 560-pixel track gives a 280-pixel fill. A zero-width track leaves the fill
    /// unchanged.
    /// </summary>
    private void SetProgress(double progress)
    {
        progress = Math.Max(0d, Math.Min(progress, 1d));
        var width = progressTrack.ClientSize.Width;
        if (width <= 0) return;
        progressFill.Width = (int)Math.Round(width * progress);
    }

    private static bool VerifyHash(string file, string expected)
    {
        using var stream = File.OpenRead(file);
        using var sha = SHA256.Create();
        // The hex digest has its dashes removed and is lowercased, then compared
        // case-insensitively with the manifest value.
        var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        return string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shell execute starts the executable with the install folder as its working directory, and
    /// the call returns without waiting for the launcher.
    /// </summary>
    private static void StartLauncher() => Process.Start(new ProcessStartInfo
    {
        FileName = LauncherPath,
        WorkingDirectory = InstallDirectory,
        UseShellExecute = true
    });

    /// <summary>
    /// Binary megabytes with one decimal: 1,572,864 bytes gives 1.5 MB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        var mb = bytes / 1024.0 / 1024.0;
        return $"{mb:0.0} MB";
    }

    /// <summary>
    /// Throws both for a missing key and for a key whose value is empty or only whitespace.
    /// </summary>
    private static string GetRequired(Dictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("В manifest отсутствует " + key);
        return value;
    }

    /// <summary>
    /// Parsed manifest. LoadManifestAsync lowercases Sha256 and reduces File to a bare file name,
    /// and Size is 0 when absent.
    /// </summary>
    private sealed record LauncherManifest(string Version, string File, string Sha256, long Size);
}
