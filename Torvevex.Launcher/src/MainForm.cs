/*
 * Runs the launcher window: a dark header with the client and guard build numbers, a status line
 * with a coloured dot, a progress bar, a Standard/Stabilized runtime selector, a Play button and a
 * timestamped log. Once the window is shown it runs the auto-update workflow. Play saves the
 * chosen runtime, resolves the game executable and runs the play workflow. Both workflows report
 * back through SetStatus and SetProgress, which, like the other UI setters, re-post themselves
 * with BeginInvoke when called off the UI thread. Two hidden radio buttons hold the runtime choice
 * and the segment buttons only mirror their state. Closing the form tries to apply pending
 * updates.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Torvevex.Shared;

namespace Torvevex.Launcher;

/// <summary>Dark WinForms launcher for the legacy game client.</summary>
public sealed class MainForm : Form
{
    private readonly Panel _headerPanel;
    private readonly PictureBox _crest;
    private readonly Label _titleLabel;
    private readonly Label _subtitleLabel;
    private readonly Label _versionLabel;
    private readonly Panel _statusPanel;
    private readonly Panel _dotHost;
    /// <summary>
    /// Read by the dot's Paint handler; SetStatusState changes it and then invalidates the dot
    /// panel so the new colour is drawn.
    /// </summary>
    private Color _statusDotColor;
    private readonly Label _statusLabel;
    private readonly Label _percentLabel;
    private readonly Panel _progressTrack;
    private readonly Panel _progressFill;
    private readonly Label _progressMeta;
    private readonly Panel _runtimePanel;
    private readonly Panel _segment;
    private readonly Button _standardSegment;
    private readonly Button _stabilizedSegment;
    /// <summary>
    /// These invisible radios are the single source of the runtime choice; SelectedRuntime and
    /// SyncSegmentFromRadios both read _stabilizedRadio.Checked.
    /// </summary>
    private readonly RadioButton _standardRadio;
    private readonly RadioButton _stabilizedRadio;
    private readonly Button _playButton;
    private readonly Panel _playHost;
    private readonly TextBox _logBox;
    /// <summary>
    /// Null means no determinate fraction; it is kept so the track's Resize handler can redraw the
    /// fill at the new width.
    /// </summary>
    private double? _lastProgressFraction;

    public MainForm()
    {
        _headerPanel = new Panel
        {
            Height = 74,
            Dock = DockStyle.Top,
        };

        _crest = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(48, 48),
            Location = new Point(14, 12),
            BackColor = Color.Transparent,
        };

        _titleLabel = new Label
        {
            AutoSize = true,
        };

        _subtitleLabel = new Label
        {
            AutoSize = true,
        };

        _versionLabel = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.TopRight,
            Dock = DockStyle.Right,
            Width = 150,
            AutoEllipsis = true,
        };

        _statusPanel = new Panel
        {
            Height = 30,
            Dock = DockStyle.Top,
            Padding = new Padding(16, 9, 16, 4),
        };

        _dotHost = new Panel
        {
            Dock = DockStyle.Left,
            Width = 16,
        };
        _statusDotColor = LauncherUiTheme.Accent;

        _statusLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
        };

        _percentLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Right,
            Width = 52,
            TextAlign = ContentAlignment.MiddleRight,
        };

        _progressTrack = new Panel
        {
            Dock = DockStyle.Top,
            Visible = false,
        };

        _progressFill = new Panel();

        _progressMeta = new Label
        {
            AutoSize = false,
            Height = 16,
            Dock = DockStyle.Top,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 16, 0),
        };

        _runtimePanel = new Panel
        {
            Height = 74,
            Dock = DockStyle.Top,
            Padding = new Padding(16, 4, 16, 12),
        };

        _segment = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            Padding = new Padding(3),
        };

        _standardSegment = new Button
        {
            Text = "Standard\nRecommended",
            Dock = DockStyle.Left,
        };

        _stabilizedSegment = new Button
        {
            Text = "Stabilized\nOlder PCs",
            Dock = DockStyle.Right,
        };

        _standardRadio = new RadioButton
        {
            Text = "Standard",
            AutoSize = true,
            Checked = true,
            Visible = false,
        };

        _stabilizedRadio = new RadioButton
        {
            Text = "Stabilized",
            AutoSize = true,
            Visible = false,
        };

        _playButton = new Button
        {
            Text = "Play",
            Dock = DockStyle.Fill,
        };

        _playHost = new Panel
        {
            Dock = DockStyle.Top,
            Height = 55,
            Padding = new Padding(16, 0, 16, 11),
        };

        _logBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
        };

        Text = "Torvevex Legends";
        Width = 480;
        Height = 440;
        MinimumSize = new Size(420, 380);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        Icon? appIcon = null;
        // If the icon cannot be read, the form keeps its default icon and the header crest loader
        // receives null.
        try
        {
            appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (appIcon is not null)
            {
                Icon = appIcon;
            }
        }
        catch
        {
            // Non-fatal.
        }

        LauncherUiTheme.ApplyDarkForm(this);
        BuildHeader(appIcon);
        BuildStatusBand();
        BuildRuntimeSegment();

        LauncherUiTheme.StylePrimaryButton(_playButton);
        LauncherUiTheme.StyleLogBox(_logBox);
        LauncherUiTheme.StyleUpdateProgress(_progressTrack, _progressFill);
        // The fill panel lives inside the track, and every resize recomputes its size from the
        // last reported fraction.
        _progressTrack.Controls.Add(_progressFill);
        _progressTrack.Resize += (_, _) =>
            LauncherUiTheme.SetUpdateProgress(_progressTrack, _progressFill, _lastProgressFraction);

        _progressMeta.ForeColor = LauncherUiTheme.TextMuted;
        _progressMeta.BackColor = LauncherUiTheme.Background;
        _progressMeta.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        _progressMeta.Text = string.Empty;

        var logHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 0, 16, 16),
            BackColor = LauncherUiTheme.Background,
        };
        logHost.Controls.Add(_logBox);

        _playHost.BackColor = LauncherUiTheme.Background;
        _playHost.Controls.Add(_playButton);
        // OnPlayClickedAsync catches its own exceptions, so this async handler does not surface
        // them.
        _playButton.Click += async (_, _) => await OnPlayClickedAsync();

        // WinForms docks controls from the last added to the first, so the header added last takes
        // the top edge, the bands stack below it in reverse order of these calls, and the Fill log
        // host added first takes whatever space is left.
        Controls.Add(logHost);
        Controls.Add(_playHost);
        Controls.Add(_runtimePanel);
        Controls.Add(_progressMeta);
        Controls.Add(_progressTrack);
        Controls.Add(_statusPanel);
        Controls.Add(_headerPanel);
        // Adding both radios to the same parent makes them one radio group.
        Controls.Add(_standardRadio);
        Controls.Add(_stabilizedRadio);
        _standardRadio.SendToBack();
        _stabilizedRadio.SendToBack();

        // The segment buttons were styled with Standard selected; syncing after loading the saved
        // preference makes them match the radios.
        LoadRuntimePreference();
        SyncSegmentFromRadios();

        // Updates start only after the window is first displayed, and the Play button stays
        // disabled until they finish or fail.
        Shown += async (_, _) => await RunStartupUpdatesAsync();
        FormClosing += (_, _) => OnLauncherClosing();

        // This message is replaced as soon as the startup update workflow begins reporting.
        SetStatusState("Ready — choose Standard or Stabilized, then press Play.", LauncherUiTheme.StatusTone.Ready);
    }

    private void BuildHeader(Icon? appIcon)
    {
        _headerPanel.BackColor = LauncherUiTheme.Surface;

        // The crest is optional; with one, the text moves right by the crest width plus a gap: 14
        // + 48 + 13 = 75.
        var crest = LauncherUiTheme.TryLoadCrest(appIcon, 48);
        var textX = 14;
        if (crest is not null)
        {
            _crest.Image = crest;
            _headerPanel.Controls.Add(_crest);
            textX = 14 + 48 + 13;
        }

        _titleLabel.Text = "Torvevex Legends";
        _titleLabel.Font = new Font("Segoe UI Semibold", 13.5f, FontStyle.Bold, GraphicsUnit.Point);
        _titleLabel.Location = new Point(textX, 14);
        LauncherUiTheme.StyleMutedLabel(_titleLabel, isMuted: false);

        _subtitleLabel.Text = "LAUNCHER";
        _subtitleLabel.Font = new Font("Segoe UI", 7.5f, FontStyle.Regular, GraphicsUnit.Point);
        _subtitleLabel.Location = new Point(textX + 2, 42);
        LauncherUiTheme.StyleMutedLabel(_subtitleLabel, isMuted: true);

        _versionLabel.Text = BuildVersionText();
        _versionLabel.Font = new Font("Segoe UI", 7.75f, FontStyle.Regular, GraphicsUnit.Point);
        _versionLabel.Location = new Point(0, 10);
        _versionLabel.Height = 54;
        LauncherUiTheme.StyleMutedLabel(_versionLabel, isMuted: true);

        var headerBorder = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 2,
            BackColor = LauncherUiTheme.Border,
        };

        // The version label is docked right and the border docked bottom, while the title and
        // subtitle keep their fixed locations.
        _headerPanel.Controls.Add(_versionLabel);
        _headerPanel.Controls.Add(_titleLabel);
        _headerPanel.Controls.Add(_subtitleLabel);
        _headerPanel.Controls.Add(headerBorder);
    }

    /// <summary>
    /// Any failure while locating the install or loading the config leaves the version label empty
    /// instead of breaking form construction.
    /// </summary>
    private string BuildVersionText()
    {
        try
        {
            var installRoot = TorvevexPaths.InstallRoot();
            var config = ClientConfig.LoadOrCreate(installRoot);
            var client = ShortVersion(config.LauncherBuild, "launcher-");
            var guard = ShortVersion(config.GuardBuild, "guard-");
            return $"Client {client}\nGuard {guard}";
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Shortens a build string to its leading run of letters, digits and dots after an optional
    /// case-insensitive prefix. For example, "launcher-1.4.2+abc" becomes "1.4.2". A value starting
    /// with another character, such as "+x", keeps split at 0 and is returned whole. Blank input,
    /// or input that is only the prefix, gives "—".
    /// </summary>
    private static string ShortVersion(string build, string prefix)
    {
        if (string.IsNullOrWhiteSpace(build))
        {
            return "—";
        }

        var value = build.Trim();
        if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            value = value[prefix.Length..];
        }

        var split = 0;
        while (split < value.Length && (char.IsLetterOrDigit(value[split]) || value[split] == '.'))
        {
            split++;
        }

        var trimmed = split > 0 ? value[..split] : value;
        return string.IsNullOrWhiteSpace(trimmed) ? "—" : trimmed;
    }

    private void BuildStatusBand()
    {
        _statusPanel.BackColor = LauncherUiTheme.Background;

        _dotHost.BackColor = LauncherUiTheme.Background;
        // Draws a 9-pixel dot centred vertically, over a 15-pixel halo of the same colour at alpha
        // 48 that extends 3 pixels past it on every side.
        _dotHost.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var dotSize = 9;
            var dotX = 1;
            var dotY = (_dotHost.ClientSize.Height - dotSize) / 2;
            using var glow = new SolidBrush(Color.FromArgb(48, _statusDotColor));
            e.Graphics.FillEllipse(glow, dotX - 3, dotY - 3, dotSize + 6, dotSize + 6);
            using var dot = new SolidBrush(_statusDotColor);
            e.Graphics.FillEllipse(dot, dotX, dotY, dotSize, dotSize);
        };

        _statusLabel.Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.AutoEllipsis = true;
        LauncherUiTheme.StyleMutedLabel(_statusLabel, isMuted: false);
        _statusLabel.BackColor = LauncherUiTheme.Background;

        _percentLabel.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        LauncherUiTheme.StyleMutedLabel(_percentLabel, isMuted: true);
        _percentLabel.BackColor = LauncherUiTheme.Background;
        _percentLabel.Text = string.Empty;

        _statusPanel.Controls.Add(_statusLabel);
        _statusPanel.Controls.Add(_percentLabel);
        _statusPanel.Controls.Add(_dotHost);
    }

    private void BuildRuntimeSegment()
    {
        _runtimePanel.BackColor = LauncherUiTheme.Background;

        var kicker = new Label
        {
            Text = "GAME CLIENT",
            AutoSize = true,
            Location = new Point(0, 0),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold, GraphicsUnit.Point),
        };
        LauncherUiTheme.StyleMutedLabel(kicker, isMuted: true);

        _segment.BackColor = LauncherUiTheme.ProgressTrack;

        // This panel's 1-pixel padding in the border colour forms the outline around _segment;
        // SetSegmentEnabled recolours it through _segment.Parent.
        var segBorder = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            Padding = new Padding(1),
            BackColor = LauncherUiTheme.Border,
        };

        // Splits the inner width between the two buttons, and any odd pixel goes to Stabilized.
        // For example, width 301 minus padding 6 gives 295: Standard gets 147 and Stabilized 148.
        // Math.Max keeps the width from going negative when the panel is narrower than its
        // padding.
        _segment.Layout += (_, _) =>
        {
            var half = Math.Max(0, (_segment.ClientSize.Width - _segment.Padding.Horizontal) / 2);
            _standardSegment.Width = half;
            _stabilizedSegment.Width = _segment.ClientSize.Width - _segment.Padding.Horizontal - half;
        };

        _standardSegment.Click += (_, _) => SelectRuntime(stabilized: false);
        _stabilizedSegment.Click += (_, _) => SelectRuntime(stabilized: true);

        LauncherUiTheme.StyleSegmentButton(_standardSegment, selected: true);
        LauncherUiTheme.StyleSegmentButton(_stabilizedSegment, selected: false);

        _segment.Controls.Add(_stabilizedSegment);
        _segment.Controls.Add(_standardSegment);
        segBorder.Controls.Add(_segment);
        _runtimePanel.Controls.Add(segBorder);
        _runtimePanel.Controls.Add(kicker);
    }

    /// <summary>
    /// Sets both radios explicitly and then restyles both segment buttons from them.
    /// </summary>
    private void SelectRuntime(bool stabilized)
    {
        _stabilizedRadio.Checked = stabilized;
        _standardRadio.Checked = !stabilized;
        SyncSegmentFromRadios();
    }

    private void SyncSegmentFromRadios()
    {
        var stabilized = _stabilizedRadio.Checked;
        LauncherUiTheme.StyleSegmentButton(_standardSegment, selected: !stabilized);
        LauncherUiTheme.StyleSegmentButton(_stabilizedSegment, selected: stabilized);
    }

    /// <summary>
    /// Locks the runtime choice while Play is in progress and dims the outline to the track colour,
    /// so the selector looks inactive.
    /// </summary>
    private void SetSegmentEnabled(bool enabled)
    {
        _standardSegment.Enabled = enabled;
        _stabilizedSegment.Enabled = enabled;
        _segment.Parent!.BackColor = enabled
            ? LauncherUiTheme.Border
            : LauncherUiTheme.ProgressTrack;
    }

    /// <summary>
    /// Best-effort work on close: an exception is swallowed so it cannot stop the window from
    /// closing.
    /// </summary>
    private void OnLauncherClosing()
    {
        try
        {
            var installRoot = TorvevexPaths.InstallRoot();
            LegacySidecarUpdate.TryApplyOnExit(installRoot);
            var config = ClientConfig.LoadOrCreate(installRoot);
            GuardProcess.TryStartPendingLauncherApplyWorker(installRoot, config);
        }
        catch
        {
            // Next manual launch still applies pending artifacts.
        }
    }

    /// <summary>
    /// Uses a 30-minute HTTP timeout so that long downloads can finish. ConfigureAwait(true)
    /// resumes on the UI thread. If the workflow fails, a warning is shown and Play is enabled
    /// anyway, so an update failure never blocks launching.
    /// </summary>
    private async Task RunStartupUpdatesAsync()
    {
        SetPlayState(PlayState.Updating);
        try
        {
            var installRoot = TorvevexPaths.InstallRoot();
            var config = ClientConfig.LoadOrCreate(installRoot);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            var api = new ApiClient(http, config, installRoot);
            var workflow = new LauncherWorkflow(config, installRoot, api, SetStatus, SetProgress);
            await workflow.RunAutoUpdatesAsync(CancellationToken.None).ConfigureAwait(true);
            SetPlayState(PlayState.Ready);
        }
        catch (Exception ex)
        {
            SetStatusState("Update check failed: " + ex.Message, LauncherUiTheme.StatusTone.Warning);
            AppendLog("Update check: " + ex.Message);
            SetPlayState(PlayState.Ready);
        }
    }

    /// <summary>
    /// Any preference that does not normalise to "stabilized", and any error while loading the
    /// config, selects Standard.
    /// </summary>
    private void LoadRuntimePreference()
    {
        try
        {
            var config = ClientConfig.LoadOrCreate(TorvevexPaths.InstallRoot());
            if (GameRuntimes.NormalizePreferred(config.PreferredRuntime) == "stabilized")
            {
                _stabilizedRadio.Checked = true;
            }
            else
            {
                _standardRadio.Checked = true;
            }
        }
        catch
        {
            _standardRadio.Checked = true;
        }
    }

    private string SelectedRuntime =>
        _stabilizedRadio.Checked ? "stabilized" : "standard";

    /// <summary>
    /// Loads a fresh config and sets its in-memory PreferredRuntime to the current selection before
    /// resolving, so the executable matches what is on screen.
    /// </summary>
    private string SelectedGameExecutable
    {
        get
        {
            var installRoot = TorvevexPaths.InstallRoot();
            var config = ClientConfig.LoadOrCreate(installRoot);
            config.PreferredRuntime = SelectedRuntime;
            return GameRuntimes.ResolveExecutable(config);
        }
    }

    /// <summary>
    /// Order matters: the runtime is saved first, then the executable is resolved, and the config
    /// used by the workflow is loaded after the save. The finally block restores Play and the
    /// selector whether the launch succeeded or failed.
    /// </summary>
    private async Task OnPlayClickedAsync()
    {
        SetPlayState(PlayState.Starting);
        SetSegmentEnabled(false);
        try
        {
            var installRoot = TorvevexPaths.InstallRoot();
            ClientConfig.SavePreferredRuntime(installRoot, SelectedRuntime);
            var gameExecutable = SelectedGameExecutable;
            var config = ClientConfig.LoadOrCreate(installRoot);
            // A 60-second timeout here, unlike the 30 minutes used for startup updates.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            var api = new ApiClient(http, config, installRoot);
            var workflow = new LauncherWorkflow(config, installRoot, api, SetStatus, SetProgress);
            await workflow.RunPlayAsync(gameExecutable, CancellationToken.None).ConfigureAwait(true);
            AppendLog("Play flow completed (" + GameRuntimes.LabelFor(gameExecutable) + ").");
        }
        catch (Exception ex)
        {
            SetStatusState("Could not start.", LauncherUiTheme.StatusTone.Warning);
            AppendLog(ex.Message);
            MessageBox.Show(this, ex.Message, "Torvevex Legends", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            SetPlayState(PlayState.Ready);
            SetSegmentEnabled(true);
        }
    }

    /// <summary>
    /// Updating and Starting both disable Play and differ only in the button text; any other state,
    /// which is Ready, enables it again.
    /// </summary>
    private void SetPlayState(PlayState state)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => SetPlayState(state));
            return;
        }

        switch (state)
        {
            case PlayState.Updating:
                _playButton.Text = "Updating…";
                _playButton.Enabled = false;
                break;
            case PlayState.Starting:
                _playButton.Text = "Starting…";
                _playButton.Enabled = false;
                break;
            default:
                _playButton.Text = "Play";
                _playButton.Enabled = true;
                break;
        }
    }

    /// <summary>
    /// Remembers the fraction for resize redraws, then updates the bar and labels. The fraction is
    /// clamped to 0..1 and rounded, so 0.456 shows "46%". The file counter appears only when there
    /// is more than one file, and the zero-based index is shifted and capped: FileIndex 5 with
    /// FileCount 3 shows "File 3 of 3". A null fraction clears both labels.
    /// </summary>
    private void SetProgress(LauncherProgress progress)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => SetProgress(progress));
            return;
        }

        _lastProgressFraction = progress.Fraction;
        LauncherUiTheme.SetUpdateProgress(_progressTrack, _progressFill, progress.Fraction);
        if (progress.Fraction is { } f)
        {
            var pct = (int)Math.Round(Math.Clamp(f, 0d, 1d) * 100d);
            _percentLabel.Text = $"{pct}%";
            _progressMeta.Text = progress.FileCount > 1
                ? $"File {Math.Min(progress.FileIndex + 1, progress.FileCount)} of {progress.FileCount}"
                : string.Empty;
        }
        else
        {
            _percentLabel.Text = string.Empty;
            _progressMeta.Text = string.Empty;
        }
    }

    private void SetStatus(string text)
    {
        SetStatusState(text, InferTone(text));
    }

    /// <summary>
    /// Chooses a tone by case-insensitive keyword matching. Warning words are checked first, so
    /// "Ready, but file missing" is a Warning. "ready" counts only at the start of the text, and
    /// anything unmatched is Working.
    /// </summary>
    private static LauncherUiTheme.StatusTone InferTone(string text)
    {
        var lower = text.ToLowerInvariant();
        if (lower.Contains("fail") || lower.Contains("could not") || lower.Contains("error") ||
            lower.Contains("mismatch") || lower.Contains("missing"))
        {
            return LauncherUiTheme.StatusTone.Warning;
        }

        if (lower.StartsWith("ready") || lower.Contains("up to date") || lower.Contains("no updates") ||
            lower.Contains("game started"))
        {
            return LauncherUiTheme.StatusTone.Ready;
        }

        return LauncherUiTheme.StatusTone.Working;
    }

    /// <summary>
    /// Every status change is also written to the log.
    /// </summary>
    private void SetStatusState(string text, LauncherUiTheme.StatusTone tone)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatusState(text, tone));
            return;
        }

        _statusLabel.Text = text;
        _statusDotColor = LauncherUiTheme.StatusDotColor(tone);
        _dotHost.Invalidate();
        AppendLog(text);
    }

    private void AppendLog(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => AppendLog(text));
            return;
        }

        // Each log line is stamped with local time as hours:minutes:seconds.
        _logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}");
    }

    private enum PlayState
    {
        Ready,
        Updating,
        Starting,
    }
}
