/*
 * Runs one interactive region-capture session. A desktop snapshot is taken on a worker thread, and
 * one overlay window per screen is built from it. Pointer and keyboard input from those overlays
 * then drive a selection rectangle until the awaited task resolves with a CaptureSelection or
 * null. CaptureAsync sets the session up and awaits a shared TaskCompletionSource, which Cancel
 * and CompleteSelection resolve. The overlay callbacks and the awaiting method share the start
 * point, pending selection and window list, and CloseWindows resets them. The snapshot passes to
 * the returned selection only on success; other paths dispose it, sometimes after a background
 * task ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Input;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SnipLingo.Models;
using SnipLingo.Services;
using SnipLingo.Windows;
using Cursor = System.Windows.Forms.Cursor;
using Screen = System.Windows.Forms.Screen;

namespace SnipLingo.Capture;

internal sealed class CaptureCoordinator
{
    /// <summary>
    /// When a wait runs past one of these limits without cancellation or completion, the session
    /// cancels and CaptureAsync throws.
    /// </summary>
    private static readonly TimeSpan CapturePreparationTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DisplayPreparationTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// EndSelection rejects a drag whose width or height is below this, so a 20x5 drag shows the
    /// too-small hint and resets.
    /// </summary>
    private const int MinimumSelectionSize = 8;
    private readonly ScreenCaptureService _screenCaptureService;
    private readonly List<CaptureOverlayWindow> _windows = [];

    /// <summary>
    /// The running session's result source; Cancel and CompleteSelection resolve it and set it back
    /// to null.
    /// </summary>
    private TaskCompletionSource<CaptureSelection?>? _completion;
    private CaptureSnapshot? _snapshot;
    private Point? _startPoint;
    private Point _currentPoint;
    private Rectangle? _pendingSelection;
    private bool _isCompleting;
    /// <summary>
    /// Set once a CaptureSelection owns the snapshot, so the finally block in CaptureAsync leaves
    /// it alone.
    /// </summary>
    private bool _snapshotTransferred;
    /// <summary>
    /// True while arrow keys move the pointer, so Shift then means a 10-pixel step instead of a
    /// square selection.
    /// </summary>
    private bool _isKeyboardMoving;
    /// <summary>
    /// CloseWindows disposes this, so a token cancelled later cannot cancel a newer session.
    /// </summary>
    private CancellationTokenRegistration _cancellationRegistration;

    public CaptureCoordinator(ScreenCaptureService screenCaptureService)
    {
        _screenCaptureService = screenCaptureService;
    }

    public bool IsActive => _completion is { Task.IsCompleted: false };
    public event EventHandler? OverlaysShown;

    /// <summary>
    /// Starting a capture while another runs cancels the old one, which resolves its task with
    /// null.
    /// </summary>
    public async Task<CaptureSelection?> CaptureAsync(CancellationToken cancellationToken)
    {
        if (IsActive)
        {
            Cancel();
        }

        // Asynchronous continuations keep awaiting code from running inside TrySetResult while
        // _isCompleting is still set.
        var completion = new TaskCompletionSource<CaptureSelection?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _completion = completion;
        _snapshotTransferred = false;
        // The token may fire on any thread, so Cancel is posted to the WPF dispatcher that owns
        // the overlays.
        _cancellationRegistration = cancellationToken.Register(() => System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(Cancel)));
        CaptureSnapshot? snapshot = null;

        try
        {
            var snapshotTask = Task.Run(_screenCaptureService.CaptureVirtualDesktop);
            // The snapshot races an early resolution of the session and the timeout;
            // ConfigureAwait(true) resumes on the UI thread, which creates the windows.
            var completedTask = await Task.WhenAny(snapshotTask, completion.Task, Task.Delay(CapturePreparationTimeout)).ConfigureAwait(true);
            if (!ReferenceEquals(completedTask, snapshotTask))
            {
                // Only a real timeout throws. If the token or session won, the session's own
                // result is returned, and a snapshot that arrives late is disposed.
                if (!snapshotTask.IsCompleted && !cancellationToken.IsCancellationRequested && !completion.Task.IsCompleted)
                {
                    Cancel();
                    ObserveLateResult(snapshotTask, value => value.Dispose());
                    throw new ScreenCaptureException("截图准备超时，请检查显示器或远程桌面连接。");
                }

                ObserveLateResult(snapshotTask, value => value.Dispose());
                return await completion.Task.ConfigureAwait(true);
            }

            snapshot = await snapshotTask.ConfigureAwait(true);
            // Cancellation may have arrived while the snapshot was awaited, so the snapshot is
            // discarded.
            if (cancellationToken.IsCancellationRequested || completion.Task.IsCompleted)
            {
                snapshot.Dispose();
                snapshot = null;
                return await completion.Task.ConfigureAwait(true);
            }

            _snapshot = snapshot;
            var screens = Screen.AllScreens;
            if (screens.Length == 0)
            {
                throw new ScreenCaptureException("未检测到可用显示器，请检查显示器或远程桌面连接。");
            }

            // Every screen must lie inside the captured bounds; otherwise the layout changed after
            // the snapshot.
            if (screens.Any(screen => !snapshot.Bounds.Contains(screen.Bounds)))
            {
                throw new ScreenCaptureException("显示器布局在截图过程中发生变化，请重试。");
            }

            var cursorScreen = Screen.FromPoint(Cursor.Position);
            // The cursor's screen sorts with key 1 against 0 for the others, so its overlay is
            // created and shown last.
            foreach (var screen in screens.OrderBy(screen => screen.DeviceName == cursorScreen.DeviceName ? 1 : 0))
            {
                var imageTask = Task.Run(() => snapshot.CreateDisplaySource(screen.Bounds));
                var imageCompletedTask = await Task.WhenAny(imageTask, completion.Task, Task.Delay(DisplayPreparationTimeout)).ConfigureAwait(true);
                if (!ReferenceEquals(imageCompletedTask, imageTask))
                {
                    // The image task may still read the snapshot, so an untransferred snapshot is
                    // disposed when that task ends instead of in the finally block.
                    if (!_snapshotTransferred)
                    {
                        // The local is cleared so the finally block does not dispose what the
                        // continuation will dispose.
                        var lateSnapshot = snapshot;
                        snapshot = null;
                        _ = imageTask.ContinueWith(_ => lateSnapshot.Dispose(), TaskScheduler.Default);
                    }

                    if (!imageTask.IsCompleted && !cancellationToken.IsCancellationRequested && !completion.Task.IsCompleted)
                    {
                        Cancel();
                        ObserveLateResult(imageTask);
                        throw new ScreenCaptureException("显示器画面准备超时，请检查显示器或远程桌面连接。");
                    }

                    ObserveLateResult(imageTask);
                    return await completion.Task.ConfigureAwait(true);
                }

                var image = await imageTask.ConfigureAwait(true);
                // Overlays already shown were closed by Cancel, so only the result is returned.
                if (cancellationToken.IsCancellationRequested || completion.Task.IsCompleted)
                {
                    return await completion.Task.ConfigureAwait(true);
                }

                var window = new CaptureOverlayWindow(this, screen, image, screen.DeviceName == cursorScreen.DeviceName);
                _windows.Add(window);
                window.Show();
            }

            // Keyboard input goes to the overlay on the cursor's screen.
            _windows.FirstOrDefault(window => window.IsInputWindow)?.ActivateInput();
            OverlaysShown?.Invoke(this, EventArgs.Empty);
            return await completion.Task.ConfigureAwait(true);
        }
        catch
        {
            // Cleanup happens only if no newer session has replaced this call's completion.
            if (ReferenceEquals(_completion, completion))
            {
                CloseWindows();
                _snapshot = null;
                _completion = null;
            }

            throw;
        }
        finally
        {
            if (!_snapshotTransferred)
            {
                snapshot?.Dispose();
            }

            // The field is cleared only while it still holds this call's snapshot.
            if (ReferenceEquals(_snapshot, snapshot))
            {
                _snapshot = null;
            }
        }
    }

    /// <summary>
    /// Calls are ignored once a selection is pending. If the overlay cannot capture the pointer,
    /// the session is cancelled.
    /// </summary>
    public void BeginSelection(Point point, CaptureOverlayWindow sourceWindow)
    {
        if (_pendingSelection is not null)
        {
            return;
        }

        _startPoint = point;
        _currentPoint = point;
        if (!sourceWindow.CapturePointer())
        {
            Cancel();
            return;
        }

        RenderSelection();
    }

    /// <summary>
    /// Every overlay draws the crosshair, but the rectangle is redrawn only while a start point
    /// exists.
    /// </summary>
    public void UpdatePointer(Point point, bool fromKeyboard = false)
    {
        _isKeyboardMoving = fromKeyboard;
        _currentPoint = point;
        foreach (var window in _windows)
        {
            window.UpdateCrosshair(point);
        }

        if (_startPoint is not null)
        {
            RenderSelection();
        }
    }

    public void EndSelection(Point point, CaptureOverlayWindow sourceWindow)
    {
        if (_startPoint is null)
        {
            return;
        }

        _currentPoint = point;
        sourceWindow.ReleasePointer();
        // For example, a start of (100,100) and an end of (90,150) give width 10 and height 50,
        // which is accepted.
        var rectangle = CreateSelectionRectangle(_startPoint.Value, point);
        if (rectangle.Width < MinimumSelectionSize || rectangle.Height < MinimumSelectionSize)
        {
            _startPoint = null;
            foreach (var window in _windows)
            {
                window.ShowTooSmall();
                window.RenderSelection(Rectangle.Empty);
            }

            return;
        }

        _pendingSelection = rectangle;
        RenderSelection();
        CompleteSelection();
    }

    /// <summary>
    /// The first Enter anchors a selection at the cursor, and the second ends it on the overlay
    /// under the cursor or on the first overlay.
    /// </summary>
    public void HandleKey(Key key, bool isShiftPressed)
    {
        if (key == Key.Escape)
        {
            Cancel();
            return;
        }

        if (key == Key.Enter)
        {
            var cursor = Cursor.Position;
            if (_startPoint is null)
            {
                _startPoint = cursor;
                _currentPoint = cursor;
                RenderSelection();
                return;
            }

            var overlay = _windows.FirstOrDefault(window => window.Contains(cursor)) ?? _windows.First();
            EndSelection(cursor, overlay);
            return;
        }

        // Arrow keys move the real cursor 1 pixel, or 10 with Shift; other keys leave the target
        // equal to current and do nothing.
        var step = isShiftPressed ? 10 : 1;
        var current = Cursor.Position;
        var target = key switch
        {
            Key.Left => new Point(current.X - step, current.Y),
            Key.Right => new Point(current.X + step, current.Y),
            Key.Up => new Point(current.X, current.Y - step),
            Key.Down => new Point(current.X, current.Y + step),
            _ => current
        };

        if (target != current)
        {
            Cursor.Position = target;
            UpdatePointer(target, true);
        }
    }

    /// <summary>
    /// The flag blocks reentrant Cancel or CompleteSelection calls made while this call closes
    /// windows.
    /// </summary>
    public void Cancel()
    {
        if (_isCompleting || _completion is null)
        {
            return;
        }

        _isCompleting = true;
        try
        {
            CloseWindows();
            _snapshot = null;
            _completion.TrySetResult(null);
            _completion = null;
        }
        finally
        {
            _isCompleting = false;
        }
    }

    private void CompleteSelection()
    {
        // This needs a live session, a snapshot and a pending rectangle.
        if (_isCompleting || _completion is null || _snapshot is null || _pendingSelection is null)
        {
            return;
        }

        _isCompleting = true;
        try
        {
            var selection = new CaptureSelection(_snapshot, _pendingSelection.Value, _currentPoint);
            // Ownership is marked before the windows close, so CaptureAsync's finally block never
            // disposes the snapshot handed out here.
            _snapshotTransferred = true;
            _snapshot = null;
            CloseWindows();
            _completion.TrySetResult(selection);
            _completion = null;
        }
        finally
        {
            _isCompleting = false;
        }
    }

    private void RenderSelection()
    {
        // A pending selection wins; with no start point, an empty rectangle clears the drawing.
        var rectangle = _pendingSelection ?? (_startPoint is null
            ? Rectangle.Empty
            : CreateSelectionRectangle(_startPoint.Value, _currentPoint));

        foreach (var window in _windows)
        {
            window.RenderSelection(rectangle);
        }
    }

    /// <summary>
    /// With Shift held during a pointer drag, the longer side sets a square. Start (10,10) and end
    /// (30,15) give size 20, an end of (30,30) and a 20x20 square. End (0,40) gives size 30 and
    /// xSign -1, so the rectangle is left -20, top 10, right 10, bottom 40.
    /// </summary>
    private Rectangle CreateSelectionRectangle(Point start, Point end)
    {
        if (_isKeyboardMoving || !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            return CreateRectangle(start, end);
        }

        var width = end.X - start.X;
        var height = end.Y - start.Y;
        var size = Math.Max(Math.Abs(width), Math.Abs(height));
        var xSign = width >= 0 ? 1 : -1;
        var ySign = height >= 0 ? 1 : -1;
        return CreateRectangle(start, new Point(start.X + xSign * size, start.Y + ySign * size));
    }

    private void CloseWindows()
    {
        try
        {
            _cancellationRegistration.Dispose();
            _cancellationRegistration = default;
            // Each window closes on its own, and a failure is swallowed so the remaining windows
            // still close; the finally block resets list and selection state regardless.
            foreach (var window in _windows.ToArray())
            {
                try
                {
                    window.CloseSafely();
                }
                catch
                {
                }
            }
        }
        finally
        {
            _windows.Clear();
            _startPoint = null;
            _pendingSelection = null;
        }
    }

    /// <summary>
    /// A task abandoned after a timeout or cancel still has its result cleaned up, and reading
    /// Exception marks a fault as observed.
    /// </summary>
    private static void ObserveLateResult<T>(Task<T> task, Action<T>? cleanup = null)
    {
        task.ContinueWith(completed =>
        {
            if (completed.Status == TaskStatus.RanToCompletion)
            {
                cleanup?.Invoke(completed.Result);
                return;
            }

            _ = completed.Exception;
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Corners are normalized for any drag direction. FromLTRB yields a zero width or height when
    /// the coordinates match.
    /// </summary>
    private static Rectangle CreateRectangle(Point start, Point end)
    {
        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        var right = Math.Max(start.X, end.X);
        var bottom = Math.Max(start.Y, end.Y);
        return Rectangle.FromLTRB(left, top, right, bottom);
    }
}

/// <summary>
/// Holds the snapshot, the chosen rectangle and the pointer position at completion; disposing the
/// selection disposes the snapshot.
/// </summary>
internal sealed record CaptureSelection(
    CaptureSnapshot Snapshot,
    Rectangle Bounds,
    Point ReleasePoint) : IDisposable
{
    public void Dispose()
    {
        Snapshot.Dispose();
    }
}
