/*
 * Runs the launcher's update-and-launch flow and shows its progress. When the window is first
 * shown, and again from Play, Check Again and Verify / Repair, RunUpdateFlowAsync loads settings
 * and fetches the release channel. If a newer launcher setup is listed, it hands off to that setup
 * and closes. Otherwise it verifies the installation, applies an incremental or full update with
 * progress reports, then launches the game or waits for the user. _busy blocks a second run while
 * one is active, _onlineReady and _offlineAvailable decide which buttons SetBusy enables, and the
 * transfer clock with its start-byte baseline turns byte reports into speed and time remaining.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using NorleTro.Launcher.Services;

namespace NorleTro.Launcher;

public sealed class MainForm : Form
{
    /// <summary>
    /// Passed unchanged to GameProcessLauncher.Launch whenever the game is started.
    /// </summary>
    private readonly string[] _launchArgs;
    /// <summary>
    /// Not readonly because a successful repair clears it, so only the first completed run is
    /// forced into full verification.
    /// </summary>
    private bool _forceFullRepair;
    /// <summary>
    /// When set, the game is not started automatically after verification, and the ready text says
    /// the game was closed.
    /// </summary>
    private readonly bool _returnFromGame;
    private readonly Label _brandLabel = new();
    private readonly Label _titleLabel = new();
    private readonly Label _statusLabel = new();
    private readonly Label _detailLabel = new();
    private readonly Label _versionLabel = new();
    private readonly Label _releaseLabel = new();
    private readonly Label _transferLabel = new();
    /// <summary>
    /// Progress runs from 0 to 1000 rather than 0 to 100, so fractions keep tenths of a percent.
    /// </summary>
    private readonly NorleTroProgressBar _progress = new();
    private readonly NorleTroButton _playButton = new() { Tone = NorleTroButtonTone.Primary };
    private readonly NorleTroButton _retryButton = new() { Tone = NorleTroButtonTone.Secondary };
    private readonly NorleTroButton _offlineButton = new() { Tone = NorleTroButtonTone.Secondary };
    private readonly NorleTroButton _repairButton = new() { Tone = NorleTroButtonTone.Secondary };
    private readonly NorleTroButton _settingsButton = new() { Tone = NorleTroButtonTone.Quiet };
    private readonly NorleTroButton _minimizeButton = new() { Tone = NorleTroButtonTone.Quiet };
    private readonly NorleTroButton _exitButton = new() { Tone = NorleTroButtonTone.Danger };
    private readonly NorleTroButton _quarantineButton = new() { Tone = NorleTroButtonTone.Quiet };
    /// <summary>
    /// Replaced at the start of each run and cancelled when the form closes.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Measures time since the current transfer baseline; UpdateTransferProgress restarts it when a
    /// new transfer begins.
    /// </summary>
    private Stopwatch? _transferClock;
    /// <summary>
    /// Byte count at the moment the clock started; speed is computed only from bytes received after
    /// this point.
    /// </summary>
    private long _transferStartBytes;
    /// <summary>
    /// True while RunUpdateFlowAsync is running; a second call returns at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only after a check or update completes; required to enable Play.
    /// </summary>
    private bool _onlineReady;
    /// <summary>
    /// Enables Launch Offline only while _onlineReady is false, e.g. after a failed or timed-out
    /// check when an installed client was found.
    /// </summary>
    private bool _offlineAvailable;

    public MainForm(string[] launchArgs, bool forceFullRepair = false, bool returnFromGame = false)
    {
        _launchArgs = launchArgs;
        _forceFullRepair = forceFullRepair;
        _returnFromGame = returnFromGame;
        Text = "NorleTro Launcher";
        ClientSize = new Size(820, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(22, 27, 36);
        ForeColor = Color.FromArgb(230, 235, 242);
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;

        _brandLabel.Text = "LIVE WORLD CLIENT";
        _brandLabel.Font = new Font("Segoe UI Semibold", 8f, FontStyle.Bold);
        _brandLabel.ForeColor = Color.FromArgb(125, 177, 179);
        _brandLabel.AutoSize = true;
        _brandLabel.Location = new Point(26, 16);
        _titleLabel.Text = "NORLETRO";
        _titleLabel.Font = new Font("Georgia", 24f, FontStyle.Bold);
        _titleLabel.ForeColor = Color.FromArgb(226, 190, 104);
        _titleLabel.AutoSize = true;
        _titleLabel.Location = new Point(22, 33);
        _versionLabel.Text = $"Launcher {GetLauncherVersion()}";
        _versionLabel.ForeColor = Color.FromArgb(164, 174, 188);
        _versionLabel.TextAlign = ContentAlignment.MiddleRight;
        _versionLabel.Location = new Point(480, 36);
        _versionLabel.Size = new Size(300, 24);
        _statusLabel.Text = "Checking every installed file...";
        _statusLabel.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
        _statusLabel.AutoSize = true;
        _statusLabel.Location = new Point(24, 96);
        _detailLabel.Text = "";
        _detailLabel.Font = new Font("Segoe UI", 9.5f);
        _detailLabel.AutoSize = false;
        _detailLabel.Location = new Point(24, 125);
        _detailLabel.Size = new Size(772, 38);
        _releaseLabel.ForeColor = Color.FromArgb(164, 174, 188);
        _releaseLabel.Location = new Point(24, 165);
        _releaseLabel.Size = new Size(772, 22);
        _progress.Location = new Point(24, 193);
        _progress.Size = new Size(772, 24);
        _progress.Minimum = 0;
        // Example: a fraction of 0.4567 becomes (int)(456.7) = 456.
        _progress.Maximum = 1000;
        _transferLabel.ForeColor = Color.FromArgb(181, 194, 210);
        _transferLabel.Location = new Point(24, 223);
        _transferLabel.Size = new Size(772, 22);

        _playButton.Text = "Play";
        _playButton.Location = new Point(24, 255);
        _playButton.Size = new Size(132, 38);
        _playButton.Enabled = false;
        // Play does not start the game directly: it runs the whole check again with forceLaunch,
        // so the game starts only after verification succeeds.
        _playButton.Click += async (_, _) => await RunUpdateFlowAsync(forceLaunch: true);

        _retryButton.Text = "Check Again";
        _retryButton.Location = new Point(166, 255);
        _retryButton.Size = new Size(118, 38);
        _retryButton.Enabled = false;
        _retryButton.Click += async (_, _) => await RunUpdateFlowAsync(forceLaunch: false);

        _offlineButton.Text = "Launch Offline";
        _offlineButton.Location = new Point(294, 255);
        _offlineButton.Size = new Size(134, 38);
        _offlineButton.Enabled = false;
        // Skips the release channel entirely and only needs the game executable on disk.
        _offlineButton.Click += (_, _) => TryLaunchGame(allowMissingUpdate: true);

        _repairButton.Text = "Verify / Repair";
        _repairButton.Location = new Point(438, 255);
        _repairButton.Size = new Size(124, 38);
        // repairOnly forces full verification and stops after repair without launching.
        _repairButton.Click += async (_, _) => await RunUpdateFlowAsync(forceLaunch: false, repairOnly: true);

        _settingsButton.Text = "Settings";
        _settingsButton.Location = new Point(572, 255);
        _settingsButton.Size = new Size(100, 38);
        _settingsButton.Click += (_, _) => ShowLauncherSettings();

        _minimizeButton.Text = "Minimize";
        _minimizeButton.Location = new Point(682, 255);
        _minimizeButton.Size = new Size(114, 38);
        _minimizeButton.Click += (_, _) => WindowState = FormWindowState.Minimized;

        _quarantineButton.Text = "Review Quarantine";
        _quarantineButton.Location = new Point(24, 313);
        _quarantineButton.Size = new Size(178, 38);
        _quarantineButton.Click += (_, _) =>
        {
            using QuarantineForm dialog = new(new QuarantineService());
            dialog.ShowDialog(this);
            // Run after the dialog closes, so the button's count reflects files the user handled
            // in it.
            RefreshQuarantineButton();
        };

        _exitButton.Text = "Exit Launcher";
        _exitButton.Location = new Point(658, 313);
        _exitButton.Size = new Size(138, 38);
        _exitButton.Click += (_, _) => Close();

        Controls.AddRange(
        [
            _brandLabel, _titleLabel, _versionLabel, _statusLabel, _detailLabel, _releaseLabel, _progress,
            _transferLabel, _playButton, _retryButton, _offlineButton, _repairButton, _settingsButton,
            _minimizeButton, _quarantineButton, _exitButton
        ]);

        // The first check starts only once the window is visible, so status changes appear from
        // the start.
        Shown += async (_, _) => await RunUpdateFlowAsync(forceLaunch: false);
    }

    private async Task RunUpdateFlowAsync(bool forceLaunch, bool repairOnly = false)
    {
        // Guard against overlapping runs; the buttons that start a run are also disabled while
        // busy.
        if (_busy)
        {
            return;
        }

        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        // Cleared before SetBusy, so Play and Launch Offline stay disabled until this run decides
        // again.
        _onlineReady = false;
        _offlineAvailable = false;
        SetBusy(true);
        _statusLabel.Text = repairOnly ? "Preparing a complete verification..." : "Connecting to the production release channel...";
        _detailLabel.Text = "Checking release and installation information.";
        _releaseLabel.Text = "Production channel";
        _transferLabel.Text = "";
        _progress.Tone = NorleTroProgressTone.Active;
        _progress.Value = 0;
        ResetTransferProgress(0);

        try
        {
            // Settings are read again on each run, so an edited API base takes effect on Check
            // Again.
            LauncherSettings settings = LauncherSettings.Load();
            ReleaseChannelClient client = new(settings.ApiBase);
            UpdateService updater = new(client);
            string localVersion = updater.ReadLocalVersion();
            _versionLabel.Text = $"Launcher {GetLauncherVersion()}  |  Installed {FormatVersion(localVersion)}";

            ReleaseChannelManifest channel = await client.FetchChannelAsync(token);

            // When a launcher update was started the form is already closing, so the game check is
            // skipped.
            if (await TryStartLauncherUpdateAsync(client, channel, token))
            {
                return;
            }

            // A missing game artifact becomes an ordinary failure and is shown through the general
            // catch below.
            ReleaseArtifact? artifact = ReleaseChannelClient.SelectGameArtifact(channel, settings.AllowDevelopmentBuilds)
                ?? throw new InvalidOperationException("No Win64 Shipping game artifact is listed on the release channel yet.");
            _releaseLabel.Text = $"{channel.Channel} channel  |  Latest {channel.LatestVersion}  |  Package {FormatBytes(artifact.SizeBytes)}";
            // An empty local version means nothing is installed yet.
            _detailLabel.Text = localVersion.Length == 0
                ? $"NorleTro {channel.LatestVersion} is ready to install."
                : $"Installed {localVersion}; production release {channel.LatestVersion}.";
            _statusLabel.Text = "Checking installed files...";

            // Full verification is used for a forced repair or Verify / Repair; otherwise
            // UpdateService decides how deep to check.
            InstallationCheck check = await updater.CheckInstallationAsync(channel, artifact, forceFullVerification: _forceFullRepair || repairOnly, token);
            if (check.NeedsRepair)
            {
                _statusLabel.Text = localVersion.Length == 0 ? "Installing NorleTro..." : "Updating or repairing NorleTro...";
                // Progress<T> created here posts each report to the UI thread, so the callback can
                // set control text. Reports with a zero total only change the status line.
                IProgress<UpdateProgress> progress = new Progress<UpdateProgress>(report =>
                {
                    _statusLabel.Text = report.Status;
                    if (report.BytesTotal > 0)
                    {
                        // Example: 30 MB of 120 MB gives 0.25, so the bar shows 250 of 1000; the
                        // clamp keeps overshooting reports at 1000.
                        double fraction = Math.Clamp(report.BytesReceived / (double)report.BytesTotal, 0, 1);
                        _progress.Value = (int)(fraction * 1000);
                        _detailLabel.Text = $"Release {channel.LatestVersion}  |  {FormatBytes(report.BytesReceived)} / {FormatBytes(report.BytesTotal)}";
                        UpdateTransferProgress(report);
                    }
                });
                // A null plan means no incremental path exists, so the full download below is
                // used.
                IncrementalUpdatePlan? incremental = updater.TryPlanIncrementalUpdate(artifact, check.BuildManifest);
                bool appliedIncrementally = false;
                if (incremental is not null)
                {
                    try
                    {
                        await updater.ApplyIncrementalUpdateAsync(channel, artifact, check.BuildManifest, incremental, progress, token);
                        appliedIncrementally = true;
                    }
                    catch (Exception) when (!token.IsCancellationRequested)
                    {
                        // Any failure other than this run's cancellation falls back to the full
                        // client; a cancellation passes through to the outer handlers.
                        _statusLabel.Text = "Incremental update failed, downloading the full client...";
                        // Resets the baseline so the full download's speed is not measured against
                        // bytes from the failed attempt.
                        ResetTransferProgress(0);
                    }
                }

                if (!appliedIncrementally)
                {
                    await updater.ApplyUpdateAsync(channel, artifact, check.BuildManifest, progress, token);
                }
            }
            else
            {
                // Nothing needed repair, so the bar is filled and no transfer is reported.
                _statusLabel.Text = "Client is up to date.";
                _progress.Value = 1000;
                _transferLabel.Text = "No download required.";
                _detailLabel.Text = check.QuarantinedFileCount > 0
                    ? $"{check.Detail} Quarantined {check.QuarantinedFileCount} unauthorized file(s)."
                    : check.Detail;
            }

            // Both flags are set only on this success path; the catch blocks leave _onlineReady
            // false.
            _onlineReady = true;
            _offlineAvailable = true;
            _progress.Tone = NorleTroProgressTone.Ready;
            // A repair run ends here without launching. The forced flag is cleared so a later
            // Check Again does a normal check.
            if (_forceFullRepair || repairOnly)
            {
                _statusLabel.Text = "Repair complete. All managed files are verified.";
                _progress.Value = 1000;
                _forceFullRepair = false;
                return;
            }

            // Quarantined files hold back the automatic launch, but an explicit Play (forceLaunch)
            // still starts the game.
            QuarantineSummary quarantine = new QuarantineService().GetSummary();
            if (!forceLaunch && quarantine.FileCount > 0)
            {
                _statusLabel.Text = "Client ready. Review quarantined files or click Play.";
                return;
            }

            LauncherPreferences launcherPreferences = LauncherPreferences.Load();
            // Play always launches. Otherwise the game starts on its own only if the user did not
            // just return from the game and the preference asks for it.
            if (forceLaunch || (!_returnFromGame && launcherPreferences.LaunchAutomaticallyWhenReady))
            {
                TryLaunchGame(allowMissingUpdate: false);
            }
            else
            {
                _statusLabel.Text = _returnFromGame ? "Returned from NorleTro." : "Ready to play.";
                _detailLabel.Text = _returnFromGame
                    ? $"NorleTro {channel.LatestVersion} is closed. Choose Play whenever you are ready."
                    : $"NorleTro {channel.LatestVersion} is verified and ready.";
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // A cancellation that did not come from this run's token is reported as a timeout.
            _progress.Tone = NorleTroProgressTone.Error;
            _statusLabel.Text = "Update check timed out.";
            _detailLabel.Text = "The update service did not respond in time. Check the connection, then choose Check Again.";
            // Built with a fresh updater; if settings or construction fail, TryCreateUpdater
            // returns null and offline play stays off.
            _offlineAvailable = TryCreateUpdater()?.HasRecordedInstallation() == true;
            _transferLabel.Text = _offlineAvailable ? "A verified installed client is available for offline play." : "No verified offline client is available.";
        }
        catch (OperationCanceledException)
        {
            // This run's own token was cancelled, for example by a newer run or by the form
            // closing.
            _progress.Tone = NorleTroProgressTone.Error;
            _statusLabel.Text = "Update cancelled.";
            _detailLabel.Text = "No installed files were changed after cancellation.";
        }
        catch (Exception exception)
        {
            _progress.Tone = NorleTroProgressTone.Error;
            _statusLabel.Text = "Update check failed.";
            // The exception is turned into user text by
            // ReleaseChannelClient.DescribeConnectionFailure.
            _detailLabel.Text = $"{ReleaseChannelClient.DescribeConnectionFailure(exception)} Choose Check Again to retry.";
            _offlineAvailable = TryCreateUpdater()?.HasRecordedInstallation() == true;
            _transferLabel.Text = _offlineAvailable ? "A verified installed client is available for offline play." : "No verified offline client is available.";
        }
        finally
        {
            // Always releases the busy state, so button states reflect the flags this run left
            // behind.
            SetBusy(false);
            RefreshQuarantineButton();
        }
    }

    private async Task<bool> TryStartLauncherUpdateAsync(ReleaseChannelClient client, ReleaseChannelManifest channel, CancellationToken cancellationToken)
    {
        // When the channel lists no launcher artifact, the game flow continues unchanged.
        ReleaseArtifact? launcherArtifact = ReleaseChannelClient.SelectLauncherArtifact(channel);
        if (launcherArtifact is null)
        {
            return false;
        }

        LauncherUpdateService updater = new(client);
        // Returns false when the installed launcher needs no update.
        if (!updater.NeedsUpdate(launcherArtifact))
        {
            return false;
        }

        _statusLabel.Text = "Updating launcher...";
        ResetTransferProgress(0);
        IProgress<(long Received, long Total)> progress = new Progress<(long Received, long Total)>(report =>
        {
            // A zero total gives a fraction of 0, which avoids dividing by zero.
            double fraction = report.Total > 0 ? Math.Clamp(report.Received / (double)report.Total, 0, 1) : 0;
            _progress.Value = (int)(fraction * 1000);
            _detailLabel.Text = $"Launcher {launcherArtifact.Version}  |  {FormatBytes(report.Received)} / {FormatBytes(report.Total)}";
            // Wrapped with a status that starts with "Downloading", so UpdateTransferProgress
            // shows speed and time remaining for it.
            UpdateTransferProgress(new UpdateProgress("Downloading launcher update...", report.Received, report.Total));
        });

        string setupPath = await updater.DownloadVerifiedSetupAsync(launcherArtifact, progress, cancellationToken);
        _statusLabel.Text = "Restarting launcher setup...";
        // The pending forced-repair flag is passed to the setup so the next launcher run can keep
        // it.
        LauncherUpdateService.StartSetupAndExitLauncher(setupPath, _forceFullRepair);
        Close();
        return true;
    }

    private static UpdateService? TryCreateUpdater()
    {
        // Any failure, such as unreadable settings, yields null, which callers treat as no
        // recorded installation.
        try { return new UpdateService(new ReleaseChannelClient(LauncherSettings.Load().ApiBase)); }
        catch { return null; }
    }

    private void TryLaunchGame(bool allowMissingUpdate)
    {
        try
        {
            // A missing executable is thrown so it is reported through the same catch as a launch
            // failure.
            if (!File.Exists(InstallPaths.ResolveGameExecutable()))
            {
                throw new FileNotFoundException("Game is not installed yet.");
            }

            GameProcessLauncher.Launch(_launchArgs);
            // The preference chooses between closing the launcher and keeping it minimized for
            // status and repair.
            if (LauncherPreferences.Load().CloseLauncherAfterGameStarts)
            {
                Close();
            }
            else
            {
                _statusLabel.Text = "Game is running.";
                _detailLabel.Text = "The launcher will remain available for status and repair.";
                // Only the caption changes; the Play click handler is still the one set in the
                // constructor.
                _playButton.Text = "Bring to Front";
                WindowState = FormWindowState.Minimized;
            }
        }
        catch (Exception exception)
        {
            _progress.Tone = NorleTroProgressTone.Error;
            _statusLabel.Text = allowMissingUpdate ? "Offline launch failed." : "Launch failed.";
            _detailLabel.Text = exception.Message;
            // Offline play is offered again only if the executable is still present.
            _offlineAvailable = File.Exists(InstallPaths.ResolveGameExecutable());
            // Recomputes button states with the error flags set above.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Play needs an idle launcher, a successful check and the executable on disk. Launch
        // Offline is shown only when the online check did not succeed but an offline client
        // exists.
        bool executableReady = File.Exists(InstallPaths.ResolveGameExecutable());
        _playButton.Enabled = !busy && _onlineReady && executableReady;
        _retryButton.Enabled = !busy;
        _offlineButton.Enabled = !busy && !_onlineReady && _offlineAvailable;
        _repairButton.Enabled = !busy;
        _settingsButton.Enabled = !busy;
        _quarantineButton.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private void ShowLauncherSettings()
    {
        LauncherPreferences preferences = LauncherPreferences.Load();
        using LauncherSettingsForm dialog = new(preferences);
        // Nothing is reported unless the dialog closes with OK.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _statusLabel.Text = "Launcher settings saved.";
        // Reads the same preferences instance handed to the dialog, not a fresh load.
        _detailLabel.Text = preferences.LaunchAutomaticallyWhenReady
            ? "The game will start automatically after verification."
            : "The launcher will wait for you to choose Play after verification.";
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops any run still in progress before the token source is disposed.
        _cts?.Cancel();
        _cts?.Dispose();
        base.OnFormClosed(e);
    }

    private void ResetTransferProgress(long received)
    {
        // Sets the baseline bytes and restarts the clock together, so speed always covers the same
        // interval.
        _transferStartBytes = received;
        _transferClock = Stopwatch.StartNew();
    }

    private void UpdateTransferProgress(UpdateProgress report)
    {
        // Non-download statuses show their text; if all bytes arrived it is prefixed, e.g.
        // "Extracting files." becomes "Download complete  |  Extracting files".
        if (!report.Status.StartsWith("Downloading", StringComparison.OrdinalIgnoreCase))
        {
            _transferLabel.Text = report.BytesTotal > 0 && report.BytesReceived >= report.BytesTotal
                ? $"Download complete  |  {report.Status.TrimEnd('.')}"
                : report.Status;
            return;
        }

        // Zero bytes marks the start of a new transfer, so the baseline is reset to zero.
        if (report.BytesReceived == 0)
        {
            ResetTransferProgress(0);
            _transferLabel.Text = "Starting transfer...";
            return;
        }

        // A count below the baseline means a new transfer has begun, for example the full download
        // after a failed incremental one, so the baseline moves to this report.
        if (_transferClock is null || report.BytesReceived < _transferStartBytes)
        {
            ResetTransferProgress(report.BytesReceived);
        }

        // Elapsed time is held at 1 ms or more so the division below never divides by zero.
        double elapsed = Math.Max(_transferClock!.Elapsed.TotalSeconds, 0.001);
        double bytesPerSecond = Math.Max(0, report.BytesReceived - _transferStartBytes) / elapsed;
        // Below 1 B/s, for example right after a rebase when no new bytes have arrived, no
        // meaningful estimate exists.
        if (bytesPerSecond < 1)
        {
            _transferLabel.Text = "Starting transfer...";
            return;
        }

        // Example: 40 MB remaining at 2 MB/s gives 20 seconds, shown as "2 MB/s  |  20s
        // remaining".
        TimeSpan remaining = TimeSpan.FromSeconds(Math.Max(0, report.BytesTotal - report.BytesReceived) / bytesPerSecond);
        _transferLabel.Text = $"{FormatBytes((long)bytesPerSecond)}/s  |  {FormatDuration(remaining)} remaining";
    }

    private void RefreshQuarantineButton()
    {
        try
        {
            // Any failure reading the quarantine falls back to the plain caption.
            QuarantineSummary summary = new QuarantineService().GetSummary();
            _quarantineButton.Text = summary.FileCount > 0 ? $"Review Quarantine ({summary.FileCount})" : "Review Quarantine";
        }
        catch
        {
            _quarantineButton.Text = "Review Quarantine";
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using LinearGradientBrush brush = new(ClientRectangle, Color.FromArgb(15, 22, 31), Color.FromArgb(25, 37, 43), LinearGradientMode.Horizontal);
        // Paints the horizontal gradient across the whole client area before the decorations.
        e.Graphics.FillRectangle(brush, ClientRectangle);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using Pen ring = new(Color.FromArgb(34, 113, 151, 153), 2f);
        using Pen innerRing = new(Color.FromArgb(24, 210, 173, 87), 1f);
        Point center = new(ClientSize.Width - 72, 46);
        e.Graphics.DrawEllipse(ring, center.X - 42, center.Y - 42, 84, 84);
        e.Graphics.DrawEllipse(innerRing, center.X - 28, center.Y - 28, 56, 56);
        e.Graphics.DrawLine(innerRing, center.X - 48, center.Y, center.X + 48, center.Y);
        e.Graphics.DrawLine(innerRing, center.X, center.Y - 48, center.X, center.Y + 48);
        using Pen rule = new(Color.FromArgb(138, 182, 143, 64), 1f);
        // A divider under the title, inset 24 px on each side.
        e.Graphics.DrawLine(rule, 24, 78, ClientSize.Width - 24, 78);
        // A translucent panel behind the status, progress and transfer labels, from y 86 to 251,
        // ending just above the button row at 255.
        Rectangle panel = new(16, 86, ClientSize.Width - 32, 165);
        using SolidBrush panelFill = new(Color.FromArgb(152, 12, 18, 27));
        using Pen panelBorder = new(Color.FromArgb(112, 74, 91, 101), 1f);
        e.Graphics.FillRectangle(panelFill, panel);
        e.Graphics.DrawRectangle(panelBorder, panel);
    }

    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB"];
        double value = bytes;
        int suffix = 0;
        // Divides by 1024 until the value is under 1024 or the unit is GB. Example: 1536 gives
        // "1.5 KB", and 5 TB stays at "5120 GB".
        while (value >= 1024 && suffix < suffixes.Length - 1)
        {
            value /= 1024;
            ++suffix;
        }
        return $"{value:0.##} {suffixes[suffix]}";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Partial seconds and minutes round up. Examples: 45.2 s gives "46s", 90 s gives "2m", and
        // 3 h 5 min gives "3h 5m".
        if (duration.TotalSeconds < 1) return "less than a second";
        if (duration.TotalMinutes < 1) return $"{Math.Ceiling(duration.TotalSeconds):0}s";
        if (duration.TotalHours < 1) return $"{Math.Ceiling(duration.TotalMinutes):0}m";
        return $"{(int)duration.TotalHours}h {duration.Minutes}m";
    }

    private static string FormatVersion(string version)
    {
        // A blank version from ReadLocalVersion means no recorded installation.
        return string.IsNullOrWhiteSpace(version) ? "not installed" : version;
    }

    private static string GetLauncherVersion()
    {
        // Shows major.minor.build from the assembly version, or "unknown" when the assembly has
        // none.
        return typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    }

}
