/*
 * Holds a dark colour palette and static helpers that set colours, fonts and sizes on the WinForms
 * controls passed in. The update bar is two panels: StyleUpdateProgress docks the fill left inside
 * the track at zero width, and SetUpdateProgress later resizes the fill from a fraction.
 * StatusTone picks a dot colour through StatusDotColor.
 */
namespace Torvevex.Launcher;

internal static class LauncherUiTheme
{
    public enum StatusTone
    {
        Working,
        Ready,
        Warning
    }

    public static readonly Color Background = Color.FromArgb(24, 26, 32);
    public static readonly Color Surface = Color.FromArgb(34, 38, 48);
    public static readonly Color Border = Color.FromArgb(88, 72, 118);
    public static readonly Color TextPrimary = Color.FromArgb(232, 236, 244);
    public static readonly Color TextMuted = Color.FromArgb(156, 164, 182);
    public static readonly Color Accent = Color.FromArgb(158, 118, 210);
    public static readonly Color AccentHover = Color.FromArgb(178, 138, 228);
    public static readonly Color ProgressTrack = Color.FromArgb(42, 36, 56);
    public static readonly Color LogBackground = Color.FromArgb(18, 20, 26);
    public static readonly Color LogText = Color.FromArgb(168, 210, 168);
    public static readonly Color Warning = Color.FromArgb(200, 154, 58);

    public static void ApplyDarkForm(Form form)
    {
        form.BackColor = Background;
        form.ForeColor = TextPrimary;
        form.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
    }

    public static void StylePrimaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Accent;
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold, GraphicsUnit.Point);
        button.Cursor = Cursors.Hand;
        button.Height = 44;

        // Hover swaps between Accent and AccentHover, and each call adds another pair of these
        // handlers.
        button.MouseEnter += (_, _) => button.BackColor = AccentHover;
        button.MouseLeave += (_, _) => button.BackColor = Accent;
    }

    public static void StyleMutedLabel(Label label, bool isMuted = false)
    {
        // Only isMuted true gives the muted colour, so the default call gives primary text.
        label.ForeColor = isMuted ? TextMuted : TextPrimary;
        label.BackColor = Color.Transparent;
    }

    public static void StyleRadio(RadioButton radio)
    {
        radio.ForeColor = TextPrimary;
        radio.BackColor = Color.Transparent;
    }

    public static void StyleLogBox(TextBox box)
    {
        box.BackColor = LogBackground;
        box.ForeColor = LogText;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Font = new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point);
    }

    public static void StyleUpdateProgress(Panel track, Panel fill)
    {
        track.BackColor = ProgressTrack;
        track.Height = 8;
        track.Padding = Padding.Empty;
        track.Margin = new Padding(12, 0, 12, 6);

        fill.BackColor = Accent;
        fill.Height = 8;
        fill.Width = 0;
        fill.Dock = DockStyle.Left;
    }

    /// <summary>
    /// The fraction runs from 0 to 1; null hides the bar.
    /// </summary>
    public static void SetUpdateProgress(Panel track, Panel fill, double? fraction)
    {
        if (fraction is null)
        {
            track.Visible = false;
            fill.Width = 0;
            return;
        }

        track.Visible = true;
        var width = track.ClientSize.Width;
        // An unlaid-out track has width 0, so the parent width minus 24 is used instead, matching
        // the 12-pixel side margins. For example, a parent 400 wide gives 376.
        if (width <= 0)
            width = Math.Max(0, track.Parent?.ClientSize.Width - 24 ?? 0);

        var clamped = Math.Clamp(fraction.Value, 0, 1);
        // The fraction is clamped to 0..1, and any visible value gets at least 4 pixels. With
        // width 376, 0.5 gives 188, and 0.001 rounds to 0, then becomes 4.
        fill.Width = width <= 0 ? 0 : Math.Max(4, (int)Math.Round(width * clamped));
    }

    public static Bitmap? TryLoadCrest(Icon? source, int size = 48)
    {
        if (source is null) return null;

        try
        {
            // Asks for a size-by-size image from the icon. The scaled icon is disposed, the
            // returned bitmap belongs to the caller, and any failure yields null.
            using var scaled = new Icon(source, size, size);
            return scaled.ToBitmap();
        }
        catch
        {
            return null;
        }
    }

    public static void StyleSegmentButton(Button button, bool selected)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        // Selected buttons stay Accent on hover and turn AccentHover when pressed. Unselected ones
        // keep the track colour in every state.
        button.FlatAppearance.MouseOverBackColor = selected ? Accent : ProgressTrack;
        button.FlatAppearance.MouseDownBackColor = selected ? AccentHover : ProgressTrack;
        button.BackColor = selected ? Accent : ProgressTrack;
        button.ForeColor = selected ? Color.White : TextMuted;
        button.Font = new Font("Segoe UI", 9f, selected ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        button.Cursor = Cursors.Hand;
        button.TextAlign = ContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Working, and any value not listed, maps to Accent. Ready reuses the log text green.
    /// </summary>
    public static Color StatusDotColor(StatusTone tone) => tone switch
    {
        StatusTone.Ready => LogText,
        StatusTone.Warning => Warning,
        _ => Accent
    };
}
