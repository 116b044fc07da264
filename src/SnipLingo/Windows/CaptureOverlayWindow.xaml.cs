/*
 * Shows a frozen screenshot of one monitor full-screen and draws the crosshair, drag rectangle,
 * size badge and hint over it. Mouse and key handlers pass the global cursor position to a shared
 * CaptureCoordinator, which calls back into UpdateCrosshair, RenderSelection, ShowTooSmall and
 * CloseSafely. Global device-pixel coordinates are converted to this window's DIPs by scaling
 * against the screen bounds. The window can only close after CloseSafely has set its flag; any
 * other close request is cancelled and turned into a coordinator Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SnipLingo.Capture;
using SnipLingo.Infrastructure;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using WinFormsScreen = System.Windows.Forms.Screen;
using WinFormsCursor = System.Windows.Forms.Cursor;

namespace SnipLingo.Windows;

internal partial class CaptureOverlayWindow : Window
{
    private readonly CaptureCoordinator _coordinator;
    private readonly WinFormsScreen _screen;
    /// <summary>
    /// Set once by CloseSafely; while it is false, the Closing handler cancels every close attempt.
    /// </summary>
    private bool _closingSafely;
    /// <summary>
    /// Tracks whether a non-empty selection is currently drawn, so the appear animation runs once
    /// per appearance and replays after the selection becomes empty again.
    /// </summary>
    private bool _selectionAppeared;

    public CaptureOverlayWindow(
        CaptureCoordinator coordinator,
        WinFormsScreen screen,
        System.Windows.Media.Imaging.BitmapSource frozenImage,
        bool isInputWindow)
    {
        InitializeComponent();
        _coordinator = coordinator;
        _screen = screen;
        IsInputWindow = isInputWindow;
        ShowActivated = isInputWindow;
        // Both images show the same bitmap; SelectedImage starts with an empty clip, so none of it
        // shows until RenderSelection clips it to the selection rectangle.
        FrozenImage.Source = frozenImage;
        SelectedImage.Source = frozenImage;
        SelectedImage.Clip = Geometry.Empty;
        // Backslashes are removed and dots become underscores, so a device name such as
        // \\.\DISPLAY1 becomes _DISPLAY1 and the id becomes CaptureOverlay__DISPLAY1.
        System.Windows.Automation.AutomationProperties.SetAutomationId(
            this,
            "CaptureOverlay_" + SanitizeAutomationId(screen.DeviceName));
        // SourceInitialized runs once the window handle exists, so SetWindowPos can place the
        // window by the screen's pixel bounds.
        SourceInitialized += (_, _) => PositionWindow();
        Loaded += (_, _) =>
        {
            PositionHint();
            UpdateCrosshair(WinFormsCursor.Position);
            if (SystemParameters.ClientAreaAnimation)
            {
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                BeginAnimation(OpacityProperty, fadeIn);
            }
            else
            {
                Opacity = 1;
            }

            // The hint and both crosshair lines start at opacity 0 and fade in alongside the
            // window.
            if (SystemParameters.ClientAreaAnimation)
            {
                var lateFade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                HintBadge.Opacity = 0;
                HorizontalCrosshair.Opacity = 0;
                VerticalCrosshair.Opacity = 0;
                HintBadge.BeginAnimation(OpacityProperty, lateFade);
                HorizontalCrosshair.BeginAnimation(OpacityProperty, lateFade);
                VerticalCrosshair.BeginAnimation(OpacityProperty, lateFade);
            }
            else
            {
                HintBadge.Opacity = 1;
                HorizontalCrosshair.Opacity = 1;
                VerticalCrosshair.Opacity = 1;
            }
        };
        // A close that does not come from CloseSafely, such as Alt+F4, is cancelled. Cancel is
        // queued at input priority so that closing goes through the coordinator instead of this
        // one window closing by itself.
        Closing += (_, eventArgs) =>
        {
            if (!_closingSafely)
            {
                eventArgs.Cancel = true;
                _ = Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    new Action(_coordinator.Cancel));
            }
        };
    }

    public bool IsInputWindow { get; }

    /// <summary>
    /// Uses global pixel coordinates. Rectangle.Contains excludes the right and bottom edges, so a
    /// point on a shared monitor edge belongs to only one screen.
    /// </summary>
    public bool Contains(DrawingPoint point) => _screen.Bounds.Contains(point);

    public bool ActivateInput()
    {
        try
        {
            var activated = Activate();
            Focus();
            Keyboard.Focus(this);
            // Activate can return false even when the window ends up active, so either result
            // counts as success; any exception is reported as false.
            return activated || IsActive;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// SubTree capture keeps mouse events coming to this window and its children while the drag
    /// leaves them.
    /// </summary>
    public bool CapturePointer() => Mouse.Capture(this, CaptureMode.SubTree);

    public void ReleasePointer()
    {
        if (Mouse.Captured is not null)
        {
            Mouse.Capture(null);
        }
    }

    public void UpdateCrosshair(DrawingPoint globalPoint)
    {
        var inside = Contains(globalPoint);
        HorizontalCrosshair.Visibility = inside ? Visibility.Visible : Visibility.Collapsed;
        VerticalCrosshair.Visibility = inside ? Visibility.Visible : Visibility.Collapsed;
        // The crosshair is hidden while the cursor is on another screen. Positioning is skipped
        // before layout has given the window a size.
        if (!inside || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        var point = ToLocalDip(globalPoint);
        HorizontalCrosshair.X1 = 0;
        HorizontalCrosshair.X2 = ActualWidth;
        HorizontalCrosshair.Y1 = point.Y;
        HorizontalCrosshair.Y2 = point.Y;
        VerticalCrosshair.X1 = point.X;
        VerticalCrosshair.X2 = point.X;
        VerticalCrosshair.Y1 = 0;
        VerticalCrosshair.Y2 = ActualHeight;
    }

    public void RenderSelection(DrawingRectangle globalSelection)
    {
        // Only the part of the selection on this screen is drawn, so a drag across two monitors
        // appears partly on each overlay.
        var intersection = DrawingRectangle.Intersect(_screen.Bounds, globalSelection);
        if (intersection.Width <= 0 || intersection.Height <= 0 || ActualWidth <= 0 || ActualHeight <= 0)
        {
            SelectionBorder.Visibility = Visibility.Collapsed;
            SizeBadge.Visibility = Visibility.Collapsed;
            SelectedImage.Clip = Geometry.Empty;
            _selectionAppeared = false;
            return;
        }

        var rectangle = ToLocalDip(intersection);
        // The fade and the spring from 0.97 to 1.0 scale, with a slight BackEase overshoot, play
        // only when the selection first appears.
        if (!_selectionAppeared)
        {
            _selectionAppeared = true;
            SelectionBorder.Visibility = Visibility.Visible;
            if (SystemParameters.ClientAreaAnimation)
            {
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                SelectionBorder.BeginAnimation(OpacityProperty, fadeIn);
                SizeBadge.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });

                var spring = new DoubleAnimation(0.97, 1.0, TimeSpan.FromMilliseconds(240))
                {
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.18 }
                };
                SelectionScale.BeginAnimation(ScaleTransform.ScaleXProperty, spring);
                SelectionScale.BeginAnimation(ScaleTransform.ScaleYProperty, spring);
            }
        }
        Canvas.SetLeft(SelectionBorder, rectangle.X);
        Canvas.SetTop(SelectionBorder, rectangle.Y);
        SelectionBorder.Width = rectangle.Width;
        SelectionBorder.Height = rectangle.Height;
        SelectedImage.Clip = new RectangleGeometry(new Rect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
        // The text shows the full global selection size in pixels, not the clipped part.
        SizeText.Text = $"{globalSelection.Width} × {globalSelection.Height}";
        SizeBadge.Visibility = Visibility.Visible;
        SizeBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Keeps the badge at least 8 DIPs from the left and right edges. For example, with width
        // 1920 and a 100-wide badge the upper bound is 1812, so a selection at X 1900 puts the
        // badge at 1812. Math.Max keeps the upper bound from falling below 8, which would make
        // Clamp throw.
        var badgeLeft = Math.Clamp(rectangle.X, 8, Math.Max(8, ActualWidth - SizeBadge.DesiredSize.Width - 8));
        var badgeTop = rectangle.Y > SizeBadge.DesiredSize.Height + 8
            ? rectangle.Y - SizeBadge.DesiredSize.Height - 6
            : Math.Min(ActualHeight - SizeBadge.DesiredSize.Height - 8, rectangle.Y + rectangle.Height + 6);
        Canvas.SetLeft(SizeBadge, badgeLeft);
        Canvas.SetTop(SizeBadge, Math.Max(8, badgeTop));
        HintText.Text = "松开鼠标开始翻译 · Esc 取消";
        FadeHintBadge();
    }

    /// <summary>
    /// async void fire-and-forget; after 900 ms the default hint comes back only if the overlay is
    /// still shown and no new drag has replaced the message.
    /// </summary>
    public async void ShowTooSmall()
    {
        const string tooSmall = "选区太小，请重新拖拽";
        HintText.Text = tooSmall;
        FadeHintBadge();
        await Task.Delay(900);
        // If the hint text changed during the delay, a newer message is kept.
        if (IsVisible && HintText.Text == tooSmall)
        {
            HintText.Text = "拖拽框选 · Shift 正方形 · Esc 或右键取消";
            FadeHintBadge();
        }
    }

    private void FadeHintBadge()
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        // Clearing the running animation lets the local value 0 take effect, so the fade restarts
        // from nothing each time.
        HintBadge.BeginAnimation(OpacityProperty, null);
        HintBadge.Opacity = 0;
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        HintBadge.BeginAnimation(OpacityProperty, fadeIn);
    }

    public void CloseSafely()
    {
        if (_closingSafely)
        {
            return;
        }

        // The flag is set first so that the Close call below passes the Closing handler; later
        // calls return at once.
        _closingSafely = true;
        ReleasePointer();
        if (!IsVisible)
        {
            return;
        }

        if (SystemParameters.ClientAreaAnimation)
        {
            // Fading from the current opacity avoids a jump when the fade-in has not finished.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, fadeOut);
        }
        else
        {
            Close();
        }
    }

    private void PositionWindow()
    {
        // Places the window topmost over the screen's exact pixel bounds. Windows other than the
        // input window are shown without activation. A failure throws.
        if (!NativeMethods.SetWindowPos(
            new WindowInteropHelper(this).Handle,
            NativeMethods.HwndTopmost,
            _screen.Bounds.X,
            _screen.Bounds.Y,
            _screen.Bounds.Width,
            _screen.Bounds.Height,
            NativeMethods.SwpShowWindow | (IsInputWindow ? 0 : NativeMethods.SwpNoActivate)))
        {
            throw new InvalidOperationException("无法定位屏幕框选窗口。");
        }
    }

    private void PositionHint()
    {
        HintBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Centres the hint horizontally, 36 DIPs above the bottom, and never less than 12 from the
        // left or top.
        Canvas.SetLeft(HintBadge, Math.Max(12, (ActualWidth - HintBadge.DesiredSize.Width) / 2));
        Canvas.SetTop(HintBadge, Math.Max(12, ActualHeight - HintBadge.DesiredSize.Height - 36));
    }

    /// <summary>
    /// Scales pixel offsets into DIPs. For example, a screen at X 1920 that is 2880 pixels wide
    /// with ActualWidth 1920 maps global X 3360 to (1440 × 1920) / 2880 = 960.
    /// </summary>
    private Point ToLocalDip(DrawingPoint point)
        => new(
            (point.X - _screen.Bounds.X) * ActualWidth / _screen.Bounds.Width,
            (point.Y - _screen.Bounds.Y) * ActualHeight / _screen.Bounds.Height);

    private Rect ToLocalDip(DrawingRectangle rectangle)
        => new(
            (rectangle.X - _screen.Bounds.X) * ActualWidth / _screen.Bounds.Width,
            (rectangle.Y - _screen.Bounds.Y) * ActualHeight / _screen.Bounds.Height,
            rectangle.Width * ActualWidth / _screen.Bounds.Width,
            rectangle.Height * ActualHeight / _screen.Bounds.Height);

    private static string SanitizeAutomationId(string deviceName)
        => deviceName.Replace("\\", string.Empty, StringComparison.Ordinal).Replace(".", "_", StringComparison.Ordinal);

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // Clicks on a button are left for the button, so they do not start a selection.
        if (eventArgs.OriginalSource is System.Windows.Controls.Button)
        {
            return;
        }
        // The global cursor position is used rather than the event position, so every overlay
        // reports coordinates in the same space as the screen bounds.
        _coordinator.BeginSelection(WinFormsCursor.Position, this);
    }

    private void Window_MouseMove(object sender, MouseEventArgs eventArgs)
        => _coordinator.UpdatePointer(WinFormsCursor.Position, false);

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs eventArgs)
        => _coordinator.EndSelection(WinFormsCursor.Position, this);

    private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        _coordinator.Cancel();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        _coordinator.HandleKey(eventArgs.Key, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        // Only these keys are marked handled; other keys keep routing after the coordinator has
        // seen them.
        eventArgs.Handled = eventArgs.Key is Key.Escape or Key.Enter or Key.Left or Key.Right or Key.Up or Key.Down;
    }
}
