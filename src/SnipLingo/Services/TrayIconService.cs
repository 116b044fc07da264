/*
 * Owns the Windows notification-area icon and its themed right-click menu, and turns menu clicks
 * and icon double-clicks into events the rest of the app handles. The constructor loads or draws
 * the icon and builds the menu items with 16-pixel drawn glyphs. It picks a dark or light palette
 * once from the system theme, then sets the tooltip from the hotkey settings. Afterwards,
 * UpdateHotkey rewrites the tooltip, and SetPaused syncs the pause item and swaps in a grey icon
 * that is made on first use and cached. Dispose hides the icon and releases the menu and both
 * icons.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SnipLingo.Core.Models;
using SnipLingo.Infrastructure;

namespace SnipLingo.Services;

internal sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ToolStripMenuItem _pauseItem;
    private readonly Icon _icon;
    /// <summary>
    /// This is null until the first pause. After that the same grey icon is reused, and it is
    /// disposed with the service.
    /// </summary>
    private Icon? _pausedIcon;

    public event EventHandler? StartCaptureRequested;
    public event EventHandler? OpenSettingsRequested;
    public event EventHandler<bool>? PauseChanged;
    public event EventHandler? ExitRequested;

    public TrayIconService(AppSettings settings)
    {
        _icon = CreateIcon();
        _notifyIcon = new NotifyIcon
        {
            Icon = _icon,
            Text = "SnipLingo 剪言直译",
            Visible = true
        };

        // The theme is read only here, so a later switch between light and dark does not recolor
        // the menu.
        var dark = SystemTheme.IsDarkMode;
        var menu = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new SnipLingoColorTable(dark)),
            ShowImageMargin = true,
            Padding = new Padding(5, 4, 5, 4)
        };

        var captureItem = CreateItem("开始框选", CreateCaptureGlyph(), dark);
        captureItem.Click += (_, _) => StartCaptureRequested?.Invoke(this, EventArgs.Empty);

        var settingsItem = CreateItem("打开设置", CreateSettingsGlyph(), dark);
        settingsItem.Click += (_, _) => OpenSettingsRequested?.Invoke(this, EventArgs.Empty);

        _pauseItem = CreateItem("暂停快捷键", CreatePauseGlyph(), dark);
        // A click toggles Checked, which raises CheckedChanged and so PauseChanged with the new
        // state. The item text and tray icon change only when SetPaused is called.
        _pauseItem.CheckOnClick = true;
        _pauseItem.CheckedChanged += (_, _) => PauseChanged?.Invoke(this, _pauseItem.Checked);

        var exitItem = CreateItem("退出 SnipLingo", CreateExitGlyph(), dark);
        exitItem.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);

        menu.Items.Add(captureItem);
        menu.Items.Add(settingsItem);
        menu.Items.Add(CreateSeparator(dark));
        menu.Items.Add(_pauseItem);
        menu.Items.Add(CreateSeparator(dark));
        menu.Items.Add(exitItem);

        _notifyIcon.ContextMenuStrip = menu;
        // Double-clicking the tray icon does the same as the settings menu item.
        _notifyIcon.DoubleClick += (_, _) => OpenSettingsRequested?.Invoke(this, EventArgs.Empty);
        // Replaces the initial tooltip set above with the hotkey summary.
        UpdateHotkey(settings);
    }

    public void UpdateHotkey(AppSettings settings)
    {
        // The tooltip shows the capture hotkey, and the settings hotkey is appended after " · 设置 "
        // only when that hotkey is enabled.
        var hotkey = HotkeyText.Format(settings.HotkeyModifiers, settings.HotkeyKey);
        if (settings.EnableOpenSettingsHotkey)
        {
            hotkey += " · 设置 " + HotkeyText.Format(settings.OpenSettingsHotkeyModifiers, settings.OpenSettingsHotkeyKey);
        }

        _notifyIcon.Text = $"SnipLingo · {hotkey}";
    }

    public void SetPaused(bool paused)
    {
        // If the value differs, setting Checked raises CheckedChanged and thus PauseChanged. A
        // handler that calls SetPaused with the state it just received sees no second event,
        // because the value is then unchanged.
        _pauseItem.Checked = paused;
        _pauseItem.Text = paused ? "恢复快捷键" : "暂停快捷键";
        _notifyIcon.Icon = paused ? GetOrCreatePausedIcon() : _icon;
    }

    private Icon GetOrCreatePausedIcon()
    {
        if (_pausedIcon is not null)
        {
            return _pausedIcon;
        }

        // Redraws the normal icon through a color matrix into a bitmap of the same size.
        using var paused = new Bitmap(_icon.Width, _icon.Height);
        using (var graphics = Graphics.FromImage(paused))
        {
            // Each output color channel becomes 0.30 R + 0.59 G + 0.11 B of the source, so the
            // three channels come out equal and grey, while alpha passes through. Example: pure
            // blue (0, 0, 255) becomes about (28, 28, 28).
            var greyscale = new System.Drawing.Imaging.ColorMatrix(new[]
            {
                new float[] { 0.30f, 0.30f, 0.30f, 0f, 0f },
                new float[] { 0.59f, 0.59f, 0.59f, 0f, 0f },
                new float[] { 0.11f, 0.11f, 0.11f, 0f, 0f },
                new float[] { 0f, 0f, 0f, 1f, 0f },
                new float[] { 0f, 0f, 0f, 0f, 1f }
            });
            using var attrs = new System.Drawing.Imaging.ImageAttributes();
            attrs.SetColorMatrix(greyscale);
            using var source = _icon.ToBitmap();
            graphics.DrawImage(source, new Rectangle(0, 0, paused.Width, paused.Height),
                0, 0, _icon.Width, _icon.Height, GraphicsUnit.Pixel, attrs);
        }

        // GetHicon creates an unmanaged handle that Icon.FromHandle does not own. The clone owns
        // its own copy, so the handle can be destroyed in the finally block whether or not cloning
        // succeeds.
        var hIcon = paused.GetHicon();
        try
        {
            using var icon = Icon.FromHandle(hIcon);
            _pausedIcon = (Icon)icon.Clone();
        }
        finally
        {
            NativeMethods.DestroyIcon(hIcon);
        }

        return _pausedIcon;
    }

    /// <summary>
    /// The balloon uses the Info icon unless the caller passes another, with a timeout of 4000
    /// milliseconds.
    /// </summary>
    public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info) =>
        _notifyIcon.ShowBalloonTip(4000, title, message, icon);

    /// <summary>
    /// Hiding the icon first removes it from the notification area before its handle is released.
    /// </summary>
    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
        _pausedIcon?.Dispose();
        _icon.Dispose();
    }

    /// <summary>
    /// With ImageScaling set to None, the 16-pixel glyph keeps its drawn size instead of stretching
    /// to the item height.
    /// </summary>
    private static ToolStripMenuItem CreateItem(string text, Bitmap glyph, bool dark)
    {
        return new ToolStripMenuItem(text)
        {
            Image = glyph,
            ImageScaling = ToolStripItemImageScaling.None,
            ForeColor = dark ? Color.FromArgb(235, 235, 235) : Color.FromArgb(30, 32, 36),
            Padding = new Padding(4, 2, 4, 2)
        };
    }

    private static ToolStripSeparator CreateSeparator(bool dark) => new()
    {
        ForeColor = dark ? Color.FromArgb(70, 72, 78) : Color.FromArgb(225, 227, 232)
    };

    /// <summary>
    /// The caller owns the returned bitmap. Here each one becomes a menu item's Image.
    /// </summary>
    private static Bitmap CreateGlyph(int size, Action<Graphics> draw)
    {
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        draw(graphics);
        return bitmap;
    }

    /// <summary>
    /// Draws a square outline from 2.5 to 13.5, with a plus centered at (8, 8).
    /// </summary>
    private static Bitmap CreateCaptureGlyph() => CreateGlyph(16, graphics =>
    {
        using var pen = new Pen(Color.FromArgb(47, 124, 246), 1.6f);
        graphics.DrawRectangle(pen, 2.5f, 2.5f, 11f, 11f);
        using var line = new Pen(Color.FromArgb(47, 124, 246), 1.4f);
        graphics.DrawLine(line, 8f, 5.5f, 8f, 10.5f);
        graphics.DrawLine(line, 5.5f, 8f, 10.5f, 8f);
    });

    /// <summary>
    /// Draws a small filled dot centered at (8, 8) inside a ring 11 pixels across.
    /// </summary>
    private static Bitmap CreateSettingsGlyph() => CreateGlyph(16, graphics =>
    {
        using var brush = new SolidBrush(Color.FromArgb(47, 124, 246));
        graphics.FillEllipse(brush, 6.5f, 6.5f, 3f, 3f);
        using var pen = new Pen(Color.FromArgb(47, 124, 246), 1.5f);
        graphics.DrawEllipse(pen, 2.5f, 2.5f, 11f, 11f);
    });

    /// <summary>
    /// Draws two bars 2.6 wide and 9 tall, with 1.8 pixels between them.
    /// </summary>
    private static Bitmap CreatePauseGlyph() => CreateGlyph(16, graphics =>
    {
        using var brush = new SolidBrush(Color.FromArgb(120, 130, 145));
        graphics.FillRectangle(brush, 4.5f, 3.5f, 2.6f, 9f);
        graphics.FillRectangle(brush, 8.9f, 3.5f, 2.6f, 9f);
    });

    /// <summary>
    /// Four bars form a hollow square frame: the top and bottom run the full 10-pixel width, and
    /// the sides fill the gap between them.
    /// </summary>
    private static Bitmap CreateExitGlyph() => CreateGlyph(16, graphics =>
    {
        using var brush = new SolidBrush(Color.FromArgb(196, 43, 40));
        graphics.FillRectangle(brush, 3f, 2.5f, 10f, 3.4f);
        graphics.FillRectangle(brush, 3f, 10.1f, 10f, 3.4f);
        graphics.FillRectangle(brush, 3f, 4.6f, 3.2f, 6.8f);
        graphics.FillRectangle(brush, 9.8f, 4.6f, 3.2f, 6.8f);
    });

    /// <summary>
    /// Uses the embedded .ico when the manifest resource is found. Otherwise it draws a 32 by 32
    /// fallback: a blue rounded square with corner radius 7 and three white strokes, converted the
    /// same way as the paused icon.
    /// </summary>
    private static Icon CreateIcon()
    {
        using (var stream = typeof(TrayIconService).Assembly.GetManifestResourceStream("SnipLingo.Assets.SnipLingo.ico"))
        {
            if (stream is not null)
            {
                return new Icon(stream);
            }
        }

        using var bitmap = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        using var fill = new SolidBrush(Color.FromArgb(47, 124, 246));
        graphics.FillRoundedRectangle(fill, new Rectangle(1, 1, 30, 30), 7);
        using var pen = new Pen(Color.White, 2f);
        graphics.DrawLine(pen, 9, 10, 23, 10);
        graphics.DrawLine(pen, 16, 7, 16, 24);
        graphics.DrawLine(pen, 10, 20, 22, 20);
        var handle = bitmap.GetHicon();
        try
        {
            using var icon = Icon.FromHandle(handle);
            return (Icon)icon.Clone();
        }
        finally
        {
            NativeMethods.DestroyIcon(handle);
        }
    }

    /// <summary>
    /// Setting UseSystemColors to false makes the renderer use these overrides instead of system
    /// colors.
    /// </summary>
    private sealed class SnipLingoColorTable : ProfessionalColorTable
    {
        private readonly bool _dark;

        public SnipLingoColorTable(bool dark)
        {
            _dark = dark;
            UseSystemColors = false;
        }

        /// <summary>
        /// The accent color is used for hover, pressed and check backgrounds alike, so the checked
        /// pause item shows the same color as a highlighted item.
        /// </summary>
        private Color Background => _dark ? Color.FromArgb(43, 45, 50) : Color.White;
        private Color Hover => _dark ? Color.FromArgb(60, 105, 190) : Color.FromArgb(47, 124, 246);
        private Color Border => _dark ? Color.FromArgb(60, 62, 68) : Color.FromArgb(210, 213, 219);
        private Color Separator => _dark ? Color.FromArgb(58, 60, 66) : Color.FromArgb(228, 230, 234);

        public override Color ToolStripDropDownBackground => Background;
        public override Color ImageMarginGradientBegin => Background;
        public override Color ImageMarginGradientMiddle => Background;
        public override Color ImageMarginGradientEnd => Background;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color MenuItemPressedGradientBegin => Hover;
        public override Color MenuItemPressedGradientMiddle => Hover;
        public override Color MenuItemPressedGradientEnd => Hover;
        public override Color SeparatorDark => Separator;
        public override Color SeparatorLight => Separator;
        public override Color CheckBackground => Hover;
        public override Color CheckSelectedBackground => Hover;
        public override Color CheckPressedBackground => Hover;
        public override Color ButtonSelectedHighlight => Hover;
        public override Color ButtonSelectedHighlightBorder => Border;
        public override Color ButtonPressedHighlight => Hover;
        public override Color ButtonPressedHighlightBorder => Border;
        public override Color ToolStripBorder => Border;
        public override Color ToolStripContentPanelGradientBegin => Background;
        public override Color ToolStripContentPanelGradientEnd => Background;
        public override Color ToolStripGradientBegin => Background;
        public override Color ToolStripGradientMiddle => Background;
        public override Color ToolStripGradientEnd => Background;
        public override Color StatusStripGradientBegin => Background;
        public override Color StatusStripGradientEnd => Background;
    }
}
